using System.Collections.Generic;
using Assets.Scripts.Conf;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// One row of the games tree (the root <c>TetCreator</c> included).
    /// </summary>
    public sealed class TreeFlatRow
    {
        public NodeInfo Node { get; }
        public int Depth { get; }
        public bool CanExpand { get; }
        public bool IsExpanded { get; }

        public TreeFlatRow(NodeInfo node, int depth, bool canExpand, bool isExpanded)
        {
            Node = node;
            Depth = depth;
            CanExpand = canExpand;
            IsExpanded = isExpanded;
        }
    }

    /// <summary>
    /// A flat row list for the expandable file hierarchy in the games menu.
    /// Folders without children are treated as leaves (no plus sign).
    /// </summary>
    public static class UserGamesTreeFlatRows
    {
        /// <summary>
        /// <paramref name="expandedFolders"/>: the paths of the expanded folders; with <c>null</c> only the root is expanded.
        /// </summary>
        public static List<TreeFlatRow> Build(StringStore store, ISet<string> expandedFolders)
        {
            var rows = new List<TreeFlatRow>();
            if (store == null)
                return rows;

            var root = new NodeInfo("TetCreator", true, "TetCreator");
            // The root's path is "TetCreator"; a null set expands only the root.
            bool rootExpanded = expandedFolders == null || expandedFolders.Contains("TetCreator");
            AppendNode(store, root, 0, expandedFolders, rootExpanded, rows);
            return rows;
        }

        private static void AppendNode(StringStore store, NodeInfo node, int depth, ISet<string> expandedFolders, bool isExpanded, List<TreeFlatRow> rows)
        {
            // An empty folder reports CanExpand false even when it is listed as expanded.
            bool canExpand = node.IsFolder && HasChildren(store, node.FullPath);
            rows.Add(new TreeFlatRow(node, depth, canExpand, isExpanded));
            if (!node.IsFolder || !isExpanded || !canExpand)
                return;

            // Children keep the order in which StringStoreOps.List returns them.
            foreach (var child in StringStoreOps.List(store, node.FullPath))
            {
                bool childOpen = expandedFolders != null && expandedFolders.Contains(child.FullPath);
                AppendNode(store, child, depth + 1, expandedFolders, childOpen, rows);
            }
        }

        private static bool HasChildren(StringStore store, string folderPath)
        {
            // Stops at the first child instead of listing the whole folder.
            foreach (var _ in StringStoreOps.List(store, folderPath))
                return true;
            return false;
        }
    }
}
