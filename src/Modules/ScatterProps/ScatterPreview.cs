/*
 * Keeps a semi-transparent preview of a prop scatter around the placement ghost. Each Update call
 * checks that preview is enabled, the palette is non-empty, a ghost cursor exists and a tool
 * radius is known, then either hides everything or runs EnsurePlan followed by Render. EnsurePlan
 * regenerates layout slots only when the layout options change, and projects them onto the floor
 * again only when the centre, radius or tilt moves. Render positions pooled prop ghosts and
 * vertical line markers from the shared Plan list. GetPlan returns that same static plan for
 * committing, and Shutdown destroys the pooled objects, root and material.
 */
using System;
using System.Collections.Generic;
using CyriVex.Config;
using CyriVex.Integration;
using CyriVex.Rendering;
using UnityEngine;

namespace CyriVex.Modules.ScatterProps
{
    /// <summary>
    /// Visual radius preview for Scatter Props, drawn while the IH ghost is shown.
    ///
    /// Two independent pieces:
    /// - Layout: slots generated with the locked seed for the current radius, count,
    ///   spacing and scale settings, regenerated only when one of those changes.
    /// - Ground/orientation: positions and floor follow whatever the IH ghost is doing,
    ///   which keeps snapping and wall/ceiling logic in control.
    /// </summary>
    internal static class ScatterPreview
    {
        // Cursor movement below this leaves the plan untouched, so the floor probes
        // only run when the cursor actually moves.
        private const float MoveEpsilon = 0.02f;
        /// <summary>
        /// Vertical clearance for the solid-surface probe in ResolveFloor, so surfaces up to this
        /// far above the higher of ground and anchor can be picked up.
        /// </summary>
        private const float SurfaceProbeHeight = 2f;
        /// <summary>
        /// Half the spacing between opposite floor samples in EstimateGroundNormal, so each slope
        /// difference spans 1 unit.
        /// </summary>
        private const float SlopeSampleOffset = 0.5f;
        /// <summary>
        /// Marker line length and width, in world units, for the LineRenderers made by TakeMarker.
        /// </summary>
        private const float MarkerHeight = 1.5f;
        private const float MarkerWidth = 0.08f;

        /// <summary>One ghost set per distinct prefab name, grown on first sight and then reused.</summary>
        private static readonly Dictionary<string, List<GameObject>> GhostPool =
            new Dictionary<string, List<GameObject>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// How many of each pool's ghosts the current plan needs this frame. Everything beyond
        /// it is deactivated rather than destroyed.
        /// </summary>
        private static readonly Dictionary<string, int> GhostsUsed =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reused every frame; cleared rather than reallocated.</summary>
        private static readonly List<PlannedScatterObject> Plan = new List<PlannedScatterObject>();

        /// <summary>
        /// Only supplies seeds; the layout itself is driven by _seed, so the same seed always
        /// reproduces the same slots.
        /// </summary>
        private static readonly System.Random SeedSource = new System.Random();

        /// <summary>
        /// Slots from the last ScatterLayout.Generate call, in layout space; EnsurePlan maps them
        /// to world positions on each rebuild.
        /// </summary>
        private static ScatterSlot[] _slots = Array.Empty<ScatterSlot>();
        /// <summary>
        /// Set once when the type initialises and replaced only by Reroll, so preview and commit
        /// share one seed.
        /// </summary>
        private static int _seed = SeedSource.Next();
        private static GameObject _root;
        private static Material _material;

        /// <summary>
        /// Last options.Key() used to generate _slots; null forces regeneration on the next
        /// EnsurePlan.
        /// </summary>
        private static string _layoutKey;
        /// <summary>
        /// Tilt in round-trip form, so any change in the tilt value invalidates the plan.
        /// </summary>
        private static string _orientationKey;
        /// <summary>
        /// Cleared by layout, orientation or seed changes and set only after Plan has been rebuilt;
        /// EnsurePlan and GetPlan trust _planCenter only while it is true.
        /// </summary>
        private static bool _planValid;
        private static Vector3 _planCenter;
        private static float _planRadius;
        /// <summary>
        /// True between a Render and the next Hide; it lets Hide skip the pool walk and lets Update
        /// log only the first frame of showing.
        /// </summary>
        private static bool _visible;

        /// <summary>Picks a fresh shared seed; the plan re-derives on the next Update.</summary>
        internal static void Reroll()
        {
            // Clearing the layout key as well as the plan flag makes EnsurePlan regenerate the
            // slots even though the other options are unchanged.
            _seed = SeedSource.Next();
            _layoutKey = null;
            _planValid = false;
        }

        internal static void Update(Player player, IReadOnlyList<ScatterSample> palette, int count)
        {
            // Holds the first failing check; the checks run in order, so for example an empty
            // palette is reported before a missing cursor.
            string hide = null;
            Vector3 center = Vector3.zero;
            float radius = 0f;

            // A missing config entry counts the same as preview switched off.
            if (PluginConfig.ScatterShowPreview == null || !PluginConfig.ScatterShowPreview.Value)
            {
                hide = "disabled in config";
            }
            else if (palette.Count == 0)
            {
                hide = "no samples";
            }
            else if (!TryGetCursor(player, out center))
            {
                hide = "no IH cursor (ghost hidden, build menu open, or not placing)";
            }
            else if (!InfinityHammerBridge.TryGetToolRadius(out radius))
            {
                hide = "IH tool radius unavailable";
            }

            if (hide != null)
            {
                Hide(hide);
                return;
            }
            // Resetting the reason makes the next Hide log again, even if it repeats the last
            // reason.
            _lastHideReason = null;

            // Captured before Render, which sets _visible, so the log below fires once per
            // transition to shown.
            bool wasVisible = _visible;
            EnsurePlan(center, radius, palette, count);
            Render(palette);

            if (!wasVisible)
            {
                // Diagnostic trail: a silent anchor miss is otherwise indistinguishable from
                // scatter not running when playtesting without the log open.
                LogVerbose($"[Scatter] Preview shown: {Plan.Count} object(s), "
                    + $"centre={center:F1} radius={radius:0.##}.");
            }
        }

        /// <summary>
        /// The current scatter plan, freshly derived for the given footprint. Anchored on the
        /// cached preview centre so the shared-seed commit lands where the preview showed,
        /// then falls back to the cursor when the plan has been rebuilt for a different spot.
        /// </summary>
        internal static IReadOnlyList<PlannedScatterObject> GetPlan(
            Player player, float x, float z, float radius, IReadOnlyList<ScatterSample> palette, int count)
        {
            // Default height is the player's; it is replaced below only when a nearby centre or
            // cursor supplies one.
            float y = player ? player.transform.position.y : 0f;

            // Within 1 unit on x and z of the cached centre, its height is reused; a plan at (10,
            // 5, 20) asked for (10.4, 20.9) keeps y = 5.
            if (_planValid && Mathf.Abs(_planCenter.x - x) < 1f && Mathf.Abs(_planCenter.z - z) < 1f)
            {
                y = _planCenter.y;
            }
            else
            {
                Vector3 cursor;
                if (TryGetCursor(player, out cursor) && Mathf.Abs(cursor.x - x) < 1f && Mathf.Abs(cursor.z - z) < 1f)
                {
                    y = cursor.y;
                }
            }

            // With a centre matching the cached plan, EnsurePlan returns early and the commit gets
            // exactly the objects the preview showed.
            EnsurePlan(new Vector3(x, y, z), radius, palette, count);
            return Plan;
        }

        internal static void Hide(string reason = "Scatter Props not selected")
        {
            // Logs only when the reason changes, so a hide repeated every frame writes one line.
            if (reason != _lastHideReason)
            {
                _lastHideReason = reason;
                LogVerbose($"[Scatter] Preview hidden: {reason}.");
            }

            // Already hidden, so the markers and ghosts were deactivated by an earlier call.
            if (!_visible)
            {
                return;
            }
            _visible = false;

            for (int i = 0; i < Markers.Count; i++)
            {
                if (Markers[i])
                {
                    Markers[i].enabled = false;
                }
            }

            foreach (List<GameObject> set in GhostPool.Values)
            {
                for (int i = 0; i < set.Count; i++)
                {
                    if (set[i])
                    {
                        set[i].SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Destroying _root also takes its child markers and ghosts, which is why Markers is only
        /// cleared; _seed, _slots and _layoutKey survive, and EnsureRoot rebuilds root and material
        /// on the next Render.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (List<GameObject> set in GhostPool.Values)
            {
                for (int i = 0; i < set.Count; i++)
                {
                    if (set[i])
                    {
                        UnityEngine.Object.Destroy(set[i]);
                    }
                }
            }
            GhostPool.Clear();
            GhostsUsed.Clear();
            Markers.Clear();
            if (_root)
            {
                UnityEngine.Object.Destroy(_root);
            }
            if (_material)
            {
                UnityEngine.Object.Destroy(_material);
            }
            _root = null;
            _material = null;
            _visible = false;
            _planValid = false;
            Plan.Clear();
        }

        /// <summary>
        /// The IH ghost's position is the whole point of this system: it tracks snapping,
        /// wall and ceiling modes, so the preview never second-guesses the raycast.
        /// </summary>
        private static bool TryGetCursor(Player player, out Vector3 center)
        {
            center = Vector3.zero;
            if (!player || !player.InPlaceMode() || Hud.IsPieceSelectionVisible())
            {
                return false;
            }

            GameObject ghost;
            // An inactive ghost counts as no cursor, so the preview hides while the ghost is
            // hidden.
            if (!InfinityHammerBridge.TryGetPlacementGhost(player, out ghost) || !ghost.activeInHierarchy)
            {
                return false;
            }

            center = ghost.transform.position;
            return true;
        }

        private static void EnsurePlan(Vector3 center, float radius, IReadOnlyList<ScatterSample> palette, int count)
        {
            float[] weights = new float[palette.Count];
            for (int i = 0; i < weights.Length; i++)
            {
                weights[i] = palette[i].Weight;
            }

            ScatterLayoutOptions options = new ScatterLayoutOptions
            {
                Count = count,
                Seed = _seed,
                Weights = weights,
                MinSpacing = PluginConfig.ScatterMinSpacing?.Value ?? 0f,
                Radius = radius,
                ScaleMin = PluginConfig.ScatterScaleMin?.Value ?? 1f,
                ScaleMax = PluginConfig.ScatterScaleMax?.Value ?? 1f
            };

            // The key is built from count, seed, weights, spacing, radius and scale range, so any
            // change there regenerates the slots.
            string layoutKey = options.Key();
            if (layoutKey != _layoutKey)
            {
                _slots = ScatterLayout.Generate(options);
                _layoutKey = layoutKey;
                _planValid = false;
            }

            // Tilt is zero unless slope alignment is on, which also skips the per-slot normal
            // sampling below.
            float tilt = PluginConfig.ScatterAlignToSlope != null && PluginConfig.ScatterAlignToSlope.Value
                ? PluginConfig.ScatterMaxSlopeTilt.Value
                : 0f;
            string orientationKey = tilt.ToString("R");
            if (orientationKey != _orientationKey)
            {
                _orientationKey = orientationKey;
                _planValid = false;
            }

            // Reused only if radius is within 0.001, horizontal drift is under MoveEpsilon and
            // height drift under 0.5; a 0.015 move gives 0.000225 < 0.0004 and keeps the plan.
            if (_planValid
                && Mathf.Abs(_planRadius - radius) < 0.001f
                && ((new Vector2(_planCenter.x - center.x, _planCenter.z - center.z)).sqrMagnitude < MoveEpsilon * MoveEpsilon)
                && Mathf.Abs(_planCenter.y - center.y) < 0.5f)
            {
                return;
            }

            Plan.Clear();
            for (int i = 0; i < _slots.Length; i++)
            {
                ScatterSlot slot = _slots[i];
                // ToWorld fixes x and z; the y it returns is replaced by the resolved floor so
                // every object sits on the surface.
                Vector3 world = ScatterLayout.ToWorld(slot, center, radius);
                world.y = ResolveFloor(world, center.y);

                // Four extra floor lookups per slot happen only when tilt is on; otherwise objects
                // stand upright.
                Vector3 normal = tilt > 0f ? EstimateGroundNormal(world, center.y) : Vector3.up;
                Quaternion rotation = ScatterLayout.Orientation(slot.YawDegrees, normal, tilt);
                Plan.Add(new PlannedScatterObject(slot.SampleIndex, world, rotation, slot.ScaleFactor));
            }

            _planCenter = center;
            _planRadius = radius;
            _planValid = true;

            // Rate-limited to one line per second of unscaled time, and skipped for an empty plan.
            if (Time.unscaledTime >= _nextPlanLogTime && Plan.Count > 0)
            {
                _nextPlanLogTime = Time.unscaledTime + 1f;
                LogVerbose($"[Scatter] Plan: centre={center:F1} radius={radius:0.##} "
                    + $"count={Plan.Count}/{count} first={Plan[0].Position:F1} "
                    + $"spacing={options.MinSpacing:0.##} scale={options.ScaleMin:0.##}-{options.ScaleMax:0.##} "
                    + $"tilt={tilt:0.#}.");
            }
        }

        /// <summary>
        /// Floor height from ZoneSystem: the ground height, falling back to the anchor height
        /// when it is not a finite number, raised to a solid surface found just above it.
        /// </summary>
        private static float ResolveFloor(Vector3 position, float referenceY)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones)
            {
                // Without a ZoneSystem every slot takes the anchor height.
                return referenceY;
            }

            float ground = zones.GetGroundHeight(position);
            if (float.IsNaN(ground) || float.IsInfinity(ground))
            {
                ground = referenceY;
            }

            // For ground 3 and anchor 5 the probe starts at 7, and a solid hit counts only if it
            // lies between 2.95 and 7.
            float probe = Mathf.Max(ground, referenceY) + SurfaceProbeHeight;
            float solid;
            // Hits below the ground or above the probe are rejected, and the terrain height is
            // used instead.
            if (zones.GetSolidHeight(new Vector3(position.x, probe, position.z), out solid, 0)
                && !float.IsNaN(solid)
                && solid >= ground - 0.05f
                && solid <= probe)
            {
                return solid;
            }

            return ground;
        }

        /// <summary>
        /// Normal from four ground samples offset along the world axes.
        /// </summary>
        private static Vector3 EstimateGroundNormal(Vector3 position, float referenceY)
        {
            const float offset = SlopeSampleOffset;
            float px = ResolveFloor(position + new Vector3(offset, 0f, 0f), referenceY);
            float nx = ResolveFloor(position - new Vector3(offset, 0f, 0f), referenceY);
            float pz = ResolveFloor(position + new Vector3(0f, 0f, offset), referenceY);
            float nz = ResolveFloor(position - new Vector3(0f, 0f, offset), referenceY);
            // Central differences: if px is 1.2 and nx is 1.0, the x slope is 0.2 over 1 unit,
            // giving an x component of -0.2 before normalising.
            Vector3 normal = new Vector3(-(px - nx) / (2f * offset), 1f, -(pz - nz) / (2f * offset));
            return normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
        }

        private static void Render(IReadOnlyList<ScatterSample> palette)
        {
            // Ghosts need ZNetScene to look up prefabs, so without it the preview is hidden for
            // this frame.
            if (!ZNetScene.instance)
            {
                Hide("Scatter Props not selected");
                return;
            }

            EnsureRoot();
            // Cleared so that TakeGhost counts each prefab's ghosts from zero within this frame.
            GhostsUsed.Clear();

            for (int i = 0; i < Plan.Count; i++)
            {
                PlannedScatterObject planned = Plan[i];
                // A plan entry whose sample index is outside the palette gets no ghost but still
                // gets a marker below.
                if (planned.SampleIndex < 0 || planned.SampleIndex >= palette.Count)
                {
                    continue;
                }
                ScatterSample sample = palette[planned.SampleIndex];

                // Null when the prefab cannot be found; that entry is then shown by its marker
                // alone.
                GameObject ghost = TakeGhost(sample.Prefab);
                if (!ghost)
                {
                    continue;
                }
                ghost.transform.SetPositionAndRotation(planned.Position, planned.Rotation);
                ghost.transform.localScale = ScatterPropsCommand.GetAppliedScale(sample, planned.ScaleFactor);
                if (!ghost.activeSelf)
                {
                    ghost.SetActive(true);
                }
            }

            // Markers are indexed by plan position, one per planned object, regardless of whether
            // its ghost was created.
            for (int i = 0; i < Plan.Count; i++)
            {
                LineRenderer marker = TakeMarker(i);
                Vector3 position = Plan[i].Position;
                marker.SetPosition(0, position);
                marker.SetPosition(1, position + Vector3.up * MarkerHeight);
                marker.enabled = true;
            }
            // Markers beyond the current plan are hidden every frame.
            for (int i = Plan.Count; i < Markers.Count; i++)
            {
                if (Markers[i])
                {
                    Markers[i].enabled = false;
                }
            }

            // Ghosts past this frame's requirement are surplus, not strays.
            foreach (KeyValuePair<string, List<GameObject>> entry in GhostPool)
            {
                // A prefab not requested this frame reads 0, so its entire set is deactivated.
                int used;
                GhostsUsed.TryGetValue(entry.Key, out used);
                for (int i = used; i < entry.Value.Count; i++)
                {
                    if (entry.Value[i] && entry.Value[i].activeSelf)
                    {
                        entry.Value[i].SetActive(false);
                    }
                }
            }

            _visible = true;
        }

        /// <summary>
        /// The Nth request for a prefab in a frame returns that prefab's Nth pooled ghost, creating
        /// it when it is missing or has been destroyed; the count goes up before the lookup.
        /// </summary>
        private static GameObject TakeGhost(string prefabName)
        {
            List<GameObject> set;
            if (!GhostPool.TryGetValue(prefabName, out set))
            {
                set = new List<GameObject>();
                GhostPool[prefabName] = set;
            }

            int used;
            GhostsUsed.TryGetValue(prefabName, out used);
            GhostsUsed[prefabName] = used + 1;

            if (used < set.Count && set[used])
            {
                return set[used];
            }

            // Render has already checked ZNetScene.instance, so it is non-null here.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (!prefab)
            {
                return null;
            }

            // Relies on EnsureRoot having run, because _root and _material are used here.
            GameObject ghost = PrefabGhostFactory.Create(prefab, _root.transform, _material, "ScatterPropsGhost");
            if (used < set.Count)
            {
                set[used] = ghost;
            }
            else
            {
                set.Add(ghost);
            }
            return ghost;
        }

        private static LineRenderer TakeMarker(int index)
        {
            // Pads with nulls so the index exists; the null slot is then filled with a new marker.
            while (Markers.Count <= index)
            {
                Markers.Add(null);
            }

            if (Markers[index])
            {
                return Markers[index];
            }

            GameObject lineObject = new GameObject("ScatterPropsMarker");
            // Hidden from the hierarchy and not saved; destroyed when _root is destroyed.
            lineObject.hideFlags = HideFlags.HideAndDontSave;
            lineObject.transform.SetParent(_root.transform, false);

            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.material = _material;
            line.startColor = line.endColor = new Color(0.25f, 0.9f, 1f, 0.95f);
            line.startWidth = line.endWidth = MarkerWidth;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Markers[index] = line;
            return line;
        }

        /// <summary>
        /// Shared by Render, Hide and Shutdown; entries can be destroyed objects, hence the Unity
        /// truthiness checks before use.
        /// </summary>
        private static readonly List<LineRenderer> Markers = new List<LineRenderer>();
        /// <summary>
        /// Unscaled time before which EnsurePlan will not write another plan log line.
        /// </summary>
        private static float _nextPlanLogTime;
        /// <summary>
        /// Last reason Hide logged; Update clears it whenever the preview is shown.
        /// </summary>
        private static string _lastHideReason;

        private static void LogVerbose(string message)
        {
            if (PluginConfig.IsVerboseLogging())
            {
                CyriVexPlugin.ModLogger?.LogInfo(message);
            }
        }

        /// <summary>
        /// Creates the root and the material once; both are shared by every ghost and marker, so
        /// this must run before TakeGhost or TakeMarker.
        /// </summary>
        private static void EnsureRoot()
        {
            if (_root)
            {
                return;
            }

            _root = new GameObject("CyriVex_ScatterPreview");
            _root.hideFlags = HideFlags.HideAndDontSave;
            // Survives scene loads; only Shutdown destroys it.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            // Falls back to a second built-in shader when the first is not found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            _material = new Material(shader);
            _material.color = new Color(0.35f, 0.9f, 1f, 0.42f);
            _material.hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Destroys the pooled ghosts of every prefab that is no longer in the palette.
        /// </summary>
        internal static void PruneTo(IReadOnlyList<ScatterSample> palette)
        {
            // Matched case-insensitively, like the pool's own keys.
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < palette.Count; i++)
            {
                keep.Add(palette[i].Prefab);
            }

            List<string> remove = new List<string>();
            foreach (KeyValuePair<string, List<GameObject>> entry in GhostPool)
            {
                if (keep.Contains(entry.Key))
                {
                    continue;
                }
                for (int i = 0; i < entry.Value.Count; i++)
                {
                    if (entry.Value[i])
                    {
                        UnityEngine.Object.Destroy(entry.Value[i]);
                    }
                }
                // Keys are collected and removed after the loop, because removing them from
                // GhostPool during the foreach would throw.
                remove.Add(entry.Key);
            }
            for (int i = 0; i < remove.Count; i++)
            {
                GhostPool.Remove(remove[i]);
            }
        }
    }
}
