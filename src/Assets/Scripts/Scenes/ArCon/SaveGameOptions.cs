using System;
using System.IO;
using System.Linq;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>What the save dialog offers: which kinds it shows, which one it starts on, and which can be chosen.</summary>
    public class SaveGameOptions
    {
        public bool showTaskOnly = true;
        public bool showWithSolution = true;
        public bool showWithState = true;
        public GameSaveKind defaultKind = GameSaveKind.TaskOnly;
        /// <summary>Null: every kind can be chosen.</summary>
        public Func<GameSaveKind, bool> canSelect;

        /// <summary>Options that offer and allow only the one kind.</summary>
        public static SaveGameOptions ForcedKind(GameSaveKind kind)
        {
            return new SaveGameOptions
            {
                showTaskOnly = kind == GameSaveKind.TaskOnly,
                showWithSolution = kind == GameSaveKind.WithSolution,
                showWithState = kind == GameSaveKind.WithState,
                defaultKind = kind,
                canSelect = k => k == kind
            };
        }
    }

    /// <summary>What the save-kind rows of the dialog show and allow.</summary>
    public class SaveKindUiState
    {
        public bool Visible;
        public bool ShowTask, ShowSolution, ShowState;
        public bool CanSelectTask, CanSelectSolution, CanSelectState;
    }

    /// <summary>The platform's clipboard for game payloads (the engine's system copy buffer).</summary>
    public static class PlatformGameIO
    {
        public static bool CopyPayloadToClipboard(string payload)
        {
            if (string.IsNullOrEmpty(payload))
                return false;
            GUIUtility.systemCopyBuffer = payload;
            return true;
        }

        /// <summary>False with the message to show when the clipboard holds no text.</summary>
        public static bool TryReadClipboard(out string text, out string error)
        {
            text = GUIUtility.systemCopyBuffer;
            error = null;
            if (!string.IsNullOrWhiteSpace(text))
                return true;
            error = HexLocalization.Get("clipboard.empty");
            return false;
        }
    }

    /// <summary>Game payload files in the share folder, imported into the user's game store.</summary>
    public static class GamePayloadFile
    {
        public const string DefaultExtension = ".arcohex.json";

        public static string GetShareFolderPath(string folderOverride)
        {
            return string.IsNullOrEmpty(folderOverride) ? Path.Combine(Application.persistentDataPath, "Shared") : folderOverride;
        }

        private static FileInfo[] PayloadFiles(string folderOverride)
        {
            var dir = new DirectoryInfo(GetShareFolderPath(folderOverride));
            return dir.Exists
                ? dir.GetFiles("*" + DefaultExtension).OrderByDescending(f => f.LastWriteTimeUtc).ToArray()
                : new FileInfo[0];
        }

        /// <summary>Stores a file's game under the import folder by the file's name; null when it holds no game.</summary>
        private static string Import(StringStore store, string importPath, FileInfo file)
        {
            string text = File.ReadAllText(file.FullName);
            if (!GameRecordIo.TryDeserialize(text, out _, out _))
                return null;
            string name = file.Name.Substring(0, file.Name.Length - DefaultExtension.Length);
            string path = StringStoreOps.CombinePath(importPath, name);
            store.Save(path, text.Trim());
            return path;
        }

        /// <summary>Imports the newest payload file; returns its store path, or null when there is none.</summary>
        public static string ImportLatestFromShareFolder(StringStore store, string importPath, string folderOverride)
        {
            foreach (FileInfo file in PayloadFiles(folderOverride))
            {
                string path = Import(store, importPath, file);
                if (path != null)
                    return path;
            }
            return null;
        }

        public static int ImportAllFromShareFolder(StringStore store, string importPath, out string[] importedPaths, string folderOverride)
        {
            importedPaths = PayloadFiles(folderOverride).Select(f => Import(store, importPath, f)).Where(p => p != null).ToArray();
            return importedPaths.Length;
        }
    }
}
