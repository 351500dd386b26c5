/*
 * Shows the Windows open and save file dialogs through comdlg32 P/Invoke. Each call allocates a
 * zeroed UTF-16 buffer, optionally seeded with a default name, and builds an OpenFileName record
 * around it. It then runs the dialog, reads the chosen path back from the same buffer and frees
 * the buffer in a finally block. A false result covers both cancel and failure, and a nonzero
 * Win32 error is logged.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Assets.Scripts.Conf;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Windows-only native file dialogs (GetOpenFileName / GetSaveFileName).
    /// </summary>
    internal static class WindowsNativeFileDialog
    {
        /// <summary>
        /// Buffer capacity in UTF-16 characters, including the terminating null. The buffer is
        /// allocated as twice this many bytes.
        /// </summary>
        private const int MaxPath = 260;
        private const int OFN_EXPLORER = 0x00080000;
        private const int OFN_FILEMUSTEXIST = 0x00001000;
        private const int OFN_PATHMUSTEXIST = 0x00000800;
        private const int OFN_OVERWRITEPROMPT = 0x00000002;
        private const int OFN_NOCHANGEDIR = 0x00000008;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Fields must stay in the order of the Win32 OPENFILENAME structure. CharSet.Auto marshals
        /// strings as UTF-16 on Windows, matching the wide buffer read back in BufferToPath.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct OpenFileName
        {
            public int structSize;
            public IntPtr dlgOwner;
            public IntPtr instance;
            public string filter;
            public string customFilter;
            public int maxCustFilter;
            public int filterIndex;
            /// <summary>
            /// Points at the AllocFileBuffer buffer. The dialog reads it as the initial name and
            /// overwrites it with the chosen path.
            /// </summary>
            public IntPtr file;
            public int maxFile;
            public IntPtr fileTitle;
            public int maxFileTitle;
            public string initialDir;
            public string title;
            public int flags;
            public short fileOffset;
            public short fileExtension;
            public string defExt;
            public IntPtr custData;
            public IntPtr hook;
            public string templateName;
            public IntPtr reservedPtr;
            public int reservedInt;
            public int flagsEx;
        }

        [DllImport("comdlg32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetOpenFileName(ref OpenFileName ofn);

        [DllImport("comdlg32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetSaveFileName(ref OpenFileName ofn);

        private static string BuildFilter()
        {
            // Null-delimited; must end with double null.
            return HexLocalization.Get("dialog.filter_arcohex") + "\0*.arcohex.json\0" + HexLocalization.Get("dialog.filter_json") + "\0*.json\0" + HexLocalization.Get("dialog.filter_all") + "\0*.*\0\0";
        }

        /// <summary>Shows native open dialog. Returns false if user cancelled or dialog failed.</summary>
        public static bool TryOpenFile(out string path)
        {
            path = null;
            IntPtr fileBuffer = AllocFileBuffer(null);
            try
            {
                // No default extension is passed for opening, and the open flags require an
                // existing file.
                var ofn = CreateOfn(fileBuffer, HexLocalization.Get("dialog.import_title"), null, isSave: false);
                if (!GetOpenFileName(ref ofn))
                {
                    LogDialogFailure("GetOpenFileName");
                    return false;
                }
                path = BufferToPath(fileBuffer);
                // A successful dialog that leaves the buffer empty still returns false.
                return !string.IsNullOrEmpty(path);
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileBuffer);
            }
        }

        /// <summary>Shows native save dialog. Returns false if user cancelled or dialog failed.</summary>
        public static bool TrySaveFile(string defaultFileName, out string path)
        {
            path = null;
            if (string.IsNullOrWhiteSpace(defaultFileName))
                defaultFileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + GamePayloadFile.DefaultExtension;

            IntPtr fileBuffer = AllocFileBuffer(defaultFileName);
            try
            {
                // The default extension follows the default name: "level.txt" makes the dialog
                // append txt to a typed name without an extension, and any other name appends
                // json.
                string defExt = defaultFileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "txt" : "json";
                var ofn = CreateOfn(fileBuffer, HexLocalization.Get("dialog.export_title"), defExt, isSave: true);
                if (!GetSaveFileName(ref ofn))
                {
                    LogDialogFailure("GetSaveFileName");
                    return false;
                }
                path = BufferToPath(fileBuffer);
                return !string.IsNullOrEmpty(path);
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileBuffer);
            }
        }

        private static OpenFileName CreateOfn(IntPtr fileBuffer, string title, string defExt, bool isSave)
        {
            // NOCHANGEDIR keeps the process working directory unchanged after browsing. Saving
            // adds the overwrite prompt and opening requires the file to exist.
            int flags = OFN_EXPLORER | OFN_NOCHANGEDIR | OFN_PATHMUSTEXIST;
            if (isSave)
                flags |= OFN_OVERWRITEPROMPT;
            else
                flags |= OFN_FILEMUSTEXIST;

            return new OpenFileName
            {
                structSize = Marshal.SizeOf<OpenFileName>(),
                dlgOwner = GetForegroundWindow(),
                filter = BuildFilter(),
                file = fileBuffer,
                maxFile = MaxPath,
                title = title,
                defExt = defExt,
                flags = flags,
            };
        }

        private static IntPtr AllocFileBuffer(string initialFileName)
        {
            // MAX_PATH * sizeof(WCHAR)
            IntPtr buf = Marshal.AllocCoTaskMem(MaxPath * 2);
            // Every character slot is zeroed, so the buffer is a valid empty string when no name
            // is given.
            for (int i = 0; i < MaxPath; i++)
                Marshal.WriteInt16(buf, i * 2, 0);

            if (!string.IsNullOrEmpty(initialFileName))
            {
                byte[] bytes = Encoding.Unicode.GetBytes(initialFileName);
                // At most MaxPath*2-2 bytes are copied, so the last character stays a null
                // terminator. A 9-character name copies 18 bytes; a name longer than 259
                // characters is cut to 259.
                int copyBytes = Math.Min(bytes.Length, MaxPath * 2 - 2);
                Marshal.Copy(bytes, 0, buf, copyBytes);
            }
            return buf;
        }

        private static string BufferToPath(IntPtr buffer)
        {
            // Reads up to the first null, which ends the single selected path.
            return Marshal.PtrToStringUni(buffer);
        }

        private static void LogDialogFailure(string apiName)
        {
            int err = Marshal.GetLastWin32Error();
            // A zero error code is not logged.
            if (err != 0)
                Debug.LogWarning(apiName + " failed, Win32 error " + err);
        }
    }
}
