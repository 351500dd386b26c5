/*
 * Drives a save/load panel over a tree of games kept in a string store, without holding any UI
 * objects. The view assigns the public delegates, calls Init once with the dispatcher and Open for
 * each showing, then forwards tree and button events to the On methods. The panel's state is two
 * paths: CurrentParentPath, where new folders and saves go, and SelectedFilePath, the file that
 * load, rename, delete and move act on. The folder, delete, rename, move and import actions
 * persist the store through the user config after a successful change and then request a tree
 * refresh. Loading and saving end by hiding the panel and handing the result to the callbacks
 * given to Open.
 */
using System;
using Assets.Scripts.Conf;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Presentation logic for the save/load panel (tree + toolbar + file import / export).
    /// </summary>
    public sealed class UserGamesTreePresenter
    {
        /// <summary>
        /// Target folder for new folders, saves and moves. "TetCreator" is the protected root, and
        /// several actions fall back to it when this is empty.
        /// </summary>
        public string CurrentParentPath { get; set; } = "TetCreator";
        /// <summary>
        /// Null when no file is chosen. Folder clicks leave it set, which is what lets CanMove
        /// compare it against a different current folder.
        /// </summary>
        public string SelectedFilePath { get; set; }
        /// <summary>
        /// Which part of a game a save or load covers. EnsureValidSelectedSaveKind keeps it on a
        /// selectable kind.
        /// </summary>
        public GameSaveKind SelectedSaveKind { get; set; }

        /// <summary>
        /// These are the view's hooks. Each is invoked with ?. so an unassigned one is simply
        /// skipped.
        /// </summary>
        public Action<string> ShowMessage;
        public Action RequestTreeRefresh;
        public Action RequestHide;
        /// <summary>
        /// Receives a prompt and the action to run if the user agrees. DoSave uses it before
        /// overwriting a file.
        /// </summary>
        public Action<string, Action> RequestConfirm;
        /// <summary>
        /// The presenter reads and writes the name and message inputs through these accessors
        /// instead of through UI references.
        /// </summary>
        public Func<string> GetNameFieldValue;
        public Action<string> SetNameFieldValue;
        public Func<string> GetMsgFieldValue;
        public Action<string> SetMsgFieldValue;

        private DispatcherScript disp;
        /// <summary>
        /// Serializer for the current game, taking the save kind and message. Null means the panel
        /// was opened for loading only, which disables save, share and the playfield-based save
        /// kinds.
        /// </summary>
        private Func<GameSaveKind, string, string> getJsonForSave;
        private Action<string> onSavedCallback;
        private Action<Game, string> onLoadedCallback;
        private Action onClosedCallback;
        /// <summary>
        /// Record whether the selected stored file contains a solution or a state. Those kinds stay
        /// selectable for that file even when the playfield cannot supply them.
        /// </summary>
        private bool selectedFileHasSolution;
        private bool selectedFileHasState;
        /// <summary>
        /// Options from the last Open. This is a fresh default instance when no serializer was
        /// given.
        /// </summary>
        public SaveGameOptions SaveGameOptions { get; private set; }
        public string DefaultShareBaseName { get; set; }

        /// <summary>
        /// Pure predicates, so the enable rules can be checked without an instance. The instance
        /// wrappers below pass in the current state.
        /// </summary>
        public static bool CanLoadSelected(string selectedFilePath)
        {
            return !string.IsNullOrEmpty(selectedFilePath);
        }

        public static bool CanSaveWithProvider(bool hasSaveProvider)
        {
            return hasSaveProvider;
        }

        public static bool CanCopyOrShare(bool hasSaveProvider)
        {
            return hasSaveProvider;
        }

        /// <summary>
        /// Must run before Open. GetStore, PersistStore and the message write-back all read the
        /// dispatcher and do nothing without it.
        /// </summary>
        public void Init(DispatcherScript dispatcher)
        {
            disp = dispatcher;
        }

        /// <summary>
        /// Opens the panel. Without a jsonProvider the panel only loads.
        /// </summary>
        public void Open(
            Action<Game, string> onLoaded,
            Func<GameSaveKind, string, string> jsonProvider = null,
            SaveGameOptions options = null,
            string defaultName = null,
            string initialMsg = null,
            Action<string> onSaved = null,
            Action onClosed = null)
        {
            // Resets the selection, save kind support and callbacks so nothing from a previous
            // showing leaks into this one.
            onLoadedCallback = onLoaded;
            getJsonForSave = jsonProvider;
            // In load-only mode the caller's options are ignored, so their canSelect and
            // defaultKind have no effect.
            SaveGameOptions = jsonProvider != null
                ? (options ?? new SaveGameOptions())
                : new SaveGameOptions();
            SelectedSaveKind = SaveGameOptions.defaultKind;
            selectedFileHasSolution = false;
            selectedFileHasState = false;
            onSavedCallback = onSaved;
            onClosedCallback = onClosed;

            SelectedFilePath = null;
            CurrentParentPath = "TetCreator";
            DefaultShareBaseName = defaultName;

            // Runs before the fields are filled, so the root folder exists in the store before any
            // action targets it.
            EnsureProtectedRoot();

            if (jsonProvider != null)
            {
                // With a serializer, the name field is prefilled with the given name or else a
                // local yyyyMMdd_HHmmss timestamp, so a save can proceed without typing.
                SetNameFieldValue?.Invoke(defaultName ?? DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                SetMsgFieldValue?.Invoke(initialMsg ?? "");
            }
            else
            {
                SetNameFieldValue?.Invoke("");
                SetMsgFieldValue?.Invoke("");
            }
        }

        /// <summary>Invoked once when the panel closes.</summary>
        public void FireClosedCallback()
        {
            // The callback is cleared before it runs. A second call, including one made from
            // inside the callback, does nothing until the next Open sets it again.
            if (onClosedCallback == null)
                return;
            Action cb = onClosedCallback;
            onClosedCallback = null;
            cb();
        }

        public void OnTreeNodeSelected(NodeInfo node)
        {
            if (node == null)
                return;
            // A folder click only changes the target folder. A file click selects the file, makes
            // its folder current and copies its name into the name field for saving or renaming.
            if (node.IsFolder)
            {
                CurrentParentPath = node.FullPath;
            }
            else
            {
                SelectedFilePath = node.FullPath;
                int last = node.FullPath.LastIndexOf('/');
                // The parent is everything before the last slash: "TetCreator/Puzzles/g1" gives
                // "TetCreator/Puzzles". A path with no slash, or whose only slash is first, gives
                // "".
                CurrentParentPath = last > 0 ? node.FullPath.Substring(0, last) : "";
                SetNameFieldValue?.Invoke(node.Name);
                RefreshSelectedFileSaveKindSupport();
            }
            // Runs for folder clicks too, because a newly selected file may lack the solution or
            // state that the current kind needs.
            EnsureValidSelectedSaveKind();
        }

        /// <summary>
        /// Lets the view set the flags directly. The next file selection overwrites them.
        /// </summary>
        public void SetSelectedFileSaveKindSupport(bool hasSolution, bool hasState)
        {
            selectedFileHasSolution = hasSolution;
            selectedFileHasState = hasState;
        }

        /// <summary>
        /// The flags stay false when there is no file, no store, or the stored text cannot be
        /// inspected. They are reset again after a failed inspection because the out values may
        /// already have been written.
        /// </summary>
        private void RefreshSelectedFileSaveKindSupport()
        {
            selectedFileHasSolution = false;
            selectedFileHasState = false;
            if (string.IsNullOrEmpty(SelectedFilePath))
                return;
            StringStore store = GetStore();
            if (store == null)
                return;
            string raw = store.Load(SelectedFilePath);
            if (!GameSaveKindSupport.TryInspectRaw(raw, out selectedFileHasSolution, out selectedFileHasState))
            {
                selectedFileHasSolution = false;
                selectedFileHasState = false;
            }
        }

        public string GetFolderLabelText()
        {
            // An empty current path is shown as "/".
            return HexLocalization.Format("panel.folder_prefix", "path", string.IsNullOrEmpty(CurrentParentPath) ? "/" : CurrentParentPath);
        }

        public bool CanDelete()
        {
            // True for any selected file, or for a current folder that is not the protected root.
            return SelectedFilePath != null || (!string.IsNullOrEmpty(CurrentParentPath) && !StringStoreOps.IsProtectedRoot(CurrentParentPath));
        }

        public bool CanRename()
        {
            // Rename targets the selected file if there is one, otherwise the current folder, the
            // same choice OnRename makes.
            string pathToRename = !string.IsNullOrEmpty(SelectedFilePath) ? SelectedFilePath : CurrentParentPath;
            return !string.IsNullOrEmpty(pathToRename) && !StringStoreOps.IsProtectedRoot(pathToRename);
        }

        public bool CanMove()
        {
            if (string.IsNullOrEmpty(SelectedFilePath) || string.IsNullOrEmpty(CurrentParentPath))
                return false;
            // Move is offered only when the current folder differs from the file's own parent. For
            // example, file "TetCreator/a/g" with current folder "TetCreator/b" qualifies.
            int slash = SelectedFilePath.LastIndexOf('/');
            string fileParent = slash > 0 ? SelectedFilePath.Substring(0, slash) : "";
            return fileParent != CurrentParentPath;
        }

        public bool CanLoad()
        {
            return CanLoadSelected(SelectedFilePath);
        }

        public bool CanSave()
        {
            return CanSaveWithProvider(getJsonForSave != null);
        }

        public bool CanCopyOrShare()
        {
            return CanCopyOrShare(getJsonForSave != null);
        }

        public string GetMoveHintIfNeeded(string currentMessage)
        {
            // Null means leave the message area as it is. A hint is returned only when no message
            // is showing and a file is selected.
            if (!string.IsNullOrEmpty(currentMessage))
                return null;
            if (string.IsNullOrEmpty(SelectedFilePath))
                return null;
            return HexLocalization.Format("panel.selected_move_hint", "path", SelectedFilePath);
        }

        public void OnNewFolder()
        {
            // A missing name getter counts as an empty name.
            string name = (GetNameFieldValue?.Invoke() ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.type_folder_name"));
                return;
            }
            if (name.Contains('/'))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.folder_no_slash"));
                return;
            }

            // Checks run in the order empty name, slash, store, existing node. Only a successful
            // create is persisted, and the new folder then becomes current.
            string fullPath = StringStoreOps.CombinePath(string.IsNullOrEmpty(CurrentParentPath) ? "TetCreator" : CurrentParentPath, name);
            StringStore store = GetStore();
            if (store == null)
                return;
            if (StringStoreOps.Exists(store, fullPath))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.node_exists", "path", fullPath));
                return;
            }
            try
            {
                StringStoreOps.CreateFolder(store, fullPath);
            }
            catch (Exception ex)
            {
                // Creation errors are shown as their message text instead of propagating.
                ShowMessage?.Invoke(ex.Message);
                return;
            }
            PersistStore();
            CurrentParentPath = fullPath;
            ShowMessage?.Invoke(HexLocalization.Format("msg.created_folder", "path", fullPath));
            if (RequestTreeRefresh != null)
                RequestTreeRefresh();
        }

        public void OnDelete()
        {
            // The selected file takes priority over the current folder.
            string path = SelectedFilePath ?? CurrentParentPath;
            if (string.IsNullOrEmpty(path))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.nothing_selected"));
                return;
            }
            if (StringStoreOps.IsProtectedRoot(path))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.protected_folder_no_delete", "folder", "TetCreator"));
                return;
            }
            StringStore store = GetStore();
            if (store == null)
                return;
            if (!StringStoreOps.Delete(store, path))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.could_not_delete", "path", path));
                return;
            }
            PersistStore();
            int last = path.LastIndexOf('/');
            // The deleted path's parent becomes current, so deleting "TetCreator/x" leaves
            // "TetCreator". A path without a slash falls back to the root.
            CurrentParentPath = last > 0 ? path.Substring(0, last) : "TetCreator";
            // Whenever a file was selected, it was the item just deleted, so the selection is
            // dropped.
            SelectedFilePath = null;
            ShowMessage?.Invoke(HexLocalization.Format("msg.deleted", "path", path));
            RequestTreeRefresh?.Invoke();
        }

        public void OnRename()
        {
            string name = (GetNameFieldValue?.Invoke() ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.type_new_name"));
                return;
            }
            if (name.Contains('/'))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.names_no_slash"));
                return;
            }

            string pathToRename = !string.IsNullOrEmpty(SelectedFilePath) ? SelectedFilePath : CurrentParentPath;
            if (string.IsNullOrEmpty(pathToRename))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.nothing_selected_rename"));
                return;
            }
            if (StringStoreOps.IsProtectedRoot(pathToRename))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.protected_folder_no_rename", "folder", "TetCreator"));
                return;
            }

            StringStore store = GetStore();
            if (store == null)
                return;
            // Rename takes the new leaf name, not a full path.
            if (!StringStoreOps.Rename(store, pathToRename, name))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.could_not_rename", "oldPath", pathToRename, "newName", name));
                return;
            }
            PersistStore();
            // The new path is rebuilt from the old parent and the new name, so renaming
            // "TetCreator/old" to "new" gives "TetCreator/new".
            int slash = pathToRename.LastIndexOf('/');
            string parent = slash > 0 ? pathToRename.Substring(0, slash) : "";
            string newPath = StringStoreOps.CombinePath(parent, name);
            // Asking the store whether the new path is a file separates the two cases. A renamed
            // file stays selected in its folder; a renamed folder becomes current and the file
            // selection is cleared.
            if (StringStoreOps.IsFile(store, newPath))
            {
                SelectedFilePath = newPath;
                CurrentParentPath = parent;
            }
            else
            {
                SelectedFilePath = null;
                CurrentParentPath = newPath;
            }
            ShowMessage?.Invoke(HexLocalization.Format("msg.renamed_to", "path", newPath));
            RequestTreeRefresh?.Invoke();
        }

        public void OnMoveHere()
        {
            if (string.IsNullOrEmpty(SelectedFilePath))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.select_file_move"));
                return;
            }
            string sourcePath = SelectedFilePath;
            // An empty current folder means the root, matching where new folders and saves go.
            string destFolderPath = string.IsNullOrEmpty(CurrentParentPath) ? "TetCreator" : CurrentParentPath;
            int sourceLast = sourcePath.LastIndexOf('/');
            string sourceParent = sourceLast > 0 ? sourcePath.Substring(0, sourceLast) : "";
            // Moving into the folder that already holds the file is refused before the store is
            // touched.
            if (sourceParent == destFolderPath)
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.file_already_in_folder"));
                return;
            }
            StringStore store = GetStore();
            if (store == null)
                return;
            if (!StringStoreOps.Move(store, sourcePath, destFolderPath))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.could_not_move", "source", sourcePath, "dest", destFolderPath));
                return;
            }
            PersistStore();
            // The leaf name is everything after the last slash. Moving "TetCreator/a/g" into
            // "TetCreator/b" selects "TetCreator/b/g" and leaves the destination as the current
            // folder.
            string fileName = sourceLast >= 0 ? sourcePath.Substring(sourceLast + 1) : sourcePath;
            SelectedFilePath = StringStoreOps.CombinePath(destFolderPath, fileName);
            ShowMessage?.Invoke(HexLocalization.Format("msg.moved_to", "path", SelectedFilePath));
            RequestTreeRefresh?.Invoke();
        }

        public void OnLoad()
        {
            DoLoad();
        }

        public void OnSave()
        {
            DoSave();
        }

        public void OnCancel()
        {
            RequestHide?.Invoke();
        }

        /// <summary>
        /// Share needs a serializer. Through GetJsonForSelectedSaveKind it also writes the message
        /// field onto the live game before copying the payload to the clipboard.
        /// </summary>
        public void OnShare()
        {
            if (getJsonForSave == null)
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.nothing_to_share_no_serializer"));
                return;
            }
            string json = GetJsonForSelectedSaveKind();
            if (string.IsNullOrEmpty(json))
            {
                ShowSaveKindEmptyMessage();
                return;
            }
            try
            {
                if (PlatformGameIO.CopyPayloadToClipboard(json))
                    ShowMessage?.Invoke(HexLocalization.Get("msg.copied_clipboard"));
                else
                    ShowMessage?.Invoke(HexLocalization.Get("msg.could_not_copy_clipboard"));
            }
            catch (Exception ex)
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.share_failed", "detail", ex.Message));
            }
        }

        public void OnPasteFromClipboard()
        {
            try
            {
                // A failed read returns false with optional error text, which is shown if present.
                // Thrown exceptions are logged and replaced by a generic message.
                if (!PlatformGameIO.TryReadClipboard(out string text, out string error))
                {
                    ShowMessage?.Invoke(string.IsNullOrEmpty(error) ? HexLocalization.Get("msg.clipboard_denied") : error);
                    return;
                }
                HandlePastedGameJson(text);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("OnPasteFromClipboard failed: " + ex.Message);
                ShowMessage?.Invoke(HexLocalization.Get("msg.could_not_read_clipboard"));
            }
        }

        public void HandlePastedGameJson(string text)
        {
            try
            {
                // A parsed game first closes the panel and then goes to the load callback with
                // "clipboard" as its source. Unlike DoLoad, the selected save kind is not applied
                // to it.
                if (!GameRecordIo.TryDeserialize(text, out Game g, out string gameError))
                {
                    ShowMessage?.Invoke(string.IsNullOrEmpty(gameError) ? HexLocalization.Get("msg.no_valid_game_clipboard") : gameError);
                    return;
                }
                RequestHide?.Invoke();
                onLoadedCallback?.Invoke(g, "clipboard");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HandlePastedGameJson failed: " + ex.Message);
                ShowMessage?.Invoke(HexLocalization.Get("msg.no_valid_game_clipboard"));
            }
        }

        public void OnImportLatest()
        {
            try
            {
                StringStore store = GetStore();
                if (store == null)
                    return;
                // The import folder is created and persisted before importing, so the target
                // exists in the store.
                EnsureImportFolder();
                string importPath = StringStoreOps.GetImportFolderPath();
                // Returns the stored path of the imported file. An empty result means the share
                // folder had nothing to import.
                string importedPath = GamePayloadFile.ImportLatestFromShareFolder(store, importPath, null);
                if (string.IsNullOrEmpty(importedPath))
                {
                    ShowMessage?.Invoke(HexLocalization.Format("msg.no_files_in", "path", GamePayloadFile.GetShareFolderPath(null)));
                    return;
                }
                PersistStore();
                // On success the tree shows the import folder with the new file selected, ready to
                // load.
                CurrentParentPath = importPath;
                SelectedFilePath = importedPath;
                ShowMessage?.Invoke(HexLocalization.Format("msg.imported", "path", importedPath));
                RequestTreeRefresh?.Invoke();
            }
            catch (Exception ex)
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.import_failed", "detail", ex.Message));
            }
        }

        public void OnImportAll()
        {
            try
            {
                StringStore store = GetStore();
                if (store == null)
                    return;
                EnsureImportFolder();
                string importPath = StringStoreOps.GetImportFolderPath();
                // A zero count leaves the store unsaved. Otherwise the import folder becomes
                // current and no single file is selected.
                int count = GamePayloadFile.ImportAllFromShareFolder(store, importPath, out string[] importedPaths, null);
                if (count == 0)
                {
                    ShowMessage?.Invoke(HexLocalization.Format("msg.no_files_in", "path", GamePayloadFile.GetShareFolderPath(null)));
                    return;
                }
                PersistStore();
                CurrentParentPath = importPath;
                SelectedFilePath = null;
                ShowMessage?.Invoke(HexLocalization.Format("msg.imported_count", "count", count, "path", importPath));
                RequestTreeRefresh?.Invoke();
            }
            catch (Exception ex)
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.import_failed", "detail", ex.Message));
            }
        }

        /// <summary>
        /// A request for a kind that is not currently selectable is ignored without a message.
        /// </summary>
        public void SelectSaveKind(GameSaveKind kind)
        {
            SaveKindUiState state = BuildSaveKindUiState();
            if (!IsKindSelectable(kind, state))
                return;
            SelectedSaveKind = kind;
        }

        public void EnsureValidSelectedSaveKind()
        {
            SaveKindUiState state = BuildSaveKindUiState();
            if (IsKindSelectable(SelectedSaveKind, state))
                return;
            // The fallback order is state, then solution, then task only. Task only always
            // succeeds because BuildSaveKindUiState always allows it.
            if (IsKindSelectable(GameSaveKind.WithState, state))
                SelectedSaveKind = GameSaveKind.WithState;
            else if (IsKindSelectable(GameSaveKind.WithSolution, state))
                SelectedSaveKind = GameSaveKind.WithSolution;
            else
                SelectedSaveKind = GameSaveKind.TaskOnly;
        }

        public SaveKindUiState GetSaveKindUiState()
        {
            // The selection is corrected first, so the returned state never shows a disabled kind
            // as chosen.
            EnsureValidSelectedSaveKind();
            return BuildSaveKindUiState();
        }

        private SaveKindUiState BuildSaveKindUiState()
        {
            // A kind is enabled when the selected file already has it or the playfield could
            // serialize it.
            bool solutionEnabled = selectedFileHasSolution || CanSelectOnPlayfield(GameSaveKind.WithSolution);
            bool stateEnabled = selectedFileHasState || CanSelectOnPlayfield(GameSaveKind.WithState);

            // All three kinds are always shown and task only is always selectable. Only solution
            // and state vary.
            return new SaveKindUiState
            {
                Visible = true,
                ShowTask = true,
                ShowSolution = true,
                ShowState = true,
                CanSelectTask = true,
                CanSelectSolution = solutionEnabled,
                CanSelectState = stateEnabled
            };
        }

        private bool CanSelectOnPlayfield(GameSaveKind kind)
        {
            if (getJsonForSave == null)
                return false;
            // With a serializer and no canSelect delegate, every kind is allowed.
            return SaveGameOptions?.canSelect == null || SaveGameOptions.canSelect(kind);
        }

        private static bool IsKindSelectable(GameSaveKind kind, SaveKindUiState state)
        {
            // Any kind other than solution or state, including TaskOnly, is governed by
            // CanSelectTask.
            switch (kind)
            {
                case GameSaveKind.WithSolution:
                    return state.CanSelectSolution;
                case GameSaveKind.WithState:
                    return state.CanSelectState;
                default:
                    return state.CanSelectTask;
            }
        }

        /// <summary>Writes save payload and closes the panel. Used after overwrite confirmation.</summary>
        public void CompleteSaveAfterConfirm(StringStore store, string fullPath, string json)
        {
            // The steps run in order: write, persist, close, then report the saved path. The
            // callback therefore sees a store that is already persisted.
            store.Save(fullPath, json);
            PersistStore();
            RequestHide?.Invoke();
            onSavedCallback?.Invoke(fullPath);
        }

        private void DoSave()
        {
            // Checks run in turn: serializer present, non-empty name without a slash, store
            // available, name not taken by a folder, non-empty payload. The file is then written
            // directly or after an overwrite confirmation.
            if (getJsonForSave == null)
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.nothing_to_save_empty"));
                return;
            }
            string name = (GetNameFieldValue?.Invoke() ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.type_game_name"));
                return;
            }
            if (name.Contains('/'))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.names_no_slash"));
                return;
            }
            // With no current folder, the save goes into the root, so name "g1" is combined with
            // "TetCreator".
            string fullPath = StringStoreOps.CombinePath(string.IsNullOrEmpty(CurrentParentPath) ? "TetCreator" : CurrentParentPath, name);

            StringStore store = GetStore();
            if (store == null)
                return;
            if (StringStoreOps.IsFolder(store, fullPath))
            {
                ShowMessage?.Invoke(HexLocalization.Format("msg.folder_name_exists", "name", name));
                return;
            }

            // As a side effect this writes the message onto the live game. It runs only after the
            // name and folder checks pass.
            string json = GetJsonForSelectedSaveKind();
            if (string.IsNullOrEmpty(json))
            {
                ShowSaveKindEmptyMessage();
                return;
            }
            if (StringStoreOps.IsFile(store, fullPath))
            {
                // The confirm callback writes exactly this payload to this path whenever the user
                // agrees.
                StringStore capturedStore = store;
                string capturedPath = fullPath;
                string capturedJson = json;
                RequestConfirm?.Invoke(
                    HexLocalization.Format("msg.confirm_overwrite", "name", name, "path", fullPath),
                    delegate { CompleteSaveAfterConfirm(capturedStore, capturedPath, capturedJson); });
                return;
            }

            CompleteSaveAfterConfirm(store, fullPath, json);
        }

        private void DoLoad()
        {
            if (string.IsNullOrEmpty(SelectedFilePath))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.pick_game_load"));
                return;
            }
            StringStore store = GetStore();
            if (store == null)
                return;
            // An empty or missing entry is reported as having no content before parsing is tried.
            string raw = store.Load(SelectedFilePath);
            if (string.IsNullOrEmpty(raw))
            {
                ShowMessage?.Invoke(HexLocalization.Get("msg.no_content"));
                return;
            }
            // A parse error shows the parser's detail when one is given.
            if (!GameRecordIo.TryDeserialize(raw, out Game g, out string loadError))
            {
                ShowMessage?.Invoke(string.IsNullOrEmpty(loadError)
                    ? HexLocalization.Get("msg.cannot_parse_game")
                    : HexLocalization.Format("msg.cannot_parse_game", "detail", loadError));
                return;
            }
            // The chosen save kind is applied before the panel hides and the caller receives the
            // game with its store path.
            g.ApplyLoadSaveKind(SelectedSaveKind);
            RequestHide?.Invoke();
            onLoadedCallback?.Invoke(g, SelectedFilePath);
        }

        private string GetJsonForSelectedSaveKind()
        {
            if (getJsonForSave == null)
                return null;
            // The message is clamped once, then written onto the live game and passed to the
            // serializer, so both carry the same text.
            string msg = GameMessage.Clamp(GetMsgFieldValue?.Invoke());
            ApplyMsgToCurrentGame(msg);
            return getJsonForSave(SelectedSaveKind, msg);
        }

        private void ApplyMsgToCurrentGame(string msg)
        {
            // Any missing link in the dispatcher chain leaves the message unapplied, without an
            // error.
            Game game = disp?.GameControllerSCR?.MyGameLogic?.CurrentGame;
            if (game != null)
                game.msg = msg;
        }

        private void ShowSaveKindEmptyMessage()
        {
            if (SelectedSaveKind == GameSaveKind.WithSolution)
                ShowMessage?.Invoke(HexLocalization.Get("msg.no_solution_to_save"));
            else if (SelectedSaveKind == GameSaveKind.WithState)
                ShowMessage?.Invoke(HexLocalization.Get("msg.no_state_to_save"));
            else
                ShowMessage?.Invoke(HexLocalization.Get("msg.nothing_to_save_empty"));
        }

        /// <summary>
        /// The name comes from the trimmed name field, else DefaultShareBaseName, else a local
        /// yyyyMMdd_HHmmss timestamp.
        /// </summary>
        private string GetShareBaseName()
        {
            string name = (GetNameFieldValue?.Invoke() ?? "").Trim();
            if (string.IsNullOrEmpty(name))
                name = string.IsNullOrEmpty(DefaultShareBaseName) ? DateTime.Now.ToString("yyyyMMdd_HHmmss") : DefaultShareBaseName;
            return name;
        }

        public StringStore GetStore()
        {
            // The store is created on first use, so null means only that the dispatcher or user
            // config is missing. Callers then return without a message.
            if (disp == null || disp.MyUserConf == null)
                return null;
            if (disp.MyUserConf.MyUserGames == null)
                disp.MyUserConf.MyUserGames = new StringStore();
            return disp.MyUserConf.MyUserGames;
        }

        private void PersistStore()
        {
            // Saves the whole user game store through the user config.
            if (disp != null && disp.MyUserConf != null)
                disp.MyUserConf.SaveUserGames();
        }

        private void EnsureProtectedRoot()
        {
            StringStore store = GetStore();
            if (store == null)
                return;
            // The store is written only when this call returns true.
            if (StringStoreOps.EnsureProtectedRoot(store))
                PersistStore();
        }

        private void EnsureImportFolder()
        {
            StringStore store = GetStore();
            if (store == null)
                return;
            string importPath = StringStoreOps.GetImportFolderPath();
            // The import folder is created and persisted only when it is missing.
            if (!StringStoreOps.IsFolder(store, importPath))
            {
                StringStoreOps.CreateFolder(store, importPath);
                PersistStore();
            }
        }
    }
}
