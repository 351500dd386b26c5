/*
 * Runs scripted tutorials over the game board. EnsureOn finds or makes the session object under
 * the dispatcher and builds its overlay once. StartTutorialRoutine then selects the steps and
 * shows the first one, and it stays alive until Stop. The caller drives timed steps by calling
 * Tick. The caller also reports cell commits through NotifyCellCommitted, which checks them
 * against the current step's target. The fields stepIndex, stepElapsed and hintShown hold the
 * progress that these methods share. When the last step is done, the session stops and the
 * dispatcher is told to end it as completed.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon.Tutorial
{
    /// <summary>
    /// Runs a tutorial over the game: each step shows its text, may place cells and set the mode,
    /// representation and music, and then either waits a few seconds or waits for the player to
    /// enter the right value in one cell (the only cell the player may edit then). The game logic
    /// stays frozen while it runs.
    /// </summary>
    public class TutorialSessionController : MonoBehaviour
    {
        /// <summary>
        /// A null Mode, Representation or Music leaves that setting as it is. A step with RecVal
        /// ignores Seconds and waits for the player.
        /// </summary>
        private class Step
        {
            public string TextKey;
            public float Seconds;
            public string Mode;
            public string Representation;
            public string Music;
            /// <summary>
            /// Empty by default, so NextStep can loop over it without a null check.
            /// </summary>
            public (int x, int y, int v)[] Sources = new (int, int, int)[0];
            /// <summary>The cell the player must fill and the value it needs, or null.</summary>
            public (int x, int y, int v)? RecVal;
        }

        /// <summary>
        /// In START the sources are 2 and 3. The sum step then expects 5, which is 2 + 3, and the
        /// difference step expects 1, which is 3 − 2.
        /// </summary>
        private static readonly Dictionary<string, Step[]> Tutorials = new Dictionary<string, Step[]>
        {
            {
                "START", new[]
                {
                    new Step { TextKey = "tutorial.intro", Seconds = 3f, Mode = "play", Representation = "10", Music = "BACKGROUND" },
                    new Step { TextKey = "tutorial.sources", Seconds = 3f, Sources = new[] { (3, 4, 2), (4, 4, 3) } },
                    new Step { TextKey = "tutorial.sum", RecVal = (5, 4, 5) },
                    new Step { TextKey = "tutorial.difference", RecVal = (2, 4, 1) },
                    new Step { TextKey = "tutorial.done", Seconds = 3f, Music = "FANFARE" },
                }
            }
        };

        private DispatcherScript disp;
        private TutorialOverlayPresenter overlay;
        private Step[] steps;
        /// <summary>
        /// -1 means no step is shown yet, so Tick and the cell checks do nothing until NextStep
        /// moves it to 0.
        /// </summary>
        private int stepIndex = -1;
        private float stepElapsed;
        /// <summary>
        /// Keeps the try-again line when ApplyLocalizedLabels redraws the step text.
        /// </summary>
        private bool hintShown;

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Reuses the child named "TutorialSession", so repeated calls never stack objects or
        /// overlays. Only disp is reassigned on every call.
        /// </summary>
        public static TutorialSessionController EnsureOn(DispatcherScript disp)
        {
            Transform existing = disp.transform.Find("TutorialSession");
            GameObject go = existing != null ? existing.gameObject : new GameObject("TutorialSession");
            go.transform.SetParent(disp.transform, false);
            TutorialSessionController session = go.GetComponent<TutorialSessionController>() ?? go.AddComponent<TutorialSessionController>();
            session.disp = disp;
            if (session.overlay == null)
            {
                ArConUgUiDialogScaffold.EnsureOverlayCanvas(session, 60);
                session.overlay = new TutorialOverlayPresenter(go.GetComponent<RectTransform>());
                session.overlay.EnsureBuilt();
            }
            return session;
        }

        public IEnumerator StartTutorialRoutine(string name)
        {
            // An unknown or null name ends the routine at once, with IsRunning still false.
            if (!Tutorials.TryGetValue(name ?? "", out steps))
                yield break;
            IsRunning = true;
            stepIndex = -1;
            NextStep();
            // Callers can yield on this routine to wait for the whole tutorial.
            while (IsRunning)
                yield return null;
        }

        /// <summary>
        /// Not driven by Update, so the owner must call it every frame. For example, with Seconds 3
        /// the step advances once the summed deltas reach 3.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!IsRunning || stepIndex < 0)
                return;
            stepElapsed += deltaTime;
            Step step = steps[stepIndex];
            if (step.RecVal == null && stepElapsed >= step.Seconds)
                NextStep();
        }

        /// <summary>
        /// Only the target cell of a waiting step is editable. Every cell is locked during timed
        /// steps or when no tutorial runs.
        /// </summary>
        public bool AllowsEditingCell(int x, int y)
        {
            (int x, int y, int v)? target = IsRunning && stepIndex >= 0 ? steps[stepIndex].RecVal : null;
            return target != null && target.Value.x == x && target.Value.y == y;
        }

        /// <summary>The cell the current step waits for, as (x, y).</summary>
        public bool TryGetRecValTarget(out int x, out int y)
        {
            (int x, int y, int v)? target = IsRunning && stepIndex >= 0 ? steps[stepIndex].RecVal : null;
            x = target?.x ?? 0;
            y = target?.y ?? 0;
            return target != null;
        }

        /// <summary>
        /// Commits to other cells are ignored. A wrong or unparsable value keeps the step and adds
        /// the try-again hint.
        /// </summary>
        public void NotifyCellCommitted(int x, int y, string text)
        {
            if (!TryGetRecValTarget(out int tx, out int ty) || tx != x || ty != y)
                return;
            int expected = steps[stepIndex].RecVal.Value.v;
            HexaScript cell = disp.GameControllerSCR.PlayFieldScript.HpArr.GetObj(x, y);
            // Parsed in the active representation, the same one NextStep used to format the
            // sources.
            if (NumberRepresentation.Active.TryParse(text, out int value) && value == expected)
            {
                // The game logic is frozen, so the matching cell's state is set here.
                cell.MyState = HexaState.SetAndGrounded;
                NextStep();
                return;
            }
            hintShown = true;
            overlay.Show(HexLocalization.Get(steps[stepIndex].TextKey) + "\n" + HexLocalization.Get("tutorial.try_again"));
        }

        public void Stop()
        {
            // Makes repeated calls harmless; stepIndex is left as it is.
            if (!IsRunning)
                return;
            IsRunning = false;
            overlay.Hide();
            disp?.GameAudioSCR?.EndTutorialMusic();
        }

        /// <summary>
        /// Redraws the current step's text after a language change.
        /// </summary>
        public void ApplyLocalizedLabels()
        {
            if (IsRunning && stepIndex >= 0)
                ShowStepText();
        }

        private void ShowStepText()
        {
            string text = HexLocalization.Get(steps[stepIndex].TextKey);
            overlay.Show(hintShown ? text + "\n" + HexLocalization.Get("tutorial.try_again") : text);
        }

        private void NextStep()
        {
            stepIndex++;
            stepElapsed = 0f;
            // Resets the timer and hint before the end check, so each step starts fresh.
            hintShown = false;
            if (stepIndex >= steps.Length)
            {
                Stop();
                // Runs only after the last step, and marks the tutorial as completed.
                disp.AbortTutorialSession(markCompleted: true);
                return;
            }

            Step step = steps[stepIndex];
            GameControllerScript game = disp.GameControllerSCR;
            if (step.Mode != null)
                game.ApplyTutorialMode(step.Mode);
            if (step.Representation != null)
                game.ForceTutorialRepresentation(step.Representation);
            if (step.Music != null)
                disp.GameAudioSCR?.BeginTutorialMusic(step.Music, step.Music != "FANFARE");
            foreach ((int x, int y, int v) in step.Sources)
            {
                HexaScript cell = game.PlayFieldScript.HpArr.GetObj(x, y);
                // Formatted with the representation active after this step's Representation is
                // applied.
                cell.Text = NumberRepresentation.Active.Format(v);
                cell.IsStrictConstructionLocked = false;
                cell.MyState = HexaState.Source;
            }
            if (step.RecVal != null)
            {
                HexaScript cell = game.PlayFieldScript.HpArr.GetObj(step.RecVal.Value.x, step.RecVal.Value.y);
                // The target starts empty and unlocked, and the focus lens is shown for it.
                cell.Text = "";
                cell.IsStrictConstructionLocked = false;
                cell.MyState = HexaState.None;
                Conf.FocusLensGeometry.SetVisible(game.FocusLensGO, true);
            }
            ShowStepText();
        }
    }

    /// <summary>Whether the player has finished the tutorial.</summary>
    public static class TutorialService
    {
        private const string CompletedKey = "TUTORIAL_COMPLETED";

        /// <summary>
        /// The flag counts only as the value 1; a missing key reads as 0, not completed.
        /// </summary>
        public static bool IsCompleted => PlayerPrefs.GetInt(CompletedKey, 0) == 1;

        public static void MarkCompleted()
        {
            PlayerPrefs.SetInt(CompletedKey, 1);
            // Writes the preference to disk at once rather than later.
            PlayerPrefs.Save();
        }
    }

    /// <summary>A running tutorial freezes the game logic: it checks the player's values itself.</summary>
    public static class TutorialGameLogicFreeze
    {
        /// <summary>
        /// A null session never freezes the game logic.
        /// </summary>
        public static bool ShouldFreeze(TutorialSessionController session) => session != null && session.IsRunning;
    }
}
