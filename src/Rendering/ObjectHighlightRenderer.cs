using System.Collections.Generic;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;

namespace CyriVex.Rendering
{
    /// <summary>
    /// Outlines selected pieces with one wire box each, in the manner of BoxRenderer: a hidden,
    /// persistent root created on first use. The pieces themselves are never touched, so Clear
    /// has nothing to restore.
    /// </summary>
    internal static class ObjectHighlightRenderer
    {
        private const string RootName = "CyriVex_ObjectHighlights";
        private const float LineWidth = 0.03f;

        private static readonly Color BaseColor = new Color(0.25f, 0.85f, 1f, 0.6f);
        private static readonly Color AddedColor = new Color(0.2f, 1f, 0.45f, 0.9f);
        private static readonly Color ExcludedColor = new Color(1f, 0.3f, 0.25f, 0.9f);
        private static readonly Color HoverColor = new Color(1f, 1f, 1f, 0.95f);

        /// <summary>
        /// One strip through all twelve edges of a box whose corners 0-3 loop round the bottom
        /// face and 4-7 round the top in the same order; some edges are drawn twice.
        /// </summary>
        private static readonly int[] WirePath = { 0, 1, 2, 3, 0, 4, 5, 1, 5, 6, 2, 6, 7, 3, 7, 4 };

        /// <summary>Keyed by instance id, since Unity objects are not used as keys here.</summary>
        private static readonly Dictionary<int, Highlight> Highlights = new Dictionary<int, Highlight>();
        private static readonly Dictionary<int, GameObject> WantedRoots = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, Color> WantedColors = new Dictionary<int, Color>();
        private static readonly List<int> Stale = new List<int>();
        private static readonly Vector3[] Corners = new Vector3[8];

        private static GameObject _root;
        private static Material _material;

        private sealed class Highlight
        {
            internal GameObject Target;
            internal LineRenderer Line;
        }

        /// <summary>
        /// The caller's lists are reused buffers, so only their contents are read. A root in
        /// several lists takes the strongest state (excluded over added over base), and the hover
        /// root, which may be null or in any list, gets its own colour.
        /// </summary>
        internal static void SetVisualStates(
            IReadOnlyList<GameObject> baseRoots,
            IReadOnlyList<GameObject> addedRoots,
            IReadOnlyList<GameObject> excludedRoots,
            GameObject hoverRoot)
        {
            WantedRoots.Clear();
            WantedColors.Clear();
            Want(baseRoots, BaseColor);
            Want(addedRoots, AddedColor);
            Want(excludedRoots, ExcludedColor);
            Want(hoverRoot, HoverColor);

            Stale.Clear();
            foreach (KeyValuePair<int, Highlight> pair in Highlights)
            {
                if (!WantedRoots.ContainsKey(pair.Key))
                {
                    Stale.Add(pair.Key);
                }
            }

            foreach (int id in Stale)
            {
                Remove(id);
            }

            foreach (KeyValuePair<int, GameObject> pair in WantedRoots)
            {
                if (!Highlights.TryGetValue(pair.Key, out Highlight highlight) || highlight.Line == null)
                {
                    highlight = Create(pair.Value);
                    Highlights[pair.Key] = highlight;
                }

                highlight.Line.startColor = WantedColors[pair.Key];
                highlight.Line.endColor = WantedColors[pair.Key];
            }
        }

        /// <summary>Drops boxes whose piece was destroyed since the last SetVisualStates.</summary>
        internal static void Tick()
        {
            Stale.Clear();
            foreach (KeyValuePair<int, Highlight> pair in Highlights)
            {
                if (pair.Value.Target == null)
                {
                    Stale.Add(pair.Key);
                }
            }

            foreach (int id in Stale)
            {
                Remove(id);
            }
        }

        /// <summary>Called every frame outside the highlight phases, so it is a no-op when empty.</summary>
        internal static void Clear()
        {
            if (Highlights.Count == 0)
            {
                return;
            }

            foreach (Highlight highlight in Highlights.Values)
            {
                if (highlight.Line != null)
                {
                    Object.Destroy(highlight.Line.gameObject);
                }
            }

            Highlights.Clear();
        }

        private static void Want(IReadOnlyList<GameObject> roots, Color color)
        {
            if (roots == null)
            {
                return;
            }

            for (int i = 0; i < roots.Count; i++)
            {
                Want(roots[i], color);
            }
        }

        /// <summary>Later calls overwrite earlier ones, which gives the state precedence.</summary>
        private static void Want(GameObject root, Color color)
        {
            if (root == null)
            {
                return;
            }

            int id = root.GetInstanceID();
            WantedRoots[id] = root;
            WantedColors[id] = color;
        }

        private static void Remove(int id)
        {
            if (Highlights.TryGetValue(id, out Highlight highlight) && highlight.Line != null)
            {
                Object.Destroy(highlight.Line.gameObject);
            }

            Highlights.Remove(id);
        }

        /// <summary>
        /// The box is the piece's renderer bounds in its own frame, so it turns with the piece.
        /// Pieces do not move while selected, so the corners are set once.
        /// </summary>
        private static Highlight Create(GameObject target)
        {
            EnsureRoot();
            var lineObject = new GameObject("Highlight_" + target.name);
            lineObject.transform.SetParent(_root.transform, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.sharedMaterial = _material;
            line.widthMultiplier = LineWidth;
            line.useWorldSpace = true;
            line.loop = false;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            Bounds local = PrefabPlacementMetadata.GetLocalRendererBounds(target);
            Vector3 min = local.min;
            Vector3 max = local.max;
            for (int i = 0; i < 8; i++)
            {
                // Corners 0-3: (min,min) (max,min) (max,max) (min,max) in x/z; 4-7 repeat on top.
                float x = i % 4 == 1 || i % 4 == 2 ? max.x : min.x;
                float z = i % 4 >= 2 ? max.z : min.z;
                Corners[i] = target.transform.TransformPoint(new Vector3(x, i < 4 ? min.y : max.y, z));
            }

            line.positionCount = WirePath.Length;
            for (int i = 0; i < WirePath.Length; i++)
            {
                line.SetPosition(i, Corners[WirePath[i]]);
            }

            line.enabled = true;
            return new Highlight { Target = target, Line = line };
        }

        private static void EnsureRoot()
        {
            // A destroyed root compares equal to null, so it is rebuilt here like BoxRenderer's.
            if (_root == null)
            {
                _root = new GameObject(RootName);
                Object.DontDestroyOnLoad(_root);
                _root.hideFlags = HideFlags.HideAndDontSave;
            }

            if (_material == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }
    }
}
