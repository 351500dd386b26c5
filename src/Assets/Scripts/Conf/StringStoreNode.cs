using System;
using System.Collections.Generic;

namespace Assets.Scripts.Conf
{
    /// <summary>A folder or a file of the <see cref="StringStore"/>.</summary>
    [Serializable]
    public class StringStoreNode
    {
        public string Name;
        public bool IsFolder;
        public string Content;
        public List<StringStoreNode> Children = new List<StringStoreNode>();

        public StringStoreNode(string name, bool isFolder)
        {
            Name = name;
            IsFolder = isFolder;
        }
    }

    /// <summary>Limits of a store: how deep its folders may nest.</summary>
    public static class StringStoreValidator
    {
        /// <summary>Path segments a file may have, the file included.</summary>
        public const int MaxPathDepth = 16;

        public static void EnsureWithinDepthLimit(string path)
        {
            int depth = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
            if (depth > MaxPathDepth)
                throw new StringStoreLoadException("Path '" + path + "' is " + depth + " levels deep (limit " + MaxPathDepth + ").");
        }

        /// <summary>Throws when a loaded store has no root or nests deeper than the limit.</summary>
        public static void EnsureLoadableOrThrow(StringStore store)
        {
            if (store.Root == null)
                throw new StringStoreLoadException("Store has no root node.");
            EnsureNodeDepth(store.Root, 0);
        }

        private static void EnsureNodeDepth(StringStoreNode node, int depth)
        {
            if (depth > MaxPathDepth)
                throw new StringStoreLoadException("Store nests deeper than " + MaxPathDepth + " levels at '" + node.Name + "'.");
            if (node.Children == null)
                node.Children = new List<StringStoreNode>();
            foreach (StringStoreNode child in node.Children)
                EnsureNodeDepth(child, depth + 1);
        }
    }
}
