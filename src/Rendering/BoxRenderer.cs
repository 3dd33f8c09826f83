/*
 * Draws a selection box and three corner markers in world space with Unity LineRenderers, all
 * children of one hidden root that survives scene loads. Objects and the shared material are
 * created lazily by Ensure on the first draw. DrawBox turns a volume into eight corners and lays
 * twelve edges. Each DrawCorner call places a three-axis cross. Each draw hides its part when the
 * matching config toggle is off or no position is given. Clear only hides; Dispose destroys the
 * root and material, so the next draw builds them again.
 */
using CyriVex.Core;
using UnityEngine;

namespace CyriVex.Rendering
{
    internal static class BoxRenderer
    {
        private const string RootName = "CyriVex_BoxRenderer";

        /// <summary>
        /// RGBA values; alpha below 1 makes the box and markers slightly translucent when the
        /// shader blends.
        /// </summary>
        private static readonly Color BoxColor = new Color(0.25f, 0.85f, 1f, 0.75f);
        private static readonly Color CornerAColor = new Color(0.2f, 1f, 0.45f, 0.9f);
        private static readonly Color CornerBColor = new Color(1f, 0.85f, 0.2f, 0.9f);
        private static readonly Color CornerCColor = new Color(1f, 0.45f, 0.85f, 0.9f);

        /// <summary>
        /// Reused for every DrawBox call and filled by GetWorldCorners, so no array is allocated
        /// per frame.
        /// </summary>
        private static readonly Vector3[] CornerBuffer = new Vector3[8];

        private static GameObject _root;
        private static LineRenderer[] _edges;
        private static LineRenderer[] _markerA;
        private static LineRenderer[] _markerB;
        private static LineRenderer[] _markerC;
        /// <summary>
        /// One material shared by all line renderers, created once and destroyed only in Dispose.
        /// </summary>
        private static Material _sharedMaterial;

        internal static void DrawBox(Vector3 cornerA, Vector3 cornerB)
        {
            DrawBox(SelectionVolume.FromCorners(cornerA, cornerB));
        }

        internal static void DrawBox(SelectionVolume volume)
        {
            // When the box toggle is off, existing edges are hidden rather than left showing the
            // last volume.
            if (!IsBoxEnabled())
            {
                HideBox();
                return;
            }

            Ensure();

            // SetEdgePositionsFromCorners assumes corners 0–3 form one face and 4–7 the opposite
            // face, with corner i joined to corner i+4.
            volume.GetWorldCorners(CornerBuffer);
            SetEdgePositionsFromCorners(CornerBuffer);

            SetEdgesVisible(true);
        }

        /// <summary>
        /// A null position hides only marker A and leaves the box and the other markers unchanged.
        /// </summary>
        internal static void DrawCornerA(Vector3? worldPosition)
        {
            if (!IsMarkersEnabled() || !worldPosition.HasValue)
            {
                SetMarkerVisible(_markerA, false);
                return;
            }

            Ensure();
            DrawCross(_markerA, worldPosition.Value, CornerAColor);
            SetMarkerVisible(_markerA, true);
        }

        internal static void DrawCornerB(Vector3? worldPosition)
        {
            if (!IsMarkersEnabled() || !worldPosition.HasValue)
            {
                SetMarkerVisible(_markerB, false);
                return;
            }

            Ensure();
            DrawCross(_markerB, worldPosition.Value, CornerBColor);
            SetMarkerVisible(_markerB, true);
        }

        internal static void DrawCornerC(Vector3? worldPosition)
        {
            if (!IsMarkersEnabled() || !worldPosition.HasValue)
            {
                SetMarkerVisible(_markerC, false);
                return;
            }

            Ensure();
            DrawCross(_markerC, worldPosition.Value, CornerCColor);
            SetMarkerVisible(_markerC, true);
        }

        /// <summary>
        /// Works before any draw, because the visibility helpers return when their arrays are still
        /// null.
        /// </summary>
        internal static void Clear()
        {
            HideBox();
            SetMarkerVisible(_markerA, false);
            SetMarkerVisible(_markerB, false);
            SetMarkerVisible(_markerC, false);
        }

        /// <summary>
        /// After this, _root and _edges are null, so the next draw's Ensure builds everything
        /// again.
        /// </summary>
        internal static void Dispose()
        {
            Clear();

            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }

            _root = null;
            _edges = null;
            _markerA = null;
            _markerB = null;
            _markerC = null;

            if (_sharedMaterial != null)
            {
                UnityEngine.Object.Destroy(_sharedMaterial);
                _sharedMaterial = null;
            }
        }

        private static bool IsBoxEnabled()
        {
            // A missing config entry counts as enabled, so the box shows when the setting could
            // not be bound.
            return CyriVex.Config.PluginConfig.ShowBox == null ||
                   CyriVex.Config.PluginConfig.ShowBox.Value;
        }

        private static bool IsMarkersEnabled()
        {
            return CyriVex.Config.PluginConfig.ShowCornerMarkers == null ||
                   CyriVex.Config.PluginConfig.ShowCornerMarkers.Value;
        }

        private static void HideBox()
        {
            SetEdgesVisible(false);
        }

        /// <summary>
        /// Returns early when the root and edges exist. Unity's null check also treats a destroyed
        /// root as null, which leads to a rebuild.
        /// </summary>
        private static void Ensure()
        {
            if (_root != null && _edges != null)
            {
                return;
            }

            _root = new GameObject(RootName);
            // DontDestroyOnLoad keeps the renderers across scene changes, and HideAndDontSave
            // keeps the root out of the hierarchy and out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.hideFlags = HideFlags.HideAndDontSave;

            if (_sharedMaterial == null)
            {
                // Tries Sprites/Default, then Unlit/Color, and falls back to the internal error
                // shader if neither is found.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Color");
                }

                _sharedMaterial = shader != null
                    ? new Material(shader)
                    : new Material(Shader.Find("Hidden/InternalErrorShader"));
                _sharedMaterial.hideFlags = HideFlags.HideAndDontSave;
            }

            // Twelve lines are needed, one per box edge; each is 0.04 wide, thinner than the 0.06
            // marker lines.
            _edges = new LineRenderer[12];
            for (int i = 0; i < 12; i++)
            {
                _edges[i] = CreateLine("Edge_" + i, BoxColor, 0.04f);
            }

            _markerA = CreateCross("CornerA", CornerAColor);
            _markerB = CreateCross("CornerB", CornerBColor);
            _markerC = CreateCross("CornerC", CornerCColor);

            SetEdgesVisible(false);
            SetMarkerVisible(_markerA, false);
            SetMarkerVisible(_markerB, false);
            SetMarkerVisible(_markerC, false);
        }

        /// <summary>
        /// Three lines per marker, one along each world axis, all in the marker's color.
        /// </summary>
        private static LineRenderer[] CreateCross(string name, Color color)
        {
            LineRenderer[] lines = new LineRenderer[3];
            for (int i = 0; i < 3; i++)
            {
                lines[i] = CreateLine(name + "_" + i, color, 0.06f);
            }

            return lines;
        }

        /// <summary>
        /// Each line starts disabled with two world-space points and no shadows; SetSegment enables
        /// it when it is positioned.
        /// </summary>
        private static LineRenderer CreateLine(string name, Color color, float width)
        {
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(_root.transform, false);

            LineRenderer lr = lineObject.AddComponent<LineRenderer>();
            lr.sharedMaterial = _sharedMaterial;
            lr.startColor = color;
            lr.endColor = color;
            lr.widthMultiplier = width;
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.loop = false;
            lr.numCapVertices = 2;
            lr.enabled = false;

            return lr;
        }

        /// <summary>
        /// Each arm spans 0.35 on either side of the center: a center at (10, 2, 5) gives an X line
        /// from (9.65, 2, 5) to (10.35, 2, 5).
        /// </summary>
        private static void DrawCross(LineRenderer[] lines, Vector3 center, Color color)
        {
            if (lines == null)
            {
                return;
            }

            SetSegment(lines[0], center + Vector3.left * 0.35f, center + Vector3.right * 0.35f, color);
            SetSegment(lines[1], center + Vector3.down * 0.35f, center + Vector3.up * 0.35f, color);
            SetSegment(lines[2], center + Vector3.back * 0.35f, center + Vector3.forward * 0.35f, color);
        }

        private static void SetSegment(LineRenderer lr, Vector3 a, Vector3 b, Color color)
        {
            if (lr == null)
            {
                return;
            }

            lr.startColor = color;
            lr.endColor = color;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            // Setting a segment also shows it, so drawing does not need a separate visibility call
            // for that line.
            lr.enabled = true;
        }

        private static void SetEdgesVisible(bool visible)
        {
            if (_edges == null)
            {
                return;
            }

            for (int i = 0; i < _edges.Length; i++)
            {
                if (_edges[i] != null)
                {
                    _edges[i].enabled = visible;
                }
            }
        }

        private static void SetMarkerVisible(LineRenderer[] lines, bool visible)
        {
            if (lines == null)
            {
                return;
            }

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i] != null)
                {
                    lines[i].enabled = visible;
                }
            }
        }

        /// <summary>
        /// Edges 0–3 trace the first face, 4–7 the opposite face, and 8–11 join each corner to its
        /// counterpart.
        /// </summary>
        private static void SetEdgePositionsFromCorners(Vector3[] c)
        {
            SetSegment(_edges[0], c[0], c[1], BoxColor);
            SetSegment(_edges[1], c[1], c[2], BoxColor);
            SetSegment(_edges[2], c[2], c[3], BoxColor);
            SetSegment(_edges[3], c[3], c[0], BoxColor);

            SetSegment(_edges[4], c[4], c[5], BoxColor);
            SetSegment(_edges[5], c[5], c[6], BoxColor);
            SetSegment(_edges[6], c[6], c[7], BoxColor);
            SetSegment(_edges[7], c[7], c[4], BoxColor);

            SetSegment(_edges[8], c[0], c[4], BoxColor);
            SetSegment(_edges[9], c[1], c[5], BoxColor);
            SetSegment(_edges[10], c[2], c[6], BoxColor);
            SetSegment(_edges[11], c[3], c[7], BoxColor);
        }
    }
}
