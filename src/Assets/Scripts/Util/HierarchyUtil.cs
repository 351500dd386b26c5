using UnityEngine;

namespace Assets.Scripts.Util
{
    public static class HierarchyUtil
    {
        /// <summary>The first object of that name below root (depth first), inactive ones included; null if none.</summary>
        public static GameObject FindByNameInHierarchy(GameObject root, string name)
        {
            if (root == null)
                return null;
            foreach (Transform child in root.transform)
            {
                if (child.gameObject.name == name)
                    return child.gameObject;
                GameObject found = FindByNameInHierarchy(child.gameObject, name);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
