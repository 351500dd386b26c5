/*
 * Works on a StringStore as a tree of StringStoreNode folders and files addressed by
 * slash-separated paths. Empty segments are dropped, so "a//b/" names the same node as "a/b". Find
 * resolves a path and also returns the parent, preferring a folder when a folder and a file share
 * a name. The changing operations edit the parent's or destination's Children list in place, and
 * CreateFolder builds missing folders on the way down. The TetCreator root folder and its Import
 * subfolder are named here and created on demand.
 */
using System.Collections.Generic;
using System.Linq;

namespace Assets.Scripts.Conf
{
    /// <summary>Folder and file operations on a <see cref="StringStore"/>, by slash-separated paths.</summary>
    public static class StringStoreOps
    {
        public const string ProtectedRoot = "TetCreator";
        public const string ImportFolderName = "Import";

        public static string CombinePath(string parent, string name)
        {
            // With no parent the name stands alone, and a trailing slash is dropped, so
            // "TetCreator/" with "Import" gives "TetCreator/Import".
            return string.IsNullOrEmpty(parent) ? name : parent.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// Outer slashes are trimmed, so "/TetCreator/" also counts as the protected root.
        /// </summary>
        public static bool IsProtectedRoot(string path) => (path ?? "").Trim('/') == ProtectedRoot;

        public static string GetImportFolderPath() => CombinePath(ProtectedRoot, ImportFolderName);

        private static string[] Split(string path) => (path ?? "").Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The node at the path (folders are looked for on the way), or null; the empty path is the root.</summary>
        private static StringStoreNode Find(StringStore store, string path, out StringStoreNode parent)
        {
            parent = null;
            StringStoreNode current = store.Root;
            foreach (string part in Split(path))
            {
                // A file in the middle of a path ends the search with null.
                if (current == null || !current.IsFolder)
                    return null;
                parent = current;
                // A file that shares its name with a sibling folder cannot be reached by path,
                // since the folder is found first.
                current = current.Children.FirstOrDefault(c => c.Name == part && c.IsFolder)
                          ?? current.Children.FirstOrDefault(c => c.Name == part);
            }
            // An empty path returns the Root itself, with parent left null.
            return current;
        }

        /// <summary>
        /// At least one segment is required, so the root never counts as existing.
        /// </summary>
        public static bool Exists(StringStore store, string path) => Split(path).Length > 0 && Find(store, path, out _) != null;
        public static bool IsFile(StringStore store, string path) => Find(store, path, out _) is { IsFolder: false };
        public static bool IsFolder(StringStore store, string path) => Split(path).Length > 0 && Find(store, path, out _) is { IsFolder: true };

        /// <summary>The folder's children in their stored order; nothing for a missing folder or a file.</summary>
        public static IEnumerable<NodeInfo> List(StringStore store, string folderPath)
        {
            StringStoreNode folder = Find(store, folderPath, out _);
            if (folder == null || !folder.IsFolder)
                yield break;
            // The snapshot lets callers change the folder while they iterate, since this method is
            // a lazy iterator.
            foreach (StringStoreNode child in folder.Children.ToList())
                yield return new NodeInfo(child.Name, child.IsFolder, CombinePath(folderPath, child.Name));
        }

        /// <summary>Creates the folder and any missing folders above it.</summary>
        public static void CreateFolder(StringStore store, string path)
        {
            // The depth check runs before any folder is added, so a path that is too deep leaves
            // the tree unchanged.
            StringStoreValidator.EnsureWithinDepthLimit(path);
            StringStoreNode current = store.Root;
            foreach (string part in Split(path))
            {
                // Only folders match, so a file of the same name stays and a new folder is added
                // beside it.
                StringStoreNode next = current.Children.FirstOrDefault(c => c.Name == part && c.IsFolder);
                if (next == null)
                {
                    next = new StringStoreNode(part, true);
                    current.Children.Add(next);
                }
                current = next;
            }
        }

        /// <summary>
        /// Returns true only when it had to create the folder.
        /// </summary>
        public static bool EnsureProtectedRoot(StringStore store)
        {
            if (IsFolder(store, ProtectedRoot))
                return false;
            CreateFolder(store, ProtectedRoot);
            return true;
        }

        /// <summary>Deletes a file or folder.</summary>
        public static bool Delete(StringStore store, string path)
        {
            StringStoreNode node = Find(store, path, out StringStoreNode parent);
            // A null parent means the path was empty, so the root itself can never be deleted.
            // Removing a folder drops its whole subtree.
            if (node == null || parent == null)
                return false;
            return parent.Children.Remove(node);
        }

        /// <summary>Renames a file or folder in its folder; refused when the name is taken there.</summary>
        public static bool Rename(StringStore store, string path, string newName)
        {
            StringStoreNode node = Find(store, path, out StringStoreNode parent);
            if (node == null || parent == null || string.IsNullOrEmpty(newName) || newName.Contains("/"))
                return false;
            // Siblings are compared whatever their kind, so a file cannot take the name of a
            // folder next to it.
            if (parent.Children.Any(c => c != node && c.Name == newName))
                return false;
            node.Name = newName;
            return true;
        }

        /// <summary>Moves a file into a folder; refused when the folder is missing or holds that name.</summary>
        public static bool Move(StringStore store, string sourcePath, string destFolderPath)
        {
            StringStoreNode node = Find(store, sourcePath, out StringStoreNode parent);
            StringStoreNode dest = Find(store, destFolderPath, out _);
            // Folders cannot be moved, and the destination is resolved with the same folder-first
            // rule.
            if (node == null || node.IsFolder || parent == null || dest == null || !dest.IsFolder)
                return false;
            // Moving a file into its own folder is refused here, because the file itself matches
            // its own name.
            if (dest.Children.Any(c => c.Name == node.Name))
                return false;
            parent.Children.Remove(node);
            dest.Children.Add(node);
            return true;
        }
    }
}
