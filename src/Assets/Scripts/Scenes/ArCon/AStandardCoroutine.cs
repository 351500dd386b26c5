/*
 * Runs an iterator as a coroutine on a host MonoBehaviour. A subclass first calls InitBase to set
 * the host, the actions and the life time. Start then records the start time and launches Run,
 * which can poll CheckTimeIsOver to end itself. Stop halts the running coroutine, if there is one
 * and the host still exists, and drops its handle.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// A coroutine run on a host behaviour, with actions before and after it and a maximal life
    /// time in seconds (negative: no limit).
    /// </summary>
    public abstract class AStandardCoroutine
    {
        protected MonoBehaviour baseOfCoroutine;
        protected Action preAction;
        protected Action postAction;
        protected float maximalLifeTime;
        protected bool baseInitialized;
        private float startTime;
        private Coroutine running;

        protected void InitBase(MonoBehaviour host, Action preAction, Action postAction, float maximalLifeTime)
        {
            baseOfCoroutine = host;
            this.preAction = preAction;
            this.postAction = postAction;
            this.maximalLifeTime = maximalLifeTime;
            baseInitialized = true;
        }

        protected abstract IEnumerator Run();

        public void Start()
        {
            startTime = Time.time;
            // InitBase must run first: until then baseOfCoroutine is null and this call throws a
            // NullReferenceException.
            running = baseOfCoroutine.StartCoroutine(Run());
        }

        public virtual void Stop()
        {
            if (running != null && baseOfCoroutine != null)
                baseOfCoroutine.StopCoroutine(running);
            running = null;
        }

        protected bool CheckTimeIsOver()
        {
            // Example: with a limit of 5 and a start at Time.time 10, this is false at 14.9 and
            // true from 15 on. A negative limit never expires.
            return maximalLifeTime >= 0 && Time.time - startTime >= maximalLifeTime;
        }
    }
}
