/*
 * Plays an end-of-game effect. It recolors the path one hex per tick, cycling through the
 * configured colors, blinks the target hex and shows an effect object placed on the target. This
 * continues until the lifetime ends or Stop is called. GetInstance is the construction path:
 * InitBase stores the host, the actions and the lifetime, then Init copies the path and positions
 * the effect. Visuals are restored by Run after a timeout, or at once by Stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.Util;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    public class EndOfGameCOR : AStandardCoroutine
    {

        private List<HexaScript> pathAsList;
        private HexaScript target;
        private GameSettings gset;
        private GameObject endOfGamePositiveEffect;
        /// <summary>
        /// Set by the first Stop call; it ends the loop in Run and skips the second visual restore
        /// there.
        /// </summary>
        private bool externallyStopped;

        public static EndOfGameCOR GetInstance(MonoBehaviour baseOfCoroutine, Action preAction, Action postAction, float maximalLifeTime, SortedSet<HexaScript> path, HexaScript target, GameSettings gset)
        {
            EndOfGameCOR retVal = new EndOfGameCOR();
            retVal.InitBase(baseOfCoroutine, preAction, postAction, maximalLifeTime);
            retVal.Init(path, target, gset);
            return retVal;
        }

        private void Init(SortedSet<HexaScript> path, HexaScript target, GameSettings gset)
        {
            this.gset = gset;
            this.target = target;

            // The target is animated separately by blinking. Removing it leaves the path list
            // without it; an empty list leaves only the blinking.
            this.pathAsList = path.ToList();
            this.pathAsList.Remove(target);

            // The effect object must exist under the host, since it is used without a null check.
            // It takes the target's x and y but keeps its own z.
            endOfGamePositiveEffect = HierarchyUtil.FindByNameInHierarchy(baseOfCoroutine.gameObject, "EndOfGamePositivEffect");
            Transform endOfGamePositiveEffectTransform = endOfGamePositiveEffect.transform;
            endOfGamePositiveEffectTransform.position = new Vector3(this.target.transform.position.x, this.target.transform.position.y, endOfGamePositiveEffectTransform.position.z);
        }

        protected override IEnumerator Run()
        {
            // Reached only when InitBase has not run, such as for an instance not built through
            // GetInstance.
            if (baseInitialized == false)
            {
                throw new Exception("EndOfGameCOR is not initialized");
            }
            else
            {
                preAction?.Invoke();
                this.endOfGamePositiveEffect.SetActive(true);

                // Example with 3 path hexes and 2 colors: ticks 1–3 paint hexes 0, 1 and 2 in
                // color 0, then the color index moves to 1; ticks 4–6 paint color 1, then it wraps
                // back to 0. Each tick waits EndOfGameBlinkPeriodSeconds.
                int colorIdx = 0;
                int pathIdx = 0;
                bool showTarget = true;
                int targetBlinkingTickCount = 3;
                int targetBlinkingTick = 0;
                while (!CheckTimeIsOver() && !externallyStopped)
                {
                    if (pathIdx < this.pathAsList.Count)
                        this.pathAsList[pathIdx].SetTemporaryColor(this.gset.EndOfGameChangingColorList[colorIdx]);

                    //jump to the next increment in change so that next time we iterate the color changed change
                    pathIdx++;
                    if (pathIdx >= this.pathAsList.Count)
                    {
                        pathIdx = 0;
                        colorIdx = (colorIdx + 1) % this.gset.EndOfGameChangingColorList.Count;
                    }

                    //swtich the target's visibility between code activity
                    if (targetBlinkingTick % targetBlinkingTickCount == 0)
                    {
                        // The counter starts at 0, so the first tick hides the target. After that
                        // it toggles every third tick: ticks 0, 3, 6 and so on.
                        targetBlinkingTick = 0;
                        showTarget = !showTarget;
                        this.target.gameObject.SetActive(showTarget);
                    }
                    targetBlinkingTick++;

                    yield return new WaitForSeconds(this.gset.EndOfGameBlinkPeriodSeconds);
                }

                if (externallyStopped)
                {
                    postAction?.Invoke();
                    yield break;
                }

                DoRestoreVisuals();

                postAction?.Invoke();
            }
        }

        /// <summary>
        /// A repeated call only forwards to base.Stop. The first call sets the flag before
        /// stopping, then restores visuals at once.
        /// </summary>
        public override void Stop()
        {
            if (externallyStopped)
            {
                base.Stop();
                return;
            }

            externallyStopped = true;
            base.Stop();
            DoRestoreVisuals();
        }

        /// <summary>
        /// Can be called more than once. It resets each non-null path hex, shows the target again
        /// in case it was hidden mid-blink, and hides the effect.
        /// </summary>
        private void DoRestoreVisuals()
        {
            if (pathAsList != null)
            {
                foreach (HexaScript hexa in pathAsList)
                {
                    if (hexa != null)
                        hexa.ResetColor();
                }
            }

            if (target != null && target.gameObject != null)
                target.gameObject.SetActive(true);

            if (endOfGamePositiveEffect != null)
                endOfGamePositiveEffect.SetActive(false);
        }
    }
}
