/*
 * Set up through Watch on the recipe object. Every LateUpdate it looks up the named objects and
 * collects their renderers that sit one order below her body on her sorting layer. It then sets
 * each collected renderer to her order and to her z plus Depth.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vespa.Boss.Moves
{
    /// <summary>
    /// Keeps the named layer objects' renderers one order below hers just behind her body:
    /// each frame they take her sorting order and sit a fixed depth behind her z.
    /// </summary>
    internal sealed class BehindByDepth : MonoBehaviour
    {
        private MeshRenderer body;

        internal static float Depth { get { return 0.0205f; } }

        public static void Watch(GameObject recipe, GameObject her, params string[] layerObjects)
        {
            // One component per recipe object. A repeat call replaces its body and names but keeps
            // the renderers already held.
            var b = recipe.GetComponent<BehindByDepth>() ?? recipe.AddComponent<BehindByDepth>();
            b.body = her.GetComponent<MeshRenderer>();
            b.names = layerObjects;
        }

        void LateUpdate()
        {
            if (body == null) return;
            foreach (var n in names)
            {
                // GameObject.Find finds only active objects, so an inactive layer is picked up
                // once it becomes active.
                var root = GameObject.Find(n);
                if (root == null) continue;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                    if (!held.Contains(r) && r.sortingLayerID == body.sortingLayerID && r.sortingOrder == body.sortingOrder - 1) held.Add(r);
            }
            // A renderer once held stays held, even after its order has been raised to hers;
            // destroyed ones are skipped. With her z at 0, they sit at 0.0205.
            float z = body.transform.position.z + Depth;
            foreach (var r in held)
            {
                if (r == null) continue;
                r.sortingOrder = body.sortingOrder;
                var p = r.transform.position;
                r.transform.position = new Vector3(p.x, p.y, z);
            }
        }

        private string[] names = System.Array.Empty<string>();
        private readonly HashSet<Renderer> held = new HashSet<Renderer>();
    }
}
