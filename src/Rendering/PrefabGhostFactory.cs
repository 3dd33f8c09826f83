using UnityEngine;

namespace CyriVex.Rendering
{
    /// <summary>
    /// Builds visual-only copies of prefabs for previews. Instantiating a networked prefab would
    /// create a ZDO and bring colliders that block the tools' own raycasts, so only meshes are
    /// copied: no ZNetView, colliders or scripts.
    /// </summary>
    internal static class PrefabGhostFactory
    {
        /// <summary>
        /// The ghost's pivot is the prefab root's, so callers can place it with the piece's own
        /// placement. Every part shares material by reference, so tinting it dims all ghosts at
        /// once. Destroying parent destroys the ghost.
        /// </summary>
        internal static GameObject Create(GameObject prefab, Transform parent, Material material, string name)
        {
            var ghost = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            if (prefab != null)
            {
                Transform source = prefab.transform;
                Quaternion inverseRotation = Quaternion.Inverse(source.rotation);
                Vector3 sourceScale = source.lossyScale;
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }

                    Transform from = renderer.transform;
                    Vector3 scale = from.lossyScale;
                    var part = new GameObject(renderer.gameObject.name) { hideFlags = HideFlags.HideAndDontSave };
                    part.transform.SetParent(ghost.transform, false);
                    // The ghost is still unparented at the origin, so the world pose set here is
                    // the part's pose relative to the prefab root.
                    part.transform.SetPositionAndRotation(source.InverseTransformPoint(from.position), inverseRotation * from.rotation);
                    part.transform.localScale = new Vector3(scale.x / sourceScale.x, scale.y / sourceScale.y, scale.z / sourceScale.z);
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
            }

            ghost.transform.SetParent(parent, false);
            return ghost;
        }
    }
}
