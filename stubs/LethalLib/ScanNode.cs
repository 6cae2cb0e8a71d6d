// Small working replacement of LethalLib's scan node prefab for registered items: an inactive
// "ScanNode" object on the ScanNode layer with its properties and trigger box.
using UnityEngine;

namespace LethalLib.Modules
{
    public static partial class Items
    {
        public static GameObject scanNodePrefab = ScanNodePrefab();

        static GameObject ScanNodePrefab()
        {
            var node = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
            node.SetActive(false);
            node.AddComponent<ScanNodeProperties>();
            node.AddComponent<BoxCollider>().isTrigger = true;
            return node;
        }
    }
}
