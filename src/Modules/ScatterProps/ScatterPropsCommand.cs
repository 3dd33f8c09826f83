/*
 * Runs the "Scatter Props" build tool, which keeps a palette of sampled networked props and
 * scatters copies of them in one click. Tick runs once per frame. When the tool is selected, it
 * handles Alt+wheel changes to the per-click count, clearing the palette, and adding or removing
 * the aimed prop. The console command that Register creates handles sample, clear, place and
 * weight actions. Place gets its layout from ScatterPreview.GetPlan and spawns it through
 * SpawnPlan, inside an undo action when the undo bridge is available. The static Samples list, the
 * raycast buffer and the description cache are shared state, and UpdatePreview relies on the flag
 * that Tick last wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using CyriVex.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriVex.Modules.ScatterProps
{
    internal static class ScatterPropsCommand
    {
        /// <summary>
        /// Console command name, also printed in the help text for the weight action.
        /// </summary>
        internal const string CommandName = "sonic_scatter";
        private const float DefaultRadius = 3f;
        /// <summary>
        /// Step added to the objects-per-click setting for each wheel notch, so one notch up takes
        /// 20 to 21.
        /// </summary>
        private const int ObjectsPerWheelNotch = 1;
        /// <summary>
        /// Separator placed before the count in the tool piece's description.
        /// RefreshCountDescription cuts the description at this marker first, so refreshing
        /// replaces the count instead of stacking another one.
        /// </summary>
        private const string CountDescriptionMarker = "\nAmount per click: ";
        /// <summary>
        /// Sampling rays ignore anything farther than this distance from the camera.
        /// </summary>
        private const float MaxSampleRayDistance = 80f;

        /// <summary>
        /// Current palette, passed by reference to ScatterPreview. ToggleSample removes a
        /// case-insensitive name match instead of adding it again, so each prefab name appears at
        /// most once.
        /// </summary>
        private static readonly List<ScatterSample> Samples = new List<ScatterSample>();
        /// <summary>
        /// Shared buffer for every sampling raycast. TryGetAimedPrefab swaps in one twice as large
        /// whenever a cast fills it, so it only ever grows; HoverIsUnderAim uses whatever size it
        /// currently has.
        /// </summary>
        private static RaycastHit[] HitBuffer = new RaycastHit[64];
        /// <summary>
        /// Piece whose description last received the count; with the value and flag below it lets
        /// RefreshCountDescription skip redundant rewrites. Tick resets all three whenever the tool
        /// is not selected.
        /// </summary>
        private static Piece _countDescriptionPiece;
        /// <summary>
        /// Count last written into the description; -1 means nothing is written.
        /// </summary>
        private static int _countDescriptionValue = -1;
        private static bool _countDescriptionInitialized;
        /// <summary>
        /// Makes Register a no-op after the first call, so the console command is created once.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Written by Tick and read by UpdatePreview, so the preview shows only after a Tick that
        /// found the tool selected.
        /// </summary>
        private static bool _previewActive;

        /// <summary>
        /// Defaults to 8 when the setting is absent and is clamped to 1..32, so a configured 50
        /// acts as 32.
        /// </summary>
        private static int MaximumSamples =>
            Mathf.Clamp(CyriVex.Config.PluginConfig.ScatterMaxSamples?.Value ?? 8, 1, 32);

        /// <summary>
        /// Defaults to 20 when the setting is absent and is clamped to 1..200.
        /// </summary>
        private static int TotalObjects =>
            Mathf.Clamp(CyriVex.Config.PluginConfig.ScatterObjectsPerClick?.Value ?? 20, 1, 200);

        /// <summary>
        /// Display label of the sample key, defaulting to the middle mouse button when the setting
        /// is absent.
        /// </summary>
        private static string SampleLabel =>
            CyriVex.Config.PluginConfig.FormatKeyLabel(
                CyriVex.Config.PluginConfig.ScatterSampleKey?.Value ?? KeyCode.Mouse2);

        /// <summary>
        /// Hides the preview unless the latest Tick saw the tool selected. Otherwise it hands the
        /// live Samples list and current per-click count to ScatterPreview.
        /// </summary>
        internal static void UpdatePreview(Player player)
        {
            if (!_previewActive)
            {
                ScatterPreview.Hide("Scatter Props not selected");
                return;
            }
            ScatterPreview.Update(player, Samples, TotalObjects);
        }

        /// <summary>
        /// Creates the console command whose actions HandleCommand dispatches; the command object
        /// itself is not kept.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            new Terminal.ConsoleCommand(
                CommandName,
                "Sample networked props with the configured Scatter Props key; hold the clear modifier to empty the list.",
                HandleCommand);
        }

        /// <summary>
        /// Step order matters: selection gate, text-input gate, Alt+wheel count change (which ends
        /// the frame), description refresh, then the sample key, where the clear modifier takes
        /// precedence over sampling.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            bool buildMode = ToolRuntime.InBuildMode;
            bool selectedToolResolved = ToolRuntime.TryGetSelectedToolName(out string selectedTool);
            // Tool counts as active only with a local player in build mode and a selected tool
            // named "Scatter Props" (any case); ShouldSuppressMiddleClick repeats the same name
            // test.
            bool selected = player && buildMode && selectedToolResolved &&
                            string.Equals(selectedTool, "Scatter Props", StringComparison.OrdinalIgnoreCase);

            // Middle click only triggers the verbose diagnostic log below; sampling itself follows
            // scatterKeyDown, so a rebound sample key still works.
            bool middleClickPressed = ToolInput.WasMouseButtonDown(2);
            KeyCode scatterKey = CyriVex.Config.PluginConfig.ScatterSampleKey != null
                ? CyriVex.Config.PluginConfig.ScatterSampleKey.Value
                : KeyCode.None;
            // A sample key of KeyCode.None turns key sampling off.
            bool scatterKeyDown = scatterKey != KeyCode.None && ToolInput.WasBoundKeyOrMouseDown(scatterKey);
            if (middleClickPressed && CyriVex.Config.PluginConfig.IsVerboseLogging())
            {
                bool infinityHammerEquipped = ToolRuntime.InfinityHammerEquipped;
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"[Scatter] MMB gate: player={(player ? "local" : "none")} buildMode={buildMode} " +
                    $"IHEquipped={infinityHammerEquipped} selected='{(selectedToolResolved ? selectedTool : "<none>")}' " +
                    $"active={selected} textBlocked={ToolRuntime.TextInputBlocked} sampleKey={scatterKey} " +
                    $"sampleKeyDown={scatterKeyDown}.");
            }

            // Assigned before the early return so UpdatePreview hides the preview as soon as the
            // tool is deselected.
            _previewActive = selected;
            if (!selected)
            {
                ScatterPreview.Hide("Scatter Props not selected");
                // Clearing the cache forces the next selection to rewrite the description, even
                // for the same piece and count.
                _countDescriptionPiece = null;
                _countDescriptionValue = -1;
                _countDescriptionInitialized = false;
                return;
            }

            // While text input is blocked, wheel and key input are ignored but the preview stays
            // active.
            if (ToolRuntime.TextInputBlocked)
            {
                return;
            }

            float scroll = ToolInput.MouseScrollY;
            // The 0.01 threshold ignores tiny scroll noise, and only Left Alt turns the wheel into
            // a count change.
            if (Mathf.Abs(scroll) > 0.01f && ToolInput.WasModifierHeld(KeyCode.LeftAlt))
            {
                int direction = scroll > 0f ? 1 : -1;
                // At 200 scrolling up gives 201, clamped back to 200. That equals the current
                // value, so nothing is written and no message appears, but the description is
                // still refreshed.
                int next = Mathf.Clamp(
                    CyriVex.Config.PluginConfig.ScatterObjectsPerClick.Value + (direction * ObjectsPerWheelNotch),
                    1, 200);
                if (next != CyriVex.Config.PluginConfig.ScatterObjectsPerClick.Value)
                {
                    CyriVex.Config.PluginConfig.ScatterObjectsPerClick.Value = next;
                    NotifyCenter($"Scatter amount: {next} per click.");
                }
                RefreshCountDescription();
                // Returning here means a sample key press in the same frame as an Alt+wheel step
                // is ignored.
                return;
            }
            // Also picks up count changes made outside this class, such as edits to the config
            // value.
            if (!_countDescriptionInitialized || _countDescriptionValue != TotalObjects)
            {
                RefreshCountDescription();
            }

            if (!scatterKeyDown)
            {
                return;
            }

            // Holding the clear modifier turns the sample key into clear; a modifier of
            // KeyCode.None disables clearing by key.
            if (CyriVex.Config.PluginConfig.ScatterClearModifier.Value != KeyCode.None &&
                ToolInput.WasModifierHeld(CyriVex.Config.PluginConfig.ScatterClearModifier.Value))
            {
                Samples.Clear();
                // The preview is handed the emptied list, as everywhere else Samples shrinks.
                ScatterPreview.PruneTo(Samples);
                NotifyCenter("Scatter sample list cleared.");
                return;
            }

            // Fails when there is no camera, when the nearest non-player collider has no ZNetView,
            // or when the networked prefab name cannot be resolved.
            if (!TryGetAimedPrefab(player, out string prefab, out Vector3 scale))
            {
                Notify("Aim at a networked prop and press " + SampleLabel + " to sample it.");
                return;
            }
            // Pressing on a prop that is already sampled removes it from the palette.
            ToggleSample(prefab, scale);
        }

        /// <summary>
        /// Writes the count into the active tool piece's description and asks the HUD to redraw it.
        /// For example, "Scatter props" becomes "Scatter props\nAmount per click: 20", and at 21
        /// the old suffix is cut at the marker before ": 21" is appended.
        /// </summary>
        private static void RefreshCountDescription()
        {
            if (!CyriVex.Integration.InfinityHammerBridge.
                    TryGetActiveToolSelectionPiece("Scatter Props", out Piece piece) ||
                !piece)
            {
                // With no piece found the cache is cleared, so Tick retries on every frame until a
                // piece appears.
                _countDescriptionPiece = null;
                _countDescriptionValue = -1;
                _countDescriptionInitialized = false;
                return;
            }
            // Skips the work when this piece already shows the current count.
            if (piece == _countDescriptionPiece && _countDescriptionValue == TotalObjects)
            {
                return;
            }

            // A null description is treated as empty, giving just the marker and the count.
            string baseDescription = piece.m_description ?? string.Empty;
            int markerIndex = baseDescription.IndexOf(CountDescriptionMarker, StringComparison.Ordinal);
            if (markerIndex >= 0)
            {
                baseDescription = baseDescription.Substring(0, markerIndex);
            }
            piece.m_description = baseDescription + CountDescriptionMarker + TotalObjects;
            // Cache is updated before the reflective call, so a failed redraw does not cause a
            // retry on every frame.
            _countDescriptionPiece = piece;
            _countDescriptionValue = TotalObjects;
            _countDescriptionInitialized = true;
            try
            {
                // Looks up an instance Hud method of any visibility that takes a Piece. If it is
                // missing or there is no Hud, the description still changes, just without an
                // immediate redraw; any exception is only logged verbosely.
                System.Reflection.MethodInfo setupPieceInfo = typeof(Hud).GetMethod(
                    "SetupPieceInfo",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
                    null,
                    new[] { typeof(Piece) },
                    null);
                if (Hud.instance && setupPieceInfo != null)
                {
                    setupPieceInfo.Invoke(Hud.instance, new object[] { piece });
                }
            }
            catch (Exception ex)
            {
                LogVerbose("Could not refresh Scatter Props count in the IH tool panel: " + ex.Message);
            }
        }

        /// <summary>
        /// True only for the local player in build mode, with no text input, the sample key bound
        /// to Mouse2, the middle button held and Scatter Props selected. Because it checks "held"
        /// rather than "down", it covers every frame of the press.
        /// </summary>
        internal static bool ShouldSuppressMiddleClick(Player player)
        {
            return player == Player.m_localPlayer &&
                ToolRuntime.InBuildMode &&
                !ToolRuntime.TextInputBlocked &&
                CyriVex.Config.PluginConfig.ScatterSampleKey.Value == KeyCode.Mouse2 &&
                ToolInput.WasMouseButtonHeld(2) &&
                ToolRuntime.TryGetSelectedToolName(out string selectedTool) &&
                string.Equals(selectedTool, "Scatter Props", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks whether the hovered piece owns the first collider along the ray, after skipping
        /// null colliders and the player's own hierarchy. Returns false when nothing qualifies.
        /// </summary>
        private static bool HoverIsUnderAim(Piece hovered, Player player, Ray ray)
        {
            int count = Physics.RaycastNonAlloc(
                ray,
                HitBuffer,
                MaxSampleRayDistance,
                -5,
                QueryTriggerInteraction.Ignore);
            // Only the first count entries are sorted and read, so stale hits left in the buffer
            // by earlier casts are ignored.
            Array.Sort(HitBuffer, 0, count, RaycastHitDistanceComparer.Instance);

            for (int i = 0; i < count; i++)
            {
                Collider collider = HitBuffer[i].collider;
                if (!collider || collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }

                // The first non-player collider decides whether the hovered piece is under aim.
                return collider.transform.IsChildOf(hovered.transform);
            }

            return false;
        }

        /// <summary>
        /// Tries two paths. The hover path succeeds only for a piece outside the player's hierarchy
        /// that is first under the camera ray and has a ZNetView (its own or a parent's) with a
        /// resolvable prefab. The ray path walks sorted hits and stops at the first non-player
        /// collider.
        /// </summary>
        private static bool TryGetAimedPrefab(Player player, out string prefab, out Vector3 scale)
        {
            // Resets the outputs so every failure path returns null and unit scale.
            prefab = null;
            scale = Vector3.one;

            // Prefer Player.GetHoveringPiece when it points at a network-backed non-player object.
            Piece hovered = player.GetHoveringPiece();
            bool verboseSample = CyriVex.Config.PluginConfig.IsVerboseLogging();
            if (verboseSample)
            {
                CyriVexPlugin.ModLogger?.LogInfo($"[Scatter] Sample hover target: {(hovered ? GetHierarchyPath(hovered.transform) : "<none>")}.");
            }
            if (hovered &&
                !IsOwnedByLocalPlayer(hovered.gameObject, player))
            {
                GameCamera preferredCamera = GameCamera.instance;
                if (preferredCamera)
                {
                    Ray preferredRay = new Ray(preferredCamera.transform.position, preferredCamera.transform.forward);
                    if (HoverIsUnderAim(hovered, player, preferredRay))
                    {
                        ZNetView view = hovered.GetComponent<ZNetView>();
                        if (!view)
                        {
                            // The ZNetView may sit on a parent of the hovered piece.
                            view = hovered.GetComponentInParent<ZNetView>();
                        }
                        if (view && !IsOwnedByLocalPlayer(view.gameObject, player))
                        {
                            prefab = ResolvePrefabId(view);
                            if (!string.IsNullOrWhiteSpace(prefab))
                            {
                                // Scale here comes from the hovered piece's transform, while the
                                // ray path below uses the ZNetView's transform; the two differ
                                // when the piece is a child.
                                scale = hovered.transform.lossyScale;
                                LogVerbose($"[Scatter] Sample target from Player.GetHoveringPiece(): '{hovered.name}' resolved to prefab '{prefab}' at scale {FormatScale(scale)}.");
                                return true;
                            }
                        }
                    }
                }
            }

            // Reached whenever any check on the hover path fails; this path also needs a camera.
            GameCamera camera = GameCamera.instance;
            if (!camera)
            {
                return false;
            }

            Ray ray = new Ray(camera.transform.position, camera.transform.forward);
            int hitMask = -5;
            int count = Physics.RaycastNonAlloc(ray, HitBuffer, MaxSampleRayDistance, hitMask, QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were dropped, so capacity doubles and the cast repeats
            // until fewer hits than capacity come back. For example, 64 hits grow the buffer to
            // 128, and 70 hits then end the loop.
            while (count == HitBuffer.Length)
            {
                HitBuffer = new RaycastHit[HitBuffer.Length * 2];
                count = Physics.RaycastNonAlloc(ray, HitBuffer, MaxSampleRayDistance, hitMask, QueryTriggerInteraction.Ignore);
            }
            // Nearest-first order lets the loop below treat the first qualifying collider as the
            // aimed one.
            Array.Sort(HitBuffer, 0, count, RaycastHitDistanceComparer.Instance);
            if (verboseSample)
            {
                CyriVexPlugin.ModLogger?.LogInfo(
                    $"[Scatter] Sample ray origin={FormatVector(ray.origin)} direction={FormatVector(ray.direction)} " +
                    $"mask={hitMask} hitCount={count}.");
                for (int hitIndex = 0; hitIndex < count; hitIndex++)
                {
                    RaycastHit hit = HitBuffer[hitIndex];
                    if (!hit.collider)
                    {
                        continue;
                    }
                    ZNetView hitView = hit.collider.GetComponentInParent<ZNetView>();
                    CyriVexPlugin.ModLogger?.LogInfo(
                        $"[Scatter] RayHit[{hitIndex}] distance={hit.distance.ToString("F2", CultureInfo.InvariantCulture)} " +
                        $"point={FormatVector(hit.point)} layer='{LayerMask.LayerToName(hit.collider.gameObject.layer)}' " +
                        $"collider='{GetHierarchyPath(hit.collider.transform)}' " +
                        $"prefab='{Utils.GetPrefabName(hit.collider.gameObject)}' " +
                        $"znetview='{(hitView ? GetHierarchyPath(hitView.transform) : "<none>")}'.");
                }
            }
            // Null colliders and anything inside the player's hierarchy are skipped. The first
            // other collider decides the result: success if it is networked with a resolvable
            // prefab, failure otherwise.
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = HitBuffer[i];
                Collider collider = hit.collider;
                if (!collider)
                {
                    continue;
                }

                if (IsOwnedByLocalPlayer(collider.gameObject, player))
                {
                    continue;
                }

                ZNetView view = collider.GetComponentInParent<ZNetView>();
                if (!view)
                {
                    // The ray hit a nearer collider without a ZNetView, so farther networked props behind it
                    // must not become the sampled target.
                    LogVerbose($"[Scatter] Sample ray stopped at nearest non-player collider '{collider.name}' ({Utils.GetPrefabName(collider.gameObject)}) without a ZNetView; farther objects were not considered.");
                    return false;
                }
                // A networked root inside the player's hierarchy is passed over, and the walk
                // continues to farther hits.
                if (IsOwnedByLocalPlayer(view.gameObject, player))
                {
                    continue;
                }

                prefab = ResolvePrefabId(view);
                if (string.IsNullOrWhiteSpace(prefab))
                {
                    // Skipping further through the stack could sample something hidden behind the aimed prop.
                    LogVerbose($"[Scatter] Sample ray stopped at nearest networked collider '{collider.name}' because its prefab could not be resolved; farther objects were not considered.");
                    return false;
                }
                // Scale is read from the ZNetView's transform, not the collider's.
                scale = view.transform.lossyScale;
                LogVerbose($"[Scatter] Sample target '{collider.name}' resolved to prefab '{prefab}' at scale {FormatScale(scale)}.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Joins names from root to leaf with '/', so "Beam" under "Hut" gives "Hut/Beam"; a null
        /// transform gives an empty string.
        /// </summary>
        private static string GetHierarchyPath(Transform transform)
        {
            string path = string.Empty;
            while (transform)
            {
                path = string.IsNullOrEmpty(path) ? transform.name : transform.name + "/" + path;
                transform = transform.parent;
            }
            return path;
        }

        /// <summary>
        /// True when the target or any ancestor is the player's transform or carries a Player or
        /// Character component equal to the player. Returns false when either argument is missing.
        /// </summary>
        private static bool IsOwnedByLocalPlayer(GameObject target, Player player)
        {
            if (!target || !player)
            {
                return false;
            }
            for (Transform current = target.transform; current; current = current.parent)
            {
                if (current == player.transform ||
                    current.GetComponent<Player>() == player ||
                    current.GetComponent<Character>() == player)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the ZNetScene prefab registered for the ZDO's prefab hash. It falls back to the
        /// object's own prefab name when the ZDO or scene is absent, the lookup finds nothing, or
        /// the lookup throws. Callers treat a blank result as failure.
        /// </summary>
        private static string ResolvePrefabId(ZNetView view)
        {
            // Ask the replicated ZDO's prefab first, then fall back to the object's name.
            try
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null && ZNetScene.instance)
                {
                    GameObject sceneObject = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    if (sceneObject)
                    {
                        return Utils.GetPrefabName(sceneObject);
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose($"[Scatter] ZDO prefab lookup fell back to object name: {ex.Message}");
            }

            return Utils.GetPrefabName(view.gameObject);
        }

        /// <summary>
        /// args[0] is the command name, and args[1] is lower-cased before matching. Supported forms
        /// are: sample &lt;prefab&gt;, clear, place &lt;x,z&gt; [radius=r], and weight
        /// [&lt;prefab&gt; &lt;weight&gt;]; with no action the help line is shown.
        /// </summary>
        private static void HandleCommand(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                Notify(args,
                    "Scatter Props: click to scatter (" + TotalObjects + " props); " +
                    "Alt+wheel changes amount; radius wheel follows Infinity Hammer's bind; " +
                    SampleLabel + " samples; " +
                    CyriVex.Config.PluginConfig.FormatKeyLabel(CyriVex.Config.PluginConfig.ScatterClearModifier.Value) +
                    "+" + SampleLabel + " clears.");
                return;
            }
            string action = args[1].ToLowerInvariant();
            if (action == "sample")
            {
                Sample(args);
                return;
            }
            if (action == "clear")
            {
                Samples.Clear();
                ScatterPreview.PruneTo(Samples);
                Notify(args, "Scatter samples cleared.");
                return;
            }
            if (action == "place")
            {
                Place(args);
                return;
            }
            if (action == "weight")
            {
                SetWeight(args);
                return;
            }
            Notify(args, "Scatter Props: unknown action '" + args[1] + "'.");
        }

        /// <summary>
        /// Toggles a prefab by name with unit scale and does not check that the prefab exists; the
        /// palette limit still applies through ToggleSample.
        /// </summary>
        private static void Sample(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3 || string.IsNullOrWhiteSpace(args[2]))
            {
                Notify(args, "Aim at a prop to sample it.");
                return;
            }
            ToggleSample(args[2], Vector3.one);
        }

        /// <summary>
        /// With fewer than four arguments it lists every weight. Otherwise, "weight Rock 2.5"
        /// replaces the entry matching Rock (any case), keeping its prefab and scale and setting
        /// weight 2.5. Accepted weights run from 0 to 100 inclusive.
        /// </summary>
        private static void SetWeight(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 4)
            {
                if (Samples.Count == 0)
                {
                    Notify(args, "Scatter Props has no samples. Sample props first, then: " +
                        CommandName + " weight <prefab> <weight>.");
                    return;
                }

                List<string> listing = new List<string>();
                foreach (ScatterSample sample in Samples)
                {
                    // "0.##" prints 1 as "1" and 0.333 as "0.33".
                    listing.Add(sample.Prefab + "=" + sample.Weight.ToString("0.##", CultureInfo.InvariantCulture));
                }
                Notify(args, "Scatter weights: " + string.Join(", ", listing) +
                    ". Set with: " + CommandName + " weight <prefab> <weight>.");
                return;
            }

            int sampleIndex = Samples.FindIndex(
                delegate (ScatterSample sample) { return string.Equals(sample.Prefab, args[2], StringComparison.OrdinalIgnoreCase); });
            if (sampleIndex < 0)
            {
                Notify(args, "'" + args[2] + "' is not in the Scatter Props samples.");
                return;
            }
            // TryCoordinate doubles as the float parser, so NaN, infinity and comma decimals are
            // rejected.
            if (!TryCoordinate(args[3], out float newWeight) || newWeight < 0f || newWeight > 100f)
            {
                Notify(args, "Weight must be a number from 0 to 100 (0 keeps the sample but never picks it).");
                return;
            }

            ScatterSample current = Samples[sampleIndex];
            // The element is replaced with a new ScatterSample that keeps the prefab and scale,
            // rather than being edited in place.
            Samples[sampleIndex] = new ScatterSample(current.Prefab, current.Scale, newWeight);
            Notify(args, "Scatter weight for " + current.Prefab + " set to " +
                newWeight.ToString("0.##", CultureInfo.InvariantCulture) + ".");
            LogVerbose("[Scatter] Weight " + current.Prefab + "=" + newWeight.ToString("0.##", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Counts plan entries per palette index, ignoring indexes out of range. The result looks
        /// like "Rock=12(w1),Bush=8(w0.5)".
        /// </summary>
        private static string DescribeMix(IReadOnlyList<PlannedScatterObject> plan, IReadOnlyList<ScatterSample> palette)
        {
            int[] counts = new int[palette.Count];
            for (int i = 0; i < plan.Count; i++)
            {
                if (plan[i].SampleIndex >= 0 && plan[i].SampleIndex < counts.Length)
                {
                    counts[plan[i].SampleIndex]++;
                }
            }
            List<string> parts = new List<string>();
            for (int i = 0; i < palette.Count; i++)
            {
                parts.Add(palette[i].Prefab + "=" + counts[i] + "(w" + palette[i].Weight.ToString("0.##", CultureInfo.InvariantCulture) + ")");
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// Smallest horizontal distance over all pairs, ignoring height, found by a pairwise loop.
        /// A plan with fewer than two entries returns 0.
        /// </summary>
        private static float MinimumGap(IReadOnlyList<PlannedScatterObject> plan)
        {
            float best = float.MaxValue;
            for (int i = 0; i < plan.Count; i++)
            {
                for (int j = i + 1; j < plan.Count; j++)
                {
                    float dx = plan[i].Position.x - plan[j].Position.x;
                    float dz = plan[i].Position.z - plan[j].Position.z;
                    best = Mathf.Min(best, Mathf.Sqrt((dx * dx) + (dz * dz)));
                }
            }
            return best == float.MaxValue ? 0f : best;
        }

        /// <summary>
        /// Removes a case-insensitive name match if one exists; otherwise it adds the prefab with
        /// weight 1 unless the palette is full. Lowering the limit below the current count trims
        /// nothing, but it blocks additions until enough samples are removed.
        /// </summary>
        private static void ToggleSample(string prefab, Vector3 scale)
        {
            int existing = Samples.FindIndex(
                delegate (ScatterSample sample) { return string.Equals(sample.Prefab, prefab, StringComparison.OrdinalIgnoreCase); });
            if (existing >= 0)
            {
                Samples.RemoveAt(existing);
                ScatterPreview.PruneTo(Samples);
                LogVerbose("[Scatter] Removed sample '" + prefab + "'; palette now has " + Samples.Count + " sample(s).");
                NotifyCenter("Removed " + prefab + " (" + Samples.Count + "/" + MaximumSamples + ")");
                return;
            }

            if (Samples.Count >= MaximumSamples)
            {
                CyriVexPlugin.ModLogger?.LogWarning(
                    "[Scatter] Could not add sample '" + prefab + "'; palette is at its " + MaximumSamples + " type limit.");
                NotifyCenter("Scatter Props holds up to " + MaximumSamples + " prop types. Press " +
                    SampleLabel + " on a sampled prop to remove it.");
                return;
            }

            Samples.Add(new ScatterSample(prefab, scale, 1f));
            LogVerbose("[Scatter] Added sample '" + prefab + "' at scale " + FormatScale(scale) +
                "; palette now has " + Samples.Count + " sample(s).");
            NotifyCenter("Sampled " + prefab + " (" + Samples.Count + "/" + MaximumSamples + ")");
        }

        /// <summary>
        /// args[2] holds "x,z", for example "12.5,-4", and the radius comes from later arguments.
        /// With an empty palette, the aimed prop becomes a one-entry palette for this click only
        /// and is not added to Samples.
        /// </summary>
        private static void Place(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                Notify(args, "Scatter Props needs a target position.");
                return;
            }
            string[] pieces = args[2].Split(',');
            // Exactly two parts are required, so "1,2,3" is rejected.
            if (pieces.Length != 2 ||
                !TryCoordinate(pieces[0], out float x) ||
                !TryCoordinate(pieces[1], out float z))
            {
                Notify(args, "Scatter Props received an invalid target position.");
                return;
            }
            float radius = ReadRadius(args);
            Player player = Player.m_localPlayer;
            IReadOnlyList<ScatterSample> palette = Samples;
            if (Samples.Count == 0)
            {
                // The player is checked first because TryGetAimedPrefab calls methods on it.
                if (!player || !TryGetAimedPrefab(player, out string prefab, out Vector3 scale))
                {
                    Notify(args, "Sample props with " + SampleLabel + ", or aim at a prop before clicking to scatter it.");
                    return;
                }
                palette = new[] { new ScatterSample(prefab, scale, 1f) };
            }

            // The plan comes from ScatterPreview, the same class that draws the preview, using the
            // current per-click count.
            IReadOnlyList<PlannedScatterObject> plan =
                ScatterPreview.GetPlan(player, x, z, radius, palette, TotalObjects);
            int spawned = SpawnPlan(plan, palette, out bool undoable);
            if (CyriVex.Config.PluginConfig.IsVerboseLogging())
            {
                LogVerbose("[Scatter] Spawned " + spawned + "/" + plan.Count +
                    " (requested " + TotalObjects + ") at " +
                    x.ToString("0.##", CultureInfo.InvariantCulture) + "," + z.ToString("0.##", CultureInfo.InvariantCulture) +
                    " radius=" + radius.ToString("0.##", CultureInfo.InvariantCulture) +
                    " undo=" + undoable + " mix=" + DescribeMix(plan, palette) +
                    " minGap=" + MinimumGap(plan).ToString("0.##", CultureInfo.InvariantCulture) + "m.");
            }

            // Called only after this click's plan has been spawned and logged.
            ScatterPreview.Reroll();

            // Written straight to the console, without the top-left HUD message that Notify also
            // shows.
            args.Context.AddString(
                "Scattered " + spawned + " prop(s)" +
                (undoable ? "; one undo reverts this click." : "; World Edit Commands undo is unavailable."));
        }

        /// <summary>
        /// Returns how many instances were created. Entries with an out-of-range sample index or a
        /// prefab unknown to ZNetScene are skipped, and per-object exceptions are logged and
        /// skipped. With no scene or an empty plan it returns 0 without calling the undo bridge,
        /// though undoable still reports availability.
        /// </summary>
        private static int SpawnPlan(
            IReadOnlyList<PlannedScatterObject> plan,
            IReadOnlyList<ScatterSample> palette,
            out bool undoable)
        {
            undoable = CyriVex.Integration.WorldEditUndoBridge.IsAvailable;
            if (!ZNetScene.instance || plan.Count == 0)
            {
                return 0;
            }

            int spawned = 0;
            // The undo action opens before the loop and closes in the finally block, so every
            // object from this click lands in one undo step even if something throws.
            if (undoable)
            {
                CyriVex.Integration.WorldEditUndoBridge.BeginAction();
            }
            try
            {
                for (int i = 0; i < plan.Count; i++)
                {
                    PlannedScatterObject item = plan[i];
                    if (item.SampleIndex < 0 || item.SampleIndex >= palette.Count)
                    {
                        continue;
                    }

                    ScatterSample sample = palette[item.SampleIndex];
                    GameObject prefab = ZNetScene.instance.GetPrefab(sample.Prefab);
                    if (!prefab)
                    {
                        continue;
                    }

                    try
                    {
                        GameObject instance = Object.Instantiate(prefab, item.Position, item.Rotation);
                        ZNetView instanceView = instance.GetComponent<ZNetView>();
                        ZDO zdo = instanceView ? instanceView.GetZDO() : null;
                        // Sample scale is applied only when the prefab's ZNetView syncs initial
                        // scale. For example, sample scale (1,1,1) with factor 1.2 gives
                        // (1.2,1.2,1.2), written to both the transform and the ZDO.
                        if (instanceView && instanceView.m_syncInitialScale)
                        {
                            Vector3 scale = sample.Scale * item.ScaleFactor;
                            instance.transform.localScale = scale;
                            zdo?.Set(ZDOVars.s_scaleHash, scale);
                        }
                        // Only a non-server instance reports the new ZDO through ClientChanged.
                        if (zdo != null && ZNet.instance && !ZNet.instance.IsServer())
                        {
                            ZDOMan.instance.ClientChanged(zdo.m_uid);
                        }
                        spawned++;
                    }
                    catch (Exception ex)
                    {
                        CyriVexPlugin.ModLogger?.LogWarning("[Scatter] Could not spawn '" + sample.Prefab + "': " + ex.Message);
                    }
                }
            }
            finally
            {
                if (undoable)
                {
                    CyriVex.Integration.WorldEditUndoBridge.EndAction();
                }
            }
            return spawned;
        }

        /// <summary>
        /// Uses the same scaling rule as SpawnPlan: sample scale times factor when the prefab syncs
        /// initial scale, the prefab's own localScale otherwise. With no scene or an unknown prefab
        /// it falls back to the scaled sample.
        /// </summary>
        internal static Vector3 GetAppliedScale(ScatterSample sample, float scaleFactor)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(sample.Prefab) : null;
            if (!prefab)
            {
                return sample.Scale * scaleFactor;
            }

            ZNetView view = prefab.GetComponent<ZNetView>();
            if (!view || !view.m_syncInitialScale)
            {
                return prefab.transform.localScale;
            }

            return sample.Scale * scaleFactor;
        }

        /// <summary>
        /// Logs only when verbose logging is enabled.
        /// </summary>
        private static void LogVerbose(string message)
        {
            if (CyriVex.Config.PluginConfig.IsVerboseLogging())
            {
                CyriVexPlugin.ModLogger?.LogInfo(message);
            }
        }

        /// <summary>
        /// Prints full precision with invariant culture, such as "1,1.5,1", unlike FormatVector's
        /// two decimals in parentheses.
        /// </summary>
        private static string FormatScale(Vector3 scale)
        {
            return scale.x.ToString(CultureInfo.InvariantCulture) + "," +
                   scale.y.ToString(CultureInfo.InvariantCulture) + "," +
                   scale.z.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to at most two decimals, for example "(1.23,4,-0.5)".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "({0:0.##},{1:0.##},{2:0.##})",
                value.x,
                value.y,
                value.z);
        }

        /// <summary>
        /// Scans the arguments after the position. The first "radius=" token holding a positive
        /// finite number wins, so "radius=0" is skipped; the default is 3.
        /// </summary>
        private static float ReadRadius(Terminal.ConsoleEventArgs args)
        {
            for (int i = 3; i < args.Length; i++)
            {
                if (args[i].StartsWith("radius=", StringComparison.OrdinalIgnoreCase) &&
                    TryCoordinate(args[i].Substring("radius=".Length), out float radius) &&
                    radius > 0f)
                {
                    return radius;
                }
            }
            return DefaultRadius;
        }

        /// <summary>
        /// Parses with invariant culture and rejects NaN and infinity, so only finite dot-decimal
        /// numbers pass.
        /// </summary>
        private static bool TryCoordinate(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) &&
                !float.IsNaN(result) && !float.IsInfinity(result);
        }

        /// <summary>
        /// Sends the message to the console and also to the top-left HUD.
        /// </summary>
        private static void Notify(Terminal.ConsoleEventArgs args, string message)
        {
            args.Context.AddString(message);
            Notify(message);
        }

        /// <summary>
        /// Does nothing when there is no local player; NotifyCenter below behaves the same way.
        /// </summary>
        private static void Notify(string message)
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
            }
        }

        private static void NotifyCenter(string message)
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }

        /// <summary>
        /// Sorts hits by ascending distance and is used with Array.Sort over the filled part of the
        /// buffer.
        /// </summary>
        private sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
        {
            internal static readonly RaycastHitDistanceComparer Instance = new RaycastHitDistanceComparer();

            public int Compare(RaycastHit left, RaycastHit right)
            {
                return left.distance.CompareTo(right.distance);
            }
        }
    }
}
