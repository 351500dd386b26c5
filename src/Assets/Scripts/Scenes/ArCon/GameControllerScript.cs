/*
 * Runs one game session in the scene: it sets up the play field and the choice field, turns clicks
 * and key presses into game events, and lets the number system be switched while a game runs. Init
 * must come first: it reads the dispatcher's settings, picks the session mode and the active
 * number representation and allowed numbers, and lays out both fields from percentage areas of the
 * virtual screen. It also caches their world borders for hit testing and loads the starting game
 * into a new GameLogic. Each input then goes from UpdateUserInputCheckEvent to the
 * UserEventMachine and then to GameLogic, and every stage can stop it. Changes to the
 * representation, the allowed numbers or the tutorial mode check the play-field values where
 * needed, then rebuild the choice field and refresh the message bar.
 */
using System.Collections.Generic;
using Assets.Scripts.Util;
using UnityEngine;
using Prefabs;

namespace Assets.Scripts.Scenes.ArCon
{

    /// <summary>
    /// A scene component whose public fields hold the field layout and the session objects, so that
    /// collaborators such as GameLogic and UserEventMachine can read them from this controller.
    /// </summary>
    public class GameControllerScript : MonoBehaviour
    {
        /// <summary>
        /// The settings object from the dispatcher's user config. Init assigns it, and
        /// RebuildChoiceFieldForActiveRepresentation does nothing while it is null.
        /// </summary>
        public Assets.Scripts.Conf.GameSettings gamset;
        /// <summary>
        /// The four Background percentages give the outer rectangle of the play field, and the four
        /// plain ones below give the inner rectangle where the cells lie. Each is a share of the
        /// virtual screen's width or height, where 0 is the left or bottom edge and 100 the right
        /// or top edge. Init overwrites them from the settings.
        /// </summary>
        public double PlayFieldBackgroundFromXPercent;
        public double PlayFieldBackgroundToXPercent;
        public double PlayFieldBackgroundFromYPercent;
        public double PlayFieldBackgroundToYPercent;
        public double PlayFieldFromXPercent;
        public double PlayFieldToXPercent;
        public double PlayFieldFromYPercent;
        public double PlayFieldToYPercent;

        /// <summary>
        /// Comes from the session mode through FieldBackgroundConfig, not from the settings.
        /// ApplyTutorialMode recomputes it.
        /// </summary>
        public Color PlayFieldBackgroundColor;
        /// <summary>
        /// Both counts are passed on to FieldScript.Init, which builds the grid from them.
        /// </summary>
        public int PlayFieldColumnCount;
        public int PlayFieldHalfRowCount;

        /// <summary>
        /// These choice-field values come from the ChoiceFieldStruct picked by the choice-field
        /// key. Init and RebuildChoiceFieldForActiveRepresentation overwrite them whenever that key
        /// is read again.
        /// </summary>
        public double ChoiceFieldBackgroundFromXPercent;
        public double ChoiceFieldBackgroundToXPercent;
        public double ChoiceFieldBackgroundFromYPercent;
        public double ChoiceFieldBackgroundToYPercent;
        public double ChoiceFieldFromXPercent;
        public double ChoiceFieldToXPercent;
        public double ChoiceFieldFromYPercent;
        public double ChoiceFieldToYPercent;

        public Color ChoiceFieldBackgroundColor;
        public int ChoiceFieldColumnCount;
        public int ChoiceFieldHalfRowCount;
        /// <summary>
        /// Maps a key to the choice cell it stands for, as column, row and label text. It decides
        /// both which choice cells are shown and which key presses count as choice-field clicks;
        /// other keys are ignored.
        /// </summary>
        public Dictionary<KeyCode, (int, int, string)> ChoiceFieldKeysAndTexts;


        /// <summary>
        /// Found by name on the first Init and kept for later calls.
        /// </summary>
        private GameObject playFieldGO;
        private GameObject choiceFieldGO;
        public GameObject FocusLensGO;

        /// <summary>
        /// Public, so a reference set in the editor wins: Init only looks the component up when
        /// this is still null.
        /// </summary>
        public FieldScript _playFieldScript;
        public FieldScript PlayFieldScript => _playFieldScript;
        private FieldScript _choiceFieldScript;
        public FieldScript ChoiceFieldScript => _choiceFieldScript;
        /// <summary>
        /// Outer (background) and inner (cell area) rectangles of both fields in world units, made
        /// by ConvertAreaPercentageInRectangle.
        /// </summary>
        private Assets.Scripts.Util.HexagonUtil.Rectangle playFieldBackgroundRectOuter, playFieldBackgroundRectInner, choiceFieldBackgroundRectOuter, choiceFieldBackgroundRectInner;
        /// <summary>
        /// World borders read from the FieldScripts after their Init. The hit test in
        /// UpdateUserInputCheckEvent compares click points against these cached values. The
        /// play-field borders are set only in Init; the choice-field borders are also reset when a
        /// rebuild changes the choice layout.
        /// </summary>
        private float playFieldLeftBorderX, playFieldRightBorderX, playFieldBottomBorderY, playFieldTopBorderY;
        private float choiceFieldLeftBorderX, choiceFieldRightBorderX, choiceFieldBottomBorderY, choiceFieldTopBorderY;
        /// <summary>
        /// Side bars made on demand by UpdateVirtualScreenMargins and kept for reuse.
        /// </summary>
        private GameObject leftVirtualScreenMarginGO, rightVirtualScreenMarginGO;

        /// <summary>
        /// A single event object that is overwritten for every input check; SetNoEvent marks it
        /// empty.
        /// </summary>
        public UserEvent MyUserEvent = new UserEvent();
        private GameLogic gameLogic;

        public GameLogic MyGameLogic => gameLogic;

        private GameMessageBarController messageBar;

        /// <summary>
        /// Initialised twice in Init, once before the game is chosen and once after it has been
        /// loaded.
        /// </summary>
        public GameEventContainer MyGameEventContainer = new GameEventContainer();
        private GameSource gameSource;
        public DispatcherScript Disp;
        public InputState MyInputState;
        public UserEventMachine MyUserEventMachine;
        /// <summary>
        /// GeneratedPlay until Init resolves the real mode; ApplyTutorialMode can change it later.
        /// </summary>
        public Assets.Scripts.Conf.FieldSessionMode CurrentFieldSessionMode { get; private set; } = Assets.Scripts.Conf.FieldSessionMode.GeneratedPlay;

        /// <summary>
        /// Chooses the background when hexed starts.
        ///
        /// The order is a fixed policy:
        ///   1. A tutorial is active → always OwnPlay.
        ///   2. A competition is running → CompetitionPlay.
        ///   3. Otherwise the mode follows from the GameMode and hasPresetGame.
        /// </summary>
        public static Assets.Scripts.Conf.FieldSessionMode ResolveInitFieldSessionMode(bool pendingTutorial,
                                                                                       bool competitionActive,
                                                                                       GameModeType gameMode,
                                                                                       bool hasPresetGame)
        {
            if (pendingTutorial)    return Assets.Scripts.Conf.FieldSessionMode.OwnPlay;
            if (competitionActive)  return Assets.Scripts.Conf.FieldSessionMode.CompetitionPlay;

            // Tutorial as the GameMode is normalised to Hexplayer, so that the background choice
            // below stays consistent.
            if (gameMode == GameModeType.Tutorial) gameMode = GameModeType.Hexplayer;
            // For example, a Tutorial game mode with no preset is resolved as Hexplayer with no
            // preset, so it gets the same background as a normal player session.
            return Assets.Scripts.Conf.FieldBackgroundConfig.ResolveSessionMode(gameMode, hasPresetGame);
        }

        /// <summary>
        /// Sets up a complete session. The order matters: the session mode comes before the
        /// colours, the active representation before the choice-field key, each field's rectangles
        /// before its FieldScript.Init, and that Init before its borders are read. GameLogic must
        /// exist before the game is loaded and the first focus is asked for.
        /// </summary>
        public void Init(DispatcherScript argDisp)
        {
            // Stored first, because every later step reads the dispatcher's settings and pending
            // state from it.
            Disp = argDisp;
            gamset = argDisp.MyUserConf.MyGameSettings;

            PlayFieldBackgroundFromXPercent = gamset.PlayFieldBackgroundFromXPercent;
            PlayFieldBackgroundToXPercent = gamset.PlayFieldBackgroundToXPercent;
            PlayFieldBackgroundFromYPercent = gamset.PlayFieldBackgroundFromYPercent;
            PlayFieldBackgroundToYPercent = gamset.PlayFieldBackgroundToYPercent;
            PlayFieldFromXPercent = gamset.PlayFieldFromXPercent;
            PlayFieldToXPercent = gamset.PlayFieldToXPercent;
            PlayFieldFromYPercent = gamset.PlayFieldFromYPercent;
            PlayFieldToYPercent = gamset.PlayFieldToYPercent;

            // A tutorial is pending when its name is not null or empty, and a competition only
            // when its session object exists and is active.
            CurrentFieldSessionMode = ResolveInitFieldSessionMode(
                pendingTutorial: !string.IsNullOrEmpty(Disp.PendingTutorialName),
                competitionActive: Disp.CompetitionSessionSCR != null && Disp.CompetitionSessionSCR.IsActive,
                gameMode: Disp.GameMode,
                hasPresetGame: Disp.PendingPresetGame != null);
            PlayFieldBackgroundColor = Assets.Scripts.Conf.FieldBackgroundConfig.GetPlayFieldColor(CurrentFieldSessionMode);
            PlayFieldColumnCount = gamset.PlayFieldColumnCount;
            PlayFieldHalfRowCount = gamset.PlayFieldHalfRowCount;

            // Skipped for a preset game, whose own codes are used. The settings are saved only
            // when the coercion reports a change.
            if (Disp.PendingPresetGame == null && gamset.CoerceNumberRepresentationForSignMode())
                Disp.MyUserConf?.SaveGameSettings();

            // A preset game's representation and allowed numbers take precedence over the user's
            // settings.
            string representationCode = Disp.PendingPresetGame != null
                ? Disp.PendingPresetGame.RepresentationCode
                : gamset.NumberRepresentationCode;
            NumberRepresentation.SetActive(representationCode);
            string allowedNumbersCode = Disp.PendingPresetGame != null
                ? Disp.PendingPresetGame.AllowedNumbersCode
                : AllowedNumbers.FromNumberSignMode(gamset.NumberSignMode);
            AllowedNumbers.SetActive(allowedNumbersCode);

            bool useChoiceBase16 = NumberRepresentation.Active.UsesChoiceFieldBase16;
            string choiceKey = Assets.Scripts.App.GameApp.ChoiceFieldKey(Disp.IsPlayLikeMode, useChoiceBase16);
            // The indexer throws when the key is missing, so ChoiceFields needs an entry for every
            // key ChoiceFieldKey can return.
            Assets.Scripts.Conf.ChoiceFieldStruct choiceStruct = gamset.ChoiceFields[choiceKey];
            ChoiceFieldBackgroundFromXPercent = choiceStruct.BackgroundFromXPercent;
            ChoiceFieldBackgroundToXPercent = choiceStruct.BackgroundToXPercent;
            ChoiceFieldBackgroundFromYPercent = choiceStruct.BackgroundFromYPercent;
            ChoiceFieldBackgroundToYPercent = choiceStruct.BackgroundToYPercent;
            ChoiceFieldFromXPercent = choiceStruct.FromXPercent;
            ChoiceFieldToXPercent = choiceStruct.ToXPercent;
            ChoiceFieldFromYPercent = choiceStruct.FromYPercent;
            ChoiceFieldToYPercent = choiceStruct.ToYPercent;

            ChoiceFieldBackgroundColor = Assets.Scripts.Conf.FieldBackgroundConfig.GetChoiceFieldColor(CurrentFieldSessionMode);
            ChoiceFieldColumnCount = choiceStruct.ColumnCount;
            ChoiceFieldHalfRowCount = choiceStruct.HalfRowCount;
            ChoiceFieldKeysAndTexts = choiceStruct.KeysAndTexts;

            // Both are used by ProcessEvent and TickChangingAutoConfirm, so those calls need Init
            // to have run.
            MyInputState = Disp.GetInputState();
            MyUserEventMachine = UserEventMachine.GetInstance(this);

            // Turns the screen percentages into world rectangles through the main camera and the
            // virtual screen.
            playFieldBackgroundRectOuter = ConvertAreaPercentageInRectangle(PlayFieldBackgroundFromXPercent, PlayFieldBackgroundToXPercent, PlayFieldBackgroundFromYPercent, PlayFieldBackgroundToYPercent);
            playFieldBackgroundRectInner = ConvertAreaPercentageInRectangle(PlayFieldFromXPercent, PlayFieldToXPercent, PlayFieldFromYPercent, PlayFieldToYPercent);
            playFieldGO = playFieldGO == null ? GameObject.Find("PlayField") : playFieldGO;
            _playFieldScript = _playFieldScript == null ? playFieldGO.GetComponent<FieldScript>() : _playFieldScript;
            _playFieldScript.MyFieldType = FieldType.PlayField;
            // The rectangles are handed over before FieldScript.Init builds the grid.
            _playFieldScript.setRectangles(playFieldBackgroundRectOuter, playFieldBackgroundRectInner);
            _playFieldScript.Init(this, PlayFieldBackgroundColor, PlayFieldColumnCount, PlayFieldHalfRowCount);


            choiceFieldBackgroundRectOuter = ConvertAreaPercentageInRectangle(ChoiceFieldBackgroundFromXPercent, ChoiceFieldBackgroundToXPercent, ChoiceFieldBackgroundFromYPercent, ChoiceFieldBackgroundToYPercent);
            choiceFieldBackgroundRectInner = ConvertAreaPercentageInRectangle(ChoiceFieldFromXPercent, ChoiceFieldToXPercent, ChoiceFieldFromYPercent, ChoiceFieldToYPercent);
            choiceFieldGO = choiceFieldGO == null ? GameObject.Find("ChoiceField") : choiceFieldGO;
            _choiceFieldScript = _choiceFieldScript == null ? choiceFieldGO.GetComponent<FieldScript>() : _choiceFieldScript;
            _choiceFieldScript.MyFieldType = FieldType.ChooseField;
            _choiceFieldScript.setRectangles(choiceFieldBackgroundRectOuter, choiceFieldBackgroundRectInner);
            _choiceFieldScript.Init(this, ChoiceFieldBackgroundColor, ChoiceFieldColumnCount, ChoiceFieldHalfRowCount);

            // Read only after FieldScript.Init has placed the field; they are cached for hit
            // testing.
            playFieldLeftBorderX = _playFieldScript.getLeftBorderX();
            playFieldRightBorderX = _playFieldScript.getRightBorderX();
            playFieldBottomBorderY = _playFieldScript.getBottomBorderY();
            playFieldTopBorderY = _playFieldScript.getTopBorderY();
            choiceFieldLeftBorderX = _choiceFieldScript.getLeftBorderX();
            choiceFieldRightBorderX = _choiceFieldScript.getRightBorderX();
            choiceFieldBottomBorderY = _choiceFieldScript.getBottomBorderY();
            choiceFieldTopBorderY = _choiceFieldScript.getTopBorderY();

            MyUserEvent.Init();
            _playFieldScript.ResetHexas();
            _choiceFieldScript.ResetHexas();
            // Shows and enables the choice cells for the active representation. It needs
            // ChoiceFieldKeysAndTexts and gamset from above.
            InitializeChoiceField();
            // A new GameLogic and GameSource are made on every Init, so any earlier game state is
            // dropped.
            gameLogic = new GameLogic(this);
            gameSource = new GameSource(gameLogic);
            MyGameEventContainer.Init();


            // The starting game is chosen in this order: a pending preset, then a blank tutorial
            // game, then a blank Hexcreator game, then a game generated from the current level.
            Game newGame;
            Game preset = Disp.PendingPresetGame;
            bool pendingTutorialInit = !string.IsNullOrEmpty(Disp.PendingTutorialName);
            if (preset != null)
            {
                // Cleared so that the preset is used once; a later Init falls back to the other
                // branches.
                Disp.PendingPresetGame = null;
                _playFieldScript.ResetHexas();
                newGame = preset;
            }
            else if (pendingTutorialInit)
            {
                _playFieldScript.ResetHexas();
                // Only the codes are set. The tutorial drives its own content, and the cells are
                // blanked and disabled at the end of Init.
                newGame = new Game
                {
                    r = representationCode,
                    n = allowedNumbersCode
                };
            }
            else if (Disp.GameMode == GameModeType.Hexcreator)
            {
                // The editor starts empty with the chosen codes. Unlike the other branches, the
                // play field is not reset here again.
                newGame = new Game
                {
                    r = representationCode,
                    n = allowedNumbersCode
                };
            }
            else
            {
                // Generated for the configured level and the play-field size; the codes are
                // stamped on afterwards.
                newGame = gameSource.CreateGameByLevel(gamset.CurrentGameLevel, PlayFieldColumnCount, PlayFieldHalfRowCount);
                newGame.r = representationCode;
                newGame.n = allowedNumbersCode;
                _playFieldScript.ResetHexas();
            }

            // Activates the codes as the chosen game reports them, so that the active
            // representation and allowed numbers follow the game from here on.
            NumberRepresentation.SetActive(newGame.RepresentationCode);
            AllowedNumbers.SetActive(newGame.AllowedNumbersCode);
            gameLogic.SetGame(newGame);
            // Saved cell state takes precedence. Only when there is none and the session is in
            // Hexcreator are the solution cells shown on the field.
            if (newGame != null && newGame.st != null && newGame.st.Length > 0)
            {
                gameLogic.ApplyStateCellsToPlayField(newGame.st);
            }
            else if (Disp.GameMode == GameModeType.Hexcreator
                     && newGame != null
                     && newGame.sol != null)
            {
                gameLogic.ApplySolutionCellsToPlayField(newGame.sol);
            }

            // The lens is looked up by name among this object's descendants and shown in the
            // configured colour.
            FocusLensGO = Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(this.gameObject, "FocusLens");
            Assets.Scripts.Conf.FocusLensGeometry.ShowForPlay(FocusLensGO, gamset.FocusLensColor);

            // Runs again after the game has been loaded into GameLogic.
            MyGameEventContainer.Init();
            if (pendingTutorialInit)
            {
                // In a tutorial the focus lens is hidden at first.
                Assets.Scripts.Conf.FocusLensGeometry.SetVisible(FocusLensGO, false);
                // A null focus starts the tutorial with no cell focused.
                MyUserEventMachine.Init(null);
            }
            else
            {
                // Every other session starts focused on the first cell that GameLogic reports.
                MyUserEventMachine.Init(gameLogic.GetFirstFocus());
            }

            // Both calls need the fields and the game to be set up first.
            RefreshGameMessageBar();
            UpdateVirtualScreenMargins();

            // In a tutorial every existing play-field cell is emptied, shown and disabled, so the
            // tutorial starts from a blank field that cannot be used. Null grid slots are skipped.
            if (pendingTutorialInit)
            {
                for (int c = 0; c < _playFieldScript.HpArr.GetColumnCount(); c++)
                {
                    for (int r = 0; r < _playFieldScript.HpArr.GetRowCount(c); r++)
                    {
                        HexaScript h = _playFieldScript.HpArr.GetObj(c, r);
                        if (h == null) continue;
                        h.Text = "";
                        h.IsVisible = true;
                        h.gameObject.SetActive(true);
                        h.MyState = HexaState.Disabled;
                    }
                }
            }
        }

        /// <summary>
        /// The tutorial's override of the number representation.
        ///
        /// Sets the code as the active representation, takes it into the running game
        /// and rebuilds the choice field. An invalid code leaves the override off.
        /// </summary>
        /// <param name="code">Representation code.</param>
        /// <returns>True when the representation was set and the fields were updated.</returns>
        public bool ForceTutorialRepresentation(string code)
        {
            if (!NumberRepresentation.TryGet(code, out NumberRepresentation.Spec spec))
                return false;

            // Unlike ApplyRepresentation, this does not check the current play-field values for
            // compatibility and does not reformat them.
            NumberRepresentation.SetActive(spec);
            // The running game records the new code so that it matches the active representation.
            if (gameLogic != null && gameLogic.CurrentGame != null)
                gameLogic.CurrentGame.r = spec.Code;
            RebuildChoiceFieldForActiveRepresentation();
            if (messageBar != null) messageBar.RefreshRepresentationWidget();
            return true;
        }

        /// <summary>
        /// "edit", in any letter case, switches to Hexcreator with the Edit session mode. Any other
        /// value, including null, switches to Hexplayer with OwnPlay.
        /// </summary>
        public void ApplyTutorialMode(string mode)
        {
            if (string.Equals(mode, "edit", System.StringComparison.OrdinalIgnoreCase))
            {
                Disp.SetMainStateGameMode(MainStateType.InGame, GameModeType.Hexcreator);
                CurrentFieldSessionMode = Assets.Scripts.Conf.FieldSessionMode.Edit;
            }
            else
            {
                Disp.SetMainStateGameMode(MainStateType.InGame, GameModeType.Hexplayer);
                CurrentFieldSessionMode = Assets.Scripts.Conf.FieldSessionMode.OwnPlay;
            }
            // The background colours follow the new session mode and are applied to fields that
            // already exist.
            PlayFieldBackgroundColor = Assets.Scripts.Conf.FieldBackgroundConfig.GetPlayFieldColor(CurrentFieldSessionMode);
            ChoiceFieldBackgroundColor = Assets.Scripts.Conf.FieldBackgroundConfig.GetChoiceFieldColor(CurrentFieldSessionMode);
            if (_playFieldScript != null) _playFieldScript.SetBackgroundColor(PlayFieldBackgroundColor);
            if (_choiceFieldScript != null) _choiceFieldScript.SetBackgroundColor(ChoiceFieldBackgroundColor);
            // Rebuilt because the choice-field key depends on Disp.IsPlayLikeMode, which is read
            // again after the mode change.
            RebuildChoiceFieldForActiveRepresentation();
            if (messageBar != null) messageBar.RefreshMode();
        }

        /// <summary>
        /// Gets the bar on first use, refreshes its mode and then shows the competition status line
        /// while a competition is active, or game information otherwise.
        /// </summary>
        public void RefreshGameMessageBar()
        {
            if (messageBar == null)
            {
                messageBar = GameMessageBarController.EnsureOn(Disp);
            }

            if (messageBar != null) messageBar.RefreshMode();
            if (Disp != null && Disp.CompetitionSessionSCR != null && Disp.CompetitionSessionSCR.IsActive)
            {
                if (messageBar != null) messageBar.SetCompetitionStatus(Disp.CompetitionSessionSCR.FormatStatusLine());
            }
            else
            {
                if (messageBar != null) messageBar.RefreshFromGame();
            }
        }

        /// <summary>
        /// Switches the number system at run time: the game, the play-field numbers and the choice field.
        /// </summary>
        public bool ApplyRepresentation(string code)
        {
            // Returns false for an unknown code or when no game is loaded.
            if (!NumberRepresentation.TryGet(code, out NumberRepresentation.Spec spec))
                return false;
            if (gameLogic?.CurrentGame == null) return false;

            string newCode = spec.Code;
            // Choosing the code that is already active changes nothing; only the widget is
            // refreshed and the call succeeds.
            if (string.Equals(newCode, NumberRepresentation.Active.Code, System.StringComparison.Ordinal))
            {
                messageBar?.RefreshRepresentationWidget();
                return true;
            }

            // The allowed target codes are those the values now on the play field can be shown in,
            // starting from the active code. The last argument is true when the allowed numbers
            // exclude complement representations.
            IReadOnlyList<string> compatible = NumberRepresentation.GetCodesCompatibleWith(
                gameLogic.CollectPlayFieldIntegerValues(),
                NumberRepresentation.Active.Code,
                !AllowedNumbers.AllowsComplementRepresentations);
            bool isValid = false;
            for (int i = 0; i < compatible.Count; i++)
            {
                if (string.Equals(compatible[i], newCode, System.StringComparison.Ordinal))
                {
                    isValid = true;
                    break;
                }
            }

            // A code that is not in the compatible list is refused, and nothing has been changed
            // at that point.
            if (!isValid) return false;

            gameLogic.CurrentGame.r = newCode;
            // The game's code is set first, then the play-field numbers are rewritten in the new
            // format.
            gameLogic.ReformatPlayFieldTo(spec);

            // In the editor the game data is synced from the field, so that it holds the
            // reformatted values.
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                gameLogic.SyncGameFromPlayField();
            }

            // Rebuilt because which choice digits are enabled, and perhaps the choice layout,
            // depend on the new representation.
            RebuildChoiceFieldForActiveRepresentation();
            messageBar?.RefreshRepresentationWidget();
            return true;
        }

        public bool ApplyAllowedNumbers(string code)
        {
            // TryGet turns the input into its canonical form; later comparisons and stored values
            // use that form.
            if (!Assets.Scripts.Scenes.ArCon.AllowedNumbers.TryGet(code, out string canonical))
                return false;
            if (gameLogic?.CurrentGame == null) return false;

            if (string.Equals(canonical, Assets.Scripts.Scenes.ArCon.AllowedNumbers.ActiveCode, System.StringComparison.Ordinal))
            {
                messageBar?.RefreshAllowedNumbersWidget();
                return true;
            }

            // The allowed target codes depend on the integer values now on the play field, so a
            // set that would exclude a placed number is not offered.
            IReadOnlyList<string> compatible = Assets.Scripts.Scenes.ArCon.AllowedNumbers.GetCodesCompatibleWith(
                gameLogic.CollectPlayFieldIntegerValues(),
                Assets.Scripts.Scenes.ArCon.AllowedNumbers.ActiveCode);
            bool isValid = false;
            for (int i = 0; i < compatible.Count; i++)
            {
                if (string.Equals(compatible[i], canonical, System.StringComparison.Ordinal))
                {
                    isValid = true;
                    break;
                }
            }

            if (!isValid) return false;

            // Stored in the game and made active before the representation check below, which
            // reads the new allowed numbers.
            gameLogic.CurrentGame.n = canonical;
            Assets.Scripts.Scenes.ArCon.AllowedNumbers.SetActive(canonical);

            // An active complement representation is switched back to the standard representation
            // of its base.
            NumberRepresentation.Spec activeSpec = NumberRepresentation.Active;
            // For example, when the active representation is a complement one, ApplyRepresentation
            // is called with the standard code of the same base. That call rebuilds the choice
            // field itself when it succeeds, which is why only the other branch rebuilds here.
            if (activeSpec != null && activeSpec.IsComplement)
            {
                ApplyRepresentation(Assets.Scripts.Scenes.ArCon.NumberRepresentation.ToStandardRadixCode(activeSpec.Code));
            }
            else
            {
                RebuildChoiceFieldForActiveRepresentation();
                messageBar?.RefreshRepresentationWidget();
            }

            // In the editor the game data is synced from the play field after the change.
            if (Disp.GameMode == GameModeType.Hexcreator)
            {
                gameLogic.SyncGameFromPlayField();
            }
            messageBar?.RefreshAllowedNumbersWidget();
            return true;
        }

        /// <summary>
        /// Reads the choice-field configuration again for the active representation and play-like
        /// mode. The grid geometry is rebuilt only when the column or half-row count changes. When
        /// only the percentages differ, the new values are stored but the existing rectangles and
        /// borders are kept.
        /// </summary>
        public void RebuildChoiceFieldForActiveRepresentation()
        {
            if (gamset == null || _choiceFieldScript == null || Disp == null) return;

            bool useChoiceBase16 = NumberRepresentation.Active.UsesChoiceFieldBase16;
            string choiceKey = Assets.Scripts.App.GameApp.ChoiceFieldKey(Disp.IsPlayLikeMode, useChoiceBase16);
            Assets.Scripts.Conf.ChoiceFieldStruct choiceStruct = gamset.ChoiceFields[choiceKey];
            // Compared before the counts are overwritten below, or the comparison would always
            // find them equal.
            bool layoutChanged = ChoiceFieldColumnCount != choiceStruct.ColumnCount
                || ChoiceFieldHalfRowCount != choiceStruct.HalfRowCount;
            ChoiceFieldBackgroundFromXPercent = choiceStruct.BackgroundFromXPercent;
            ChoiceFieldBackgroundToXPercent = choiceStruct.BackgroundToXPercent;
            ChoiceFieldBackgroundFromYPercent = choiceStruct.BackgroundFromYPercent;
            ChoiceFieldBackgroundToYPercent = choiceStruct.BackgroundToYPercent;
            ChoiceFieldFromXPercent = choiceStruct.FromXPercent;
            ChoiceFieldToXPercent = choiceStruct.ToXPercent;
            ChoiceFieldFromYPercent = choiceStruct.FromYPercent;
            ChoiceFieldToYPercent = choiceStruct.ToYPercent;
            ChoiceFieldColumnCount = choiceStruct.ColumnCount;
            ChoiceFieldHalfRowCount = choiceStruct.HalfRowCount;
            ChoiceFieldKeysAndTexts = choiceStruct.KeysAndTexts;

            if (layoutChanged)
            {
                choiceFieldBackgroundRectOuter = ConvertAreaPercentageInRectangle(
                    ChoiceFieldBackgroundFromXPercent, ChoiceFieldBackgroundToXPercent,
                    ChoiceFieldBackgroundFromYPercent, ChoiceFieldBackgroundToYPercent);
                choiceFieldBackgroundRectInner = ConvertAreaPercentageInRectangle(
                    ChoiceFieldFromXPercent, ChoiceFieldToXPercent,
                    ChoiceFieldFromYPercent, ChoiceFieldToYPercent);
                _choiceFieldScript.setRectangles(choiceFieldBackgroundRectOuter, choiceFieldBackgroundRectInner);
                _choiceFieldScript.Init(this, ChoiceFieldBackgroundColor, ChoiceFieldColumnCount, ChoiceFieldHalfRowCount);
                choiceFieldLeftBorderX = _choiceFieldScript.getLeftBorderX();
                choiceFieldRightBorderX = _choiceFieldScript.getRightBorderX();
                choiceFieldBottomBorderY = _choiceFieldScript.getBottomBorderY();
                choiceFieldTopBorderY = _choiceFieldScript.getTopBorderY();
            }
            // The cells are reset and relabelled on every rebuild, so disabled digits follow the
            // new representation even when the layout did not change.
            _choiceFieldScript.ResetHexas();
            InitializeChoiceField();
        }

        /// <summary>
        /// Fills MyUserEvent from this frame's input and returns true only when it names a field. A
        /// click takes precedence over a key press.
        /// </summary>
        private bool UpdateUserInputCheckEvent()
        {
            if (!MyInputState.derClick0 && MyInputState.keyDown == KeyCode.None)
            {
                MyUserEvent.SetNoEvent();
                return false;
            }

            if (MyInputState.derClick0)
            {
                Vector3 worldHit = ScreenPointToWorld(MyInputState.lastDownPos0);
                // The bounds are inclusive, and the play field is tested first, so a point on a
                // shared border counts as a play-field click. Points outside both fields give no
                // event.
                if (worldHit.x >= playFieldLeftBorderX && worldHit.x <= playFieldRightBorderX
                    && worldHit.y >= playFieldBottomBorderY && worldHit.y <= playFieldTopBorderY)
                {
                    MyUserEvent.EventType = UserEventType.PLAY_FIELD_CLICKED;
                    MyUserEvent.ClickedCell = _playFieldScript.getHpArr().getObjByClick(worldHit);
                }
                else if (worldHit.x >= choiceFieldLeftBorderX && worldHit.x <= choiceFieldRightBorderX
                    && worldHit.y >= choiceFieldBottomBorderY && worldHit.y <= choiceFieldTopBorderY)
                {
                    MyUserEvent.EventType = UserEventType.CHOICE_FIELD_CLICKED;
                    MyUserEvent.ClickedCell = _choiceFieldScript.getHpArr().getObjByClick(worldHit);
                }
                else
                {
                    MyUserEvent.SetNoEvent();
                    return false;
                }
            }
            else if (MyInputState.keyDown != KeyCode.None)
            {
                // A key press is treated as a click on the choice cell that the key is mapped to.
                // The type set here is discarded by SetNoEvent when the key is not mapped.
                MyUserEvent.EventType = UserEventType.CHOICE_FIELD_CLICKED;

                if (!ChoiceFieldKeysAndTexts.ContainsKey(MyInputState.keyDown))
                {
                    MyUserEvent.SetNoEvent();
                    return false;
                }

                (int col, int row, string text) md = ChoiceFieldKeysAndTexts[MyInputState.keyDown];
                int c = md.col;
                int r = md.row;
                // For example, a key mapped to column 2, row 1 selects HpArr.GetObj(2, 1) of the
                // choice field.
                MyUserEvent.ClickedCell = _choiceFieldScript.HpArr.GetObj(c, r);
            }
            else
            {
                MyUserEvent.SetNoEvent();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Input is ignored while the dispatcher is in OuterGame. Otherwise each stage must report
        /// an event before the next one runs: the input check, then the UserEventMachine, then
        /// GameLogic.
        /// </summary>
        public void ProcessEvent()
        {
            if (Disp != null && Disp.MainState == Assets.Scripts.Scenes.ArCon.MainStateType.OuterGame)
            {
                return;
            }

            bool gotUserEvent = UpdateUserInputCheckEvent();
            if (!gotUserEvent)
            {
                return;
            }

            bool gotGameEvent = MyUserEventMachine.ProcessUserEventCheckGameEvent();
            if (!gotGameEvent)
            {
                return;
            }

            gameLogic.ProcessEvent();
            // Only after GameLogic has committed the event are the tutorial and the representation
            // and allowed-numbers widgets updated.
            NotifyTutorialAfterCommit();
            if (messageBar != null) messageBar.RefreshRepresentationWidget();
            if (messageBar != null) messageBar.RefreshAllowedNumbersWidget();
        }

        /// <summary>
        /// Checks the timed auto-confirm of the current edit step
        /// and, when it fires, processes the game event.
        /// </summary>
        public void TickChangingAutoConfirm()
        {
            if (Disp != null && Disp.MainState == Assets.Scripts.Scenes.ArCon.MainStateType.OuterGame)
                return;
            if (MyUserEventMachine == null || gameLogic == null) return;
            // The machine is given the current UTC time and reports whether the timed confirm has
            // fired. A firing goes through the same commit path as a clicked event in
            // ProcessEvent.
            bool fired = MyUserEventMachine.TickChangingAutoConfirm(System.DateTime.UtcNow);
            if (!fired) return;
            gameLogic.ProcessEvent();
            NotifyTutorialAfterCommit();
            if (messageBar != null) messageBar.RefreshRepresentationWidget();
            if (messageBar != null) messageBar.RefreshAllowedNumbersWidget();
        }

        /// <summary>
        /// Tutorial hook: while a tutorial session runs, the last confirmed
        /// play-field cell (coordinate and text) is reported to the session.
        /// </summary>
        private void NotifyTutorialAfterCommit()
        {
            var sess = Disp?.TutorialSession;
            if (sess == null || !sess.IsRunning) return;
            GameEvent ge = MyGameEventContainer?.CurrentGameEvent;
            // The null-conditional covers both a missing current event and an event without a
            // play-field cell.
            if (ge?.PlayFieldObj == null) return;
            Prefabs.HexaScript h = ge.PlayFieldObj;
            sess.NotifyCellCommitted(h.X, h.Y, h.Text);
        }

        /// <summary>
        /// Hides every choice cell, then shows and labels only those named in
        /// ChoiceFieldKeysAndTexts. Each shown cell becomes Free or Disabled according to the
        /// active representation.
        /// </summary>
        private void InitializeChoiceField()
        {
            foreach (HexaScript[] column in _choiceFieldScript.HpArr.data)
            {
                foreach (HexaScript cell in column)
                {
                    cell.gameObject.SetActive(false);
                }
            }

            NumberRepresentation.Spec spec = NumberRepresentation.Active;
            // The minus key is usable only when the settings allow negative input and the
            // representation writes numbers with a minus.
            bool allowMinusInput = gamset.AllowsNegativeInput() && spec.UsesMinus;

            foreach (KeyCode key in ChoiceFieldKeysAndTexts.Keys)
            {
                (int col, int row, string text) val = ChoiceFieldKeysAndTexts[key];
                int c = val.col;
                int r = val.row;
                string t = val.text;
                // Every mapped coordinate must exist in the choice grid, because the cell is used
                // without a null check.
                HexaScript h = _choiceFieldScript.HpArr.GetObj(c, r);
                h.gameObject.SetActive(true);

                // Purpose and display text are resolved from the key text through the localization.
                h.Purpose = Assets.Scripts.Conf.HexLocalization.ResolvePurpose(t);
                h.Text = Assets.Scripts.Conf.HexLocalization.ResolveDisplayText(t);

                bool invalid = false;
                if (key == KeyCode.Minus)
                {
                    invalid = !allowMinusInput;
                }
                else if (h.Purpose != null && h.Purpose.Length == 1)
                {
                    // Single-character purposes from 0 to 9 and a to f are treated as digits. For
                    // example, "B" becomes 'b' and is disabled when spec.IsDigitAllowed('b') is
                    // false. Other purposes stay Free.
                    char pc = char.ToLowerInvariant(h.Purpose[0]);
                    if ((pc >= '0' && pc <= '9') || (pc >= 'a' && pc <= 'f'))
                        invalid = !spec.IsDigitAllowed(pc);
                }

                h.MyState = invalid ? HexaState.Disabled : HexaState.Free;
            }
        }

        /// <summary>
        /// Rebuilds the choice field from the current settings.
        /// </summary>
        public void RefreshChoiceFieldFromSettings()
        {
            // Does nothing before Init has set the choice field and its key map.
            if (_choiceFieldScript == null || ChoiceFieldKeysAndTexts == null) return;
            InitializeChoiceField();
        }

        public void RefreshPlayFieldFromSettings()
        {
            if (gameLogic != null)
            {
                gameLogic.ReapplyPlayFieldPresentation();
            }
        }

        /// <summary>
        /// Language change: every visible choice cell gets its purpose and text again from the
        /// localization; MyState stays unchanged. Inactive cells are left alone.
        /// </summary>
        public void RefreshChoiceFieldLabels()
        {
            if (ChoiceFieldKeysAndTexts == null || _choiceFieldScript == null) return;

            foreach (KeyCode key in ChoiceFieldKeysAndTexts.Keys)
            {
                (int col, int row, string text) parts = ChoiceFieldKeysAndTexts[key];
                int c = parts.col;
                int r = parts.row;
                string t = parts.text;

                HexaScript h = _choiceFieldScript.HpArr.GetObj(c, r);
                // Cells that are missing or hidden are skipped, so labels are only refreshed on
                // cells that InitializeChoiceField showed.
                if (h == null || !h.gameObject.activeSelf) continue;

                h.Purpose = Assets.Scripts.Conf.HexLocalization.ResolvePurpose(t);
                h.Text = Assets.Scripts.Conf.HexLocalization.ResolveDisplayText(t);
            }
        }

        /// <summary>
        /// Maps percentages of the virtual screen linearly to world coordinates. For example, with
        /// world x from -8 to 8, a range of 25 to 75 percent gives left -4 and right 4. The
        /// rectangle is built as left, bottom, right, top.
        /// </summary>
        public Assets.Scripts.Util.HexagonUtil.Rectangle ConvertAreaPercentageInRectangle(double xFromPercent, double xToPercent, double yFromPercent, double yToPercent)
        {
            (float leftWorldX, float bottomWorldY, float rightWorldX, float topWorldY) = GetWorldMeasuresOfScreen();
            double leftX = leftWorldX + (rightWorldX - leftWorldX) * xFromPercent / 100d;
            double rightX = leftWorldX + (rightWorldX - leftWorldX) * xToPercent / 100d;
            double bottomY = bottomWorldY + (topWorldY - bottomWorldY) * yFromPercent / 100d;
            double topY = bottomWorldY + (topWorldY - bottomWorldY) * yToPercent / 100d;
            return new Assets.Scripts.Util.HexagonUtil.Rectangle(leftX, bottomY, rightX, topY);
        }

        public VirtualScreenRect GetVirtualScreenRect()
        {
            // The virtual screen is computed from the current screen and the configured minimal
            // Y:X ratio.
            return VirtualScreen.ComputeCurrent(gamset.MinimalYXRatioPercent);
        }

        /// <summary>
        /// Used by the hit test to turn the pointer position into a world point that can be
        /// compared with the cached field borders.
        /// </summary>
        private static Vector3 ScreenPointToWorld(Vector3 screenPos)
        {
            Camera cam = Camera.main;
            screenPos.z = -cam.transform.position.z; // the game's plane (the cells lie here), not the background
            return cam.ScreenToWorldPoint(screenPos);
        }

        /// <summary>
        /// Returns the world x and y of the virtual screen's bottom-left and top-right corners as
        /// (left, bottom, right, top), the order ConvertAreaPercentageInRectangle unpacks.
        /// </summary>
        public (float, float, float, float) GetWorldMeasuresOfScreen()
        {
            VirtualScreenRect rect = GetVirtualScreenRect();
            Vector3 lbw = Camera.main.ScreenToWorldPoint(new Vector3(rect.Left, rect.Bottom, 0f));
            Vector3 rtw = Camera.main.ScreenToWorldPoint(new Vector3(rect.Right, rect.Top, 0f));
            return (lbw.x, lbw.y, rtw.x, rtw.y);
        }

        /// <summary>
        /// When the virtual screen does not use side margins, any existing bars are hidden.
        /// Otherwise both strips beside it get a grey bar, made from the play-field background
        /// sprite. It needs the play field's BackgroundGO, so it runs after the fields are set up.
        /// </summary>
        private void UpdateVirtualScreenMargins()
        {
            VirtualScreenRect rect = GetVirtualScreenRect();
            if (!rect.UsesSideMargins)
            {
                SetMarginActive(leftVirtualScreenMarginGO, false);
                SetMarginActive(rightVirtualScreenMarginGO, false);
                return;
            }

            Sprite marginSprite = _playFieldScript.BackgroundGO.GetComponent<SpriteRenderer>().sprite;
            // The brightness percentage is clamped to 0 to 1; for example, 40 gives a grey of 0.4
            // and 150 gives white.
            float marginBrightness = UnityEngine.Mathf.Clamp01(gamset.VirtualScreenMarginBrightnessPercent / 100f);
            Color marginColor = new Color(marginBrightness, marginBrightness, marginBrightness, 1f);

            leftVirtualScreenMarginGO = EnsureMarginObject(leftVirtualScreenMarginGO, "VirtualScreenMarginLeft", marginSprite, marginColor, this.transform);
            rightVirtualScreenMarginGO = EnsureMarginObject(rightVirtualScreenMarginGO, "VirtualScreenMarginRight", marginSprite, marginColor, this.transform);

            PlaceMargin(leftVirtualScreenMarginGO, 0f, rect.Left, rect.PhysicalHeight);
            PlaceMargin(rightVirtualScreenMarginGO, rect.Right, rect.PhysicalWidth, rect.PhysicalHeight);
        }

        /// <summary>
        /// Creates the bar once, as a child of the given parent, drawn with sorting order -20. The
        /// colour is set and the bar activated on every call, so later settings changes take
        /// effect.
        /// </summary>
        private static GameObject EnsureMarginObject(GameObject marginGO, string name, Sprite sprite, Color color, Transform parent)
        {
            if (marginGO == null)
            {
                marginGO = new GameObject(name);
                marginGO.transform.SetParent(parent, false);
                SpriteRenderer sr = marginGO.AddComponent<SpriteRenderer>();
                sr.sprite = sprite;
                sr.sortingOrder = -20;
            }

            SpriteRenderer spriteRenderer = marginGO.GetComponent<SpriteRenderer>();
            spriteRenderer.color = color;
            marginGO.SetActive(true);
            return marginGO;
        }

        private static void SetMarginActive(GameObject marginGO, bool active)
        {
            if (marginGO != null)
            {
                marginGO.SetActive(active);
            }
        }

        /// <summary>
        /// Centres the bar on its screen strip and scales it to the strip's world width and height.
        /// For example, a strip from x 0 to 160 with height 1080 is centred at screen (80, 540).
        /// </summary>
        private static void PlaceMargin(GameObject marginGO, float screenLeft, float screenRight, float screenHeight)
        {
            float width = screenRight - screenLeft;
            float centerScreenX = screenLeft + width * 0.5f;
            Vector3 world = Camera.main.ScreenToWorldPoint(new Vector3(centerScreenX, screenHeight * 0.5f, 0f));
            Vector3 worldBL = Camera.main.ScreenToWorldPoint(new Vector3(screenLeft, 0f, 0f));
            Vector3 worldTR = Camera.main.ScreenToWorldPoint(new Vector3(screenRight, screenHeight, 0f));

            Transform t = marginGO.transform;
            t.position = new Vector3(world.x, world.y, 0f);
            t.localScale = new Vector3(worldTR.x - worldBL.x, worldTR.y - worldBL.y, 1f);
        }



        public void OnEnable()
        {
            // Each time the component is enabled, the end-of-game effect found by name below this
            // object is hidden; the call is made on the found object without a check.
            Assets.Scripts.Util.HierarchyUtil.FindByNameInHierarchy(this.gameObject, "EndOfGamePositivEffect").SetActive(false);
        }

    }
}
