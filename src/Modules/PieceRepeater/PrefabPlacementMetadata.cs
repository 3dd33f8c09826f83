/*
 * Maintains a per-prefab YAML catalog of repeat-placement profiles and turns it, together with
 * measured mesh and snap-point bounds, into a ResolvedPrefabPlacement for a build piece. Load
 * installs the embedded default catalog if none exists, folds in the legacy file, parses it and
 * starts a file watcher whose debounced events call Reload. Reload swaps in a fresh dictionary and
 * bumps a revision counter that readers can poll. Once the scene and local player exist,
 * EnsureCatalog or the console command scans every reachable piece table, generates profiles for
 * pieces the file lacks and merges them in without overwriting existing keys. Resolve reads a
 * snapshot of the entries and layers in-memory preview offsets on top, and SaveEditableOffsets
 * writes tuned offsets back into the prefab's section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    internal static class PrefabPlacementMetadata
    {
        /// <summary>
        /// Set by Load; every log call uses the null-conditional operator, so methods called before
        /// Load run without logging.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Watches the config directory; disposed and nulled by Shutdown, which StartWatcher calls
        /// before creating a new one.
        /// </summary>
        private static FileSystemWatcher _watcher;
        /// <summary>
        /// One-shot debounce timer created by the first change event and rescheduled by later ones;
        /// it is created, rescheduled and disposed only while ReloadTimerLock is held.
        /// </summary>
        private static System.Threading.Timer _reloadTimer;
        /// <summary>
        /// Assigned only in Load; every catalog path is built from it, so Load must run before any
        /// catalog read or write.
        /// </summary>
        private static string _configDirectory;
        /// <summary>
        /// Becomes true after the first refresh that finds at least one build piece, after which
        /// EnsureCatalog returns at once.
        /// </summary>
        private static bool _catalogInitialized;
        /// <summary>
        /// Incremented after each successful Reload, including one run from the timer thread; read
        /// through CatalogRevision so callers can detect that the entries changed.
        /// </summary>
        private static int _catalogRevision;
        private static bool _refreshCommandRegistered;
        /// <summary>
        /// Earliest Time.unscaledTime at which EnsureCatalog may try again; pushed 5 s ahead after
        /// an empty scan and 10 s after an exception.
        /// </summary>
        private static float _nextCatalogAttempt;
        /// <summary>
        /// Floor for every resolved spacing and the threshold below which a measured size counts as
        /// absent; also the edge length of the fallback bounds cube.
        /// </summary>
        private const float MinimumSpacing = 0.1f;
        private const string CatalogName = "VanillaPieces.yml";
        private const string LegacyCatalogName = "PieceProfiles.yml";
        private const string EmbeddedCatalogName = "CyriVex.PrefabPlacement.VanillaPieces.yml";
        /// <summary>
        /// Replaced as a whole by Reload through Interlocked.Exchange rather than edited in place,
        /// so a reader that took a snapshot keeps a complete dictionary. Prefab ids compare
        /// case-insensitively.
        /// </summary>
        private static Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object ReloadTimerLock = new object();
        /// <summary>
        /// Keyed by GetInstanceID of the measured prefab; cleared at the start of RefreshCatalog
        /// and in Shutdown.
        /// </summary>
        private static readonly Dictionary<int, Bounds> RendererBoundsCache = new Dictionary<int, Bounds>();
        private static readonly object PreviewOffsetsLock = new object();
        /// <summary>
        /// Unsaved offsets per prefab id, set by the editor path and consulted by Resolve ahead of
        /// catalog values until cleared; guarded by PreviewOffsetsLock.
        /// </summary>
        private static readonly Dictionary<string, EditableOffsetOverride> PreviewOffsets = new Dictionary<string, EditableOffsetOverride>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Meant to be polled. It returns immediately once initialized, while the retry delay has
        /// not elapsed, or while ZNetScene or the local player is missing, since the piece tables
        /// are reached through ObjectDB and the player. Example: an empty scan at unscaled time 100
        /// blocks further attempts until 105.
        /// </summary>
        internal static void EnsureCatalog()
        {
            if (_catalogInitialized || Time.unscaledTime < _nextCatalogAttempt ||
                !ZNetScene.instance || !Player.m_localPlayer)
            {
                return;
            }

            try
            {
                int candidateCount = RefreshCatalog();
                if (candidateCount > 0)
                {
                    _catalogInitialized = true;
                }
                else
                {
                    _nextCatalogAttempt = Time.unscaledTime + 5f;
                }
            }
            catch (Exception exception)
            {
                // An exception backs off longer than an empty scan, and the flag stays false so
                // the next attempt after the delay scans again.
                _nextCatalogAttempt = Time.unscaledTime + 10f;
                _log?.LogWarning("[Line Tool] Catalog generation failed: " + exception);
            }
        }

        /// <summary>
        /// Guarded by a flag so repeated calls construct the console command only once; the flag is
        /// set after construction, so a throwing constructor leaves it false for a later retry.
        /// </summary>
        internal static void RegisterRefreshCommand()
        {
            if (_refreshCommandRegistered)
            {
                return;
            }

            new Terminal.ConsoleCommand(
                "sonic_piece_catalog_refresh",
                "Append newly loaded build pieces to VanillaPieces.yml.",
                args =>
                {
                    try
                    {
                        int candidateCount = RefreshCatalog();
                        // The reported number is the scanned candidate count that RefreshCatalog
                        // returns; the count of appended profiles only appears in the log line.
                        args.Context.AddString("Line Tool catalog: scanned " + candidateCount + " build pieces; see the log for appended profile count.");
                    }
                    catch (Exception exception)
                    {
                        args.Context.AddString("Line Tool catalog refresh failed: " + exception.Message);
                    }
                });
            _refreshCommandRegistered = true;
        }

        /// <summary>
        /// VolatileRead makes an increment done by a Reload on the timer thread visible to the
        /// reading thread without a lock.
        /// </summary>
        internal static int CatalogRevision => Thread.VolatileRead(ref _catalogRevision);

        /// <summary>
        /// Parses the current catalog, gathers build-table candidates and generates a profile for
        /// each piece that has no section, no parseable ProfileType, or is an EdgeChain lacking
        /// JoinStart or JoinEnd. Generated text goes through MergeYamlSections, which only adds
        /// keys a section lacks, so values already in the file win. Returns the number of
        /// candidates, not the number added, and 0 when ZNetScene is missing or no candidates
        /// exist, which EnsureCatalog treats as a reason to retry.
        /// </summary>
        private static int RefreshCatalog()
        {
            if (!ZNetScene.instance)
            {
                return 0;
            }

            // Cleared so the scan measures prefabs afresh instead of reusing bounds cached
            // earlier.
            RendererBoundsCache.Clear();
            string path = Path.Combine(_configDirectory, CatalogName);
            Dictionary<string, Entry> existing = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            string existingText = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            if (!string.IsNullOrEmpty(existingText))
            {
                // Parsed into a local dictionary, not Entries; it only decides which pieces need a
                // generated profile.
                Parse(File.ReadAllLines(path), existing);
            }

            SortedDictionary<string, GameObject> candidates = GetBuildTableCandidates();
            if (candidates.Count == 0)
            {
                return 0;
            }

            StringBuilder additions = new StringBuilder();
            int added = 0;
            foreach (KeyValuePair<string, GameObject> candidate in candidates)
            {
                // Example: an existing section with ProfileType: EdgeChain and JoinStart but no
                // JoinEnd is regenerated; the merge then adds JoinEnd and any other absent keys
                // but keeps its JoinStart as written.
                if (!existing.TryGetValue(candidate.Key, out Entry entry) ||
                    (!entry.HasProfileType || (entry.ProfileType == RepeatProfileType.EdgeChain && (!entry.HasJoinStart || !entry.HasJoinEnd))))
                {
                    AppendGeneratedProfile(additions, candidate.Key, candidate.Value);
                    added++;
                }
            }

            // The file is written, and below reloaded, only when something was added, so an
            // unchanged catalog keeps the current entries and revision.
            if (added > 0)
            {
                Directory.CreateDirectory(_configDirectory);
                existingText = MergeYamlSections(existingText, additions.ToString());
                // UTF-8 without a byte order mark. The write also raises the watcher, which
                // schedules a second Reload about 350 ms later.
                File.WriteAllText(path, existingText, new UTF8Encoding(false));
            }

            if (added > 0)
            {
                // Immediate reload so the new profiles are usable before the debounced watcher
                // reload fires.
                Reload(_log);
            }

            _log?.LogInfo($"[Line Tool] Catalog scanned {candidates.Count} build pieces; added {added} profiles to {path}");
            return candidates.Count;
        }

        /// <summary>
        /// Merges additions into primary at the level of top-level sections and their two-space
        /// keys. A section whose id is absent from primary is appended after trailing blank lines
        /// are trimmed and one blank separator is added; for an existing id, only keys not already
        /// in that section are inserted at its end. Example: primary has Enabled: false in a
        /// section and the addition has Enabled: true plus JoinEnd: 1,0,0, so only the JoinEnd line
        /// is inserted and Enabled stays false. Output uses \n endings and ends with exactly one
        /// newline.
        /// </summary>
        private static string MergeYamlSections(string primary, string additions)
        {
            List<string> result = new List<string>((primary ?? string.Empty).Replace("\r", string.Empty).Split('\n'));
            // Splitting an empty string yields one empty element; clearing it avoids a leading
            // blank line before the first appended section.
            if (result.Count == 1 && result[0].Length == 0)
            {
                result.Clear();
            }

            foreach (YamlSection addition in GetYamlSections(additions))
            {
                // Sections are re-read from the current result for every addition so the lookup
                // sees sections appended or extended by earlier iterations, including a duplicate
                // id within additions.
                List<YamlSection> current = GetYamlSections(string.Join("\n", result));
                YamlSection target = current.FirstOrDefault(section =>
                    string.Equals(section.Id, addition.Id, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    while (result.Count > 0 && string.IsNullOrWhiteSpace(result[result.Count - 1]))
                    {
                        result.RemoveAt(result.Count - 1);
                    }

                    if (result.Count > 0)
                    {
                        result.Add(string.Empty);
                    }

                    result.AddRange(addition.Lines);
                    continue;
                }

                int start = result.FindIndex(line =>
                {
                    string candidateId = GetYamlHeaderId(line);
                    return candidateId != null && string.Equals(candidateId, target.Id, StringComparison.OrdinalIgnoreCase);
                });
                // When no header line matches, the addition is skipped and result is left
                // unchanged.
                if (start < 0)
                {
                    continue;
                }

                int end = start + 1;
                // The section runs until the next top-level header or the end of the list; blank
                // and comment lines inside it travel with it.
                while (end < result.Count && GetYamlHeaderId(result[end]) == null)
                {
                    end++;
                }

                HashSet<string> existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int index = start + 1; index < end; index++)
                {
                    // Only indent-2 pairs count as keys; indent-4 lines such as those under
                    // Dimensions: are not compared, and a commented line containing a colon is
                    // keyed by its text before the colon, such as "# DefaultSpacing".
                    if (GetIndent(result[index]) == 2 && TryReadPair(result[index].Trim(), out string key, out _))
                    {
                        existingKeys.Add(key);
                    }
                }

                List<string> toInsert = new List<string>();
                foreach (string line in addition.Lines.Skip(1))
                {
                    // existingKeys.Add returns false for a key already present, so a key is
                    // inserted at most once even if the addition repeats it; lines without a colon
                    // and lines not at indent 2 are dropped.
                    if (GetIndent(line) == 2 && TryReadPair(line.Trim(), out string key, out _) && existingKeys.Add(key))
                    {
                        toInsert.Add(line);
                    }
                }

                if (toInsert.Count > 0)
                {
                    result.InsertRange(end, toInsert);
                }
            }

            // TrimEnd removes trailing whitespace and blank lines before a single newline is
            // appended.
            return string.Join("\n", result).TrimEnd() + "\n";
        }

        /// <summary>
        /// Splits YAML into top-level sections, each starting at a header line recognised by
        /// GetYamlHeaderId and collecting every following raw line, blanks included, until the next
        /// header. Lines before the first header belong to no section and are dropped. Example:
        /// "a:\n  X: 1\n\nb:" gives section a with three lines and section b with one.
        /// </summary>
        private static List<YamlSection> GetYamlSections(string yaml)
        {
            List<YamlSection> sections = new List<YamlSection>();
            YamlSection current = null;
            foreach (string rawLine in (yaml ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                string id = GetYamlHeaderId(rawLine);
                if (id != null)
                {
                    current = new YamlSection { Id = id };
                    current.Lines.Add(rawLine);
                    sections.Add(current);
                }
                else if (current != null)
                {
                    current.Lines.Add(rawLine);
                }
            }

            return sections;
        }

        /// <summary>
        /// Returns the section id for a non-comment line with no leading spaces that ends in a
        /// colon, with surrounding quotes removed; otherwise null. Example: "\"wood_wall\":" gives
        /// wood_wall, "  Enabled: true" gives null because of its indent, and "# note:" gives null.
        /// A line such as "key: value" does not end in a colon and is not a header.
        /// </summary>
        private static string GetYamlHeaderId(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || GetIndent(line) != 0)
            {
                return null;
            }

            string trimmed = line.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal) || !trimmed.EndsWith(":", StringComparison.Ordinal))
            {
                return null;
            }

            return trimmed.Substring(0, trimmed.Length - 1).Trim().Trim('"', '\'');
        }

        /// <summary>
        /// Counts leading space characters only; a tab stops the count, so a tab-indented line
        /// reads as indent 0.
        /// </summary>
        private static int GetIndent(string line)
        {
            int index = 0;
            while (index < line.Length && line[index] == ' ')
            {
                index++;
            }

            return index;
        }

        /// <summary>
        /// Collects piece tables from each ObjectDB item whose shared item data has an
        /// m_buildPieces field, plus the local player's own m_buildPieces, reading both through
        /// reflection. Each table's m_pieces list is then enumerated, and every GameObject with a
        /// Piece component that IsExcludedPiece does not reject is kept under its prefab name.
        /// Names sort case-insensitively and the first prefab seen for a name wins. Returns an
        /// empty dictionary when neither ObjectDB nor the player yields a table.
        /// </summary>
        internal static SortedDictionary<string, GameObject> GetBuildTableCandidates()
        {
            SortedDictionary<string, GameObject> pieces = new SortedDictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            // A HashSet so a table reachable from several items is scanned once.
            HashSet<PieceTable> tables = new HashSet<PieceTable>();
            if (ObjectDB.instance && ObjectDB.instance.m_items != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                    object data = drop != null ? drop.m_itemData?.m_shared : null;
                    if (data == null)
                    {
                        continue;
                    }
                    PieceTable table = AccessTools.Field(data.GetType(), "m_buildPieces")?.GetValue(data) as PieceTable;
                    if (table)
                    {
                        tables.Add(table);
                    }
                }
            }
            if (Player.m_localPlayer)
            {
                PieceTable table = AccessTools.Field(typeof(Player), "m_buildPieces")?.GetValue(Player.m_localPlayer) as PieceTable;
                if (table)
                {
                    tables.Add(table);
                }
            }
            FieldInfo listField = AccessTools.Field(typeof(PieceTable), "m_pieces");
            foreach (PieceTable table in tables)
            {
                // Tables destroyed since collection, or whose m_pieces field is absent or not
                // enumerable, are skipped.
                if (!table || listField?.GetValue(table) is not System.Collections.IEnumerable values)
                {
                    continue;
                }
                foreach (object value in values)
                {
                    GameObject prefab = value as GameObject;
                    if (prefab && prefab.GetComponent<Piece>() && !IsExcludedPiece(prefab) && !pieces.ContainsKey(prefab.name))
                    {
                        pieces.Add(prefab.name, prefab);
                    }
                }
            }

            return pieces;
        }

        /// <summary>
        /// Treats a missing prefab as excluded. Otherwise a prefab is excluded when any component's
        /// type name ends in "Station" or equals "Fermenter" or "Smelter", ignoring case; the test
        /// uses type names only, so any component type so named counts.
        /// </summary>
        internal static bool IsExcludedPiece(GameObject prefab)
        {
            if (!prefab)
            {
                return true;
            }

            Component[] components = prefab.GetComponents<Component>();
            for (int index = 0; index < components.Length; index++)
            {
                Component component = components[index];
                // Components that fail Unity's null check are skipped before their type name is
                // read.
                if (!component)
                {
                    continue;
                }
                string name = component.GetType().Name;
                if (name.EndsWith("Station", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Fermenter", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Smelter", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Measures the prefab and appends one quoted YAML section proposing a profile. An
        /// elongated horizontal footprint yields EdgeChain with JoinStart and JoinEnd at the two
        /// ends of the long axis; anything else yields GroundProp. The proposal is marked Enabled,
        /// Ready and High only when the shape checks pass, otherwise disabled, NeedsReview, Low and
        /// Uncertain. Substrings of the id such as floor, pillar, column and wall adjust the
        /// heuristics.
        /// </summary>
        private static void AppendGeneratedProfile(StringBuilder yaml, string id, GameObject prefab)
        {
            Bounds rendererBounds = GetLocalRendererBounds(prefab);
            Piece piece = prefab.GetComponent<Piece>();
            List<Transform> snapPoints = new List<Transform>();
            piece.GetSnapPoints(snapPoints);
            Bounds snapBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasProjectedSnap = false;
            foreach (Transform point in snapPoints)
            {
                if (!point)
                {
                    continue;
                }
                Vector3 local = prefab.transform.InverseTransformPoint(point.position);
                // Snap points are flattened onto the ground plane because only their horizontal
                // spread is compared with the renderer footprint; TryGetLocalSnapBounds keeps the
                // height.
                local.y = 0f;
                if (hasProjectedSnap)
                {
                    snapBounds.Encapsulate(local);
                }
                else
                {
                    snapBounds = new Bounds(local, Vector3.zero);
                    hasProjectedSnap = true;
                }
            }

            float footprintX = rendererBounds.size.x;
            float footprintZ = rendererBounds.size.z;
            // Example: a renderer footprint of 4 × 0.3 m sets horizontalX because 4 > 0.5 and 4 >
            // 0.3 × 1.4 = 0.42; a 2 × 1.8 m footprint sets neither because 2 < 1.8 × 1.4 = 2.52.
            bool horizontalX = footprintX > 0.5f && footprintX > footprintZ * 1.4f;
            bool horizontalZ = footprintZ > 0.5f && footprintZ > footprintX * 1.4f;
            if (!horizontalX && !horizontalZ)
            {
                // Some short segments, such as ornate railings, keep
                // a diagonal visual bound although their snap points and editor
                // footprint are horizontal. Use that long visual axis before
                // considering pillars or unsupported shapes. Arch Set keeps an
                // almost square XZ footprint, so it intentionally stays unset.
                horizontalX = rendererBounds.size.x > 0.5f && rendererBounds.size.x > rendererBounds.size.z * 1.8f;
                horizontalZ = rendererBounds.size.z > 0.5f && rendererBounds.size.z > rendererBounds.size.x * 1.8f;
            }
            // Example: an id containing floor with a 2 × 2 m footprint fails both ratio tests, so
            // the block below forces the Z axis; a floor-named piece under 0.5 m in either
            // direction is not treated as a floor.
            bool isFloor = id.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 &&
                           Mathf.Min(footprintX, footprintZ) >= 0.5f;
            if (isFloor && !horizontalX && !horizontalZ)
            {
                // The vanilla floor tile's renderer is a thin diagonal plank,
                // but its editor footprint is horizontal. Prefab identity owns
                // this narrow modelling exception without broadening behaviour.
                horizontalZ = true;
                footprintX = rendererBounds.size.x;
                footprintZ = rendererBounds.size.z;
            }
            float maximumHorizontal = Mathf.Max(rendererBounds.size.x, rendererBounds.size.z);
            // Example: "stone_pillar" counts as a pillar, while "arch_pillar" or "pillar_base" do
            // not, since arch, beam or base anywhere in the id excludes it.
            bool pillar = (id.IndexOf("pillar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           id.IndexOf("column", StringComparison.OrdinalIgnoreCase) >= 0) &&
                          id.IndexOf("arch", StringComparison.OrdinalIgnoreCase) < 0 &&
                          id.IndexOf("beam", StringComparison.OrdinalIgnoreCase) < 0 &&
                          id.IndexOf("base", StringComparison.OrdinalIgnoreCase) < 0;
            // Example: a piece 1 m across and 4 m tall qualifies, since 1 < 1.5 and 4 > max(1.5,
            // 1.5). Pieces not named as pillars qualify only when they have no snap points.
            bool verticalPillar = (!hasProjectedSnap || pillar) && maximumHorizontal < 1.5f &&
                                  rendererBounds.size.y > Mathf.Max(1.5f, maximumHorizontal * 1.5f);
            if (verticalPillar && !isFloor)
            {
                // Gothic pillars and columns still occupy one horizontal grid,
                // yet an auto repeat axis sends a chain of them upwards. Keep
                // their genuine vertical bounds and auto-enable the already
                // supported Up+Down profile. A recognised floor tile remains
                // a ground map piece and intentionally clears vertical support.
                horizontalX = horizontalZ = false;
            }
            bool supported = horizontalX || horizontalZ;
            // The renderer centre must lie within 35% of the size, or 0.35 m if that is larger, of
            // the pivot on both horizontal axes. Example: a 2 m wide prop may be off-centre by at
            // most 0.7 m in X.
            bool centered = Mathf.Abs(rendererBounds.center.x) <= Mathf.Max(0.35f, rendererBounds.size.x * 0.35f) &&
                            Mathf.Abs(rendererBounds.center.z) <= Mathf.Max(0.35f, rendererBounds.size.z * 0.35f);
            // The whole renderer must lie between -5 and 5 m of the pivot vertically.
            bool grounded = rendererBounds.min.y > -5f && rendererBounds.max.y < 5f;
            // For an edge chain with snap points, both snap extremes on the chosen axis must lie
            // within 0.45 m of the renderer extremes; pieces with no snap points or no axis pass.
            // Example: snap x from -1 to 1 against a renderer from -1.1 to 1.05 passes.
            bool projectedSupported = !hasProjectedSnap || !supported ||
                (horizontalX ? Mathf.Abs(snapBounds.min.x - rendererBounds.min.x) < 0.45f &&
                               Mathf.Abs(snapBounds.max.x - rendererBounds.max.x) < 0.45f
                             : Mathf.Abs(snapBounds.min.z - rendererBounds.min.z) < 0.45f &&
                               Mathf.Abs(snapBounds.max.z - rendererBounds.max.z) < 0.45f);
            // Names containing wall, sconce or banner are never proposed as ground props.
            bool planarPiece = id.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               id.IndexOf("sconce", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               id.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0;
            // An edge chain is proposed when its longest horizontal side exceeds 0.5 m, it is
            // under 12 m tall and its snap edges agree; a ground prop needs no snap points or the
            // vertical-pillar shape, plus centring or that shape, grounding, a non-planar name and
            // a horizontal extent under 1.5 m.
            bool proposed = supported
                ? Mathf.Max(rendererBounds.size.x, rendererBounds.size.z) > 0.5f &&
                  rendererBounds.size.y < 12f && projectedSupported
                : (!hasProjectedSnap || verticalPillar) && (centered || verticalPillar) && grounded && !planarPiece && maximumHorizontal < 1.5f;
            // Snap edges replace renderer edges only when they passed the agreement test, and the
            // chosen source is recorded in MeasurementSource.
            bool useSnapBounds = supported && hasProjectedSnap && projectedSupported;
            string measurementSource = supported
                ? useSnapBounds ? "ProjectedSnapEdges" : "IntactRendererBounds"
                : "GroundFootprint";
            float minimum = horizontalX ? (useSnapBounds ? snapBounds.min.x : rendererBounds.min.x) : (useSnapBounds ? snapBounds.min.z : rendererBounds.min.z);
            float maximum = horizontalX ? (useSnapBounds ? snapBounds.max.x : rendererBounds.max.x) : (useSnapBounds ? snapBounds.max.z : rendererBounds.max.z);
            float orthogonal = horizontalX ? rendererBounds.center.z : rendererBounds.center.x;
            if (useSnapBounds)
            {
                orthogonal = horizontalX ? snapBounds.center.z : snapBounds.center.x;
            }
            // Example: horizontalX with snap bounds from x = -1 to 1 centred at z = 0 gives
            // JoinStart -1,0,0 and JoinEnd 1,0,0, from which Resolve derives a spacing of 2 m.
            // Joins always sit at height 0.
            Vector3 joinStart = horizontalX ? new Vector3(minimum, 0f, orthogonal) : new Vector3(orthogonal, 0f, minimum);
            Vector3 joinEnd = horizontalX ? new Vector3(maximum, 0f, orthogonal) : new Vector3(orthogonal, 0f, maximum);
            yaml.Append('\n');
            // Double quotes are removed from the id so the quoted header stays well formed; the
            // leading newline keeps generated sections apart when MergeYamlSections splits the
            // addition text.
            yaml.Append('"').Append(id.Replace("\"", "")).AppendLine("\":");
            yaml.Append("  ProfileType: ").AppendLine(supported ? "EdgeChain" : "GroundProp");
            yaml.Append("  Enabled: ").AppendLine(proposed ? "true" : "false");
            yaml.Append("  Status: ").AppendLine(proposed ? "Ready" : "NeedsReview");
            yaml.Append("  MeasurementSource: ").AppendLine(proposed ? measurementSource : "Uncertain");
            yaml.Append("  Confidence: ").AppendLine(proposed ? "High" : "Low");
            yaml.Append("  ShapeAxis: ").AppendLine(horizontalX ? "X" : horizontalZ ? "Z" : "Auto");
            // Only edge chains receive join keys; ground props get a commented DefaultSpacing hint
            // and a zero TangentYawOffset instead.
            if (supported)
            {
                yaml.AppendLine("  # To keep hand-tuned joins, change MeasurementSource to Manual.");
                yaml.Append("  JoinStart: ").AppendLine(FormatVector(joinStart));
                yaml.Append("  JoinEnd: ").AppendLine(FormatVector(joinEnd));
            }
            else
            {
                yaml.AppendLine("  # DefaultSpacing: 2  # Uncomment to override the shared setting.");
                yaml.AppendLine("  TangentYawOffset: 0");
            }
            // The renderer bottom becomes ShapeBottomOffset, which Resolve prefers over measured
            // bounds when present.
            yaml.Append("  ShapeBottomOffset: ").AppendLine(rendererBounds.min.y.ToString("0.###", CultureInfo.InvariantCulture));
            yaml.AppendLine("  # Optional per-prefab local-space placement corrections (metres / degrees).");
            yaml.AppendLine("  ShapePositionOffset: 0,0,0");
            yaml.AppendLine("  ShapeYawOffset: 0");
        }

        /// <summary>
        /// Writes x,y,z with at most three decimals in the invariant culture so TryParseVector3
        /// reads it back whatever the locale. Example: (1.23456, 0, -2) becomes "1.235,0,-2".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return value.x.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   value.y.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   value.z.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stores the logger and the config directory, built from configRoot (or a relative path
        /// when it is null) plus two fixed subfolders, then installs, migrates, parses and starts
        /// watching in that order. EnsureDefaultCatalog must run first because the legacy merge
        /// reads the main catalog file. Any exception is logged, leaves Entries as it was, empty on
        /// a first load, and skips the remaining steps, including the watcher.
        /// </summary>
        internal static void Load(string configRoot, ManualLogSource log)
        {
            _log = log;
            _configDirectory = Path.Combine(configRoot ?? string.Empty, "CyriVex", "PrefabPlacement");
            try
            {
                Directory.CreateDirectory(_configDirectory);
                EnsureDefaultCatalog();
                MigrateLegacyCatalog();
                Reload(log);
                StartWatcher();
            }
            catch (Exception exception)
            {
                log?.LogWarning("Could not initialize prefab placement metadata in " + _configDirectory + ": " + exception.Message + ". Using prefab geometry fallback.");
            }
        }

        /// <summary>
        /// Copies the embedded catalog resource to disk only when no catalog file exists, so this
        /// method never overwrites an existing catalog. FileMode.CreateNew throws rather than
        /// overwrite if the file appears between the check and the open; a missing resource throws
        /// too, and Load catches both.
        /// </summary>
        private static void EnsureDefaultCatalog()
        {
            string catalogPath = Path.Combine(_configDirectory, CatalogName);
            if (File.Exists(catalogPath))
            {
                return;
            }

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedCatalogName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Embedded prefab placement catalog not found: " + EmbeddedCatalogName);
                }
                using (FileStream output = new FileStream(catalogPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    stream.CopyTo(output);
                }
            }
            _log?.LogInfo("Installed default Line Tool catalog at " + catalogPath);
        }

        /// <summary>
        /// When the legacy file exists its sections are merged into the main catalog through
        /// MergeYamlSections, so keys already in the main file win and only missing sections or
        /// keys come across. The legacy file is deleted only after the merged text is written, so a
        /// failed write leaves both files in place.
        /// </summary>
        private static void MigrateLegacyCatalog()
        {
            string legacyPath = Path.Combine(_configDirectory, LegacyCatalogName);
            if (!File.Exists(legacyPath))
            {
                return;
            }

            string catalogPath = Path.Combine(_configDirectory, CatalogName);
            string merged = MergeYamlSections(File.ReadAllText(catalogPath), File.ReadAllText(legacyPath));
            File.WriteAllText(catalogPath, merged, new UTF8Encoding(false));
            File.Delete(legacyPath);
            _log?.LogInfo("Merged the previous PieceProfiles.yml into VanillaPieces.yml and removed the duplicate catalog.");
        }

        /// <summary>
        /// Stops and disposes the watcher and the debounce timer and clears the bounds cache;
        /// entries and preview offsets stay loaded. A second call finds both objects nulled and
        /// only clears the cache.
        /// </summary>
        internal static void Shutdown()
        {
            RendererBoundsCache.Clear();
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
            lock (ReloadTimerLock)
            {
                if (_reloadTimer != null)
                {
                    _reloadTimer.Dispose();
                    _reloadTimer = null;
                }
            }
        }

        /// <summary>
        /// Calls Shutdown first so a repeated start does not leave an earlier watcher or timer
        /// running; this also empties the bounds cache. The "*.y*ml" pattern matches .yml and .yaml
        /// files in the directory and its subdirectories, and all four event kinds feed the same
        /// debounce. Writes made by this class raise these events as well.
        /// </summary>
        private static void StartWatcher()
        {
            Shutdown();
            _watcher = new FileSystemWatcher(_configDirectory, "*.y*ml")
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _watcher.Changed += OnConfigChanged;
            _watcher.Created += OnConfigChanged;
            _watcher.Deleted += OnConfigChanged;
            _watcher.Renamed += OnConfigChanged;
        }

        /// <summary>
        /// Debounces bursts of file events: the first creates a one-shot 350 ms timer and each
        /// later event pushes it back another 350 ms, so Reload runs once after the burst settles.
        /// The timer is kept after firing and re-armed by Change, and its callback runs on a
        /// thread-pool thread rather than Unity's main thread.
        /// </summary>
        private static void OnConfigChanged(object sender, FileSystemEventArgs args)
        {
            lock (ReloadTimerLock)
            {
                if (_reloadTimer == null)
                {
                    _reloadTimer = new System.Threading.Timer(_ => Reload(_log), null, 350, Timeout.Infinite);
                }
                else
                {
                    _reloadTimer.Change(350, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Parses the catalog into a new dictionary and publishes it with one reference swap, then
        /// bumps the revision. A missing file publishes an empty dictionary, so every prefab
        /// becomes unprofiled; a read or parse exception keeps the previous dictionary and
        /// revision.
        /// </summary>
        private static void Reload(ManualLogSource log)
        {
            try
            {
                var next = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                string path = Path.Combine(_configDirectory, CatalogName);
                if (File.Exists(path))
                {
                    Parse(File.ReadAllLines(path), next);
                }
                Interlocked.Exchange(ref Entries, next);
                Interlocked.Increment(ref _catalogRevision);
                log?.LogInfo("Loaded " + next.Count + " prefab placement metadata entries from " + _configDirectory);
            }
            catch (Exception exception)
            {
                log?.LogWarning("Could not reload prefab placement metadata from " + _configDirectory + ": " + exception.Message + ". Keeping the last valid configuration.");
            }
        }

        /// <summary>
        /// Combines the catalog entry, the prefab's measured renderer and snap bounds, and any
        /// preview draft into placement values for one prefab. An explicit axis override skips axis
        /// inference. Spacing starts from ResolveSpacing; GroundProp profiles then use
        /// DefaultSpacing, the shared config value or 2 m, and explicit joins use their horizontal
        /// distance. Unprofiled prefabs get measured values, EdgeChain type, NeedsReview status and
        /// Enabled false.
        /// </summary>
        internal static ResolvedPrefabPlacement Resolve(string prefabId, GameObject prefab,
            PrefabRepeatAxis axisOverride = PrefabRepeatAxis.Auto)
        {
            // CompareExchange with null as both value and comparand leaves Entries unchanged and
            // returns the current reference, giving one consistent dictionary for the whole call
            // even if Reload swaps it meanwhile. A null prefabId is looked up as the empty string.
            Dictionary<string, Entry> entries = Interlocked.CompareExchange(ref Entries, null, null);
            entries.TryGetValue(prefabId ?? string.Empty, out Entry entry);

            Bounds geometry = GetLocalRendererBounds(prefab);
            bool hasSnapBounds = TryGetLocalSnapBounds(prefab, out Bounds snapBounds);
            // When the prefab has snap points, their bounds take precedence over renderer bounds
            // for axis and spacing.
            Bounds dimensions = hasSnapBounds ? snapBounds : geometry;
            PrefabRepeatAxis axis = axisOverride == PrefabRepeatAxis.Auto
                ? ResolveAxis(entry, dimensions)
                : axisOverride;
            float spacing = ResolveSpacing(entry, axis, dimensions, geometry);
            bool hasExplicitJoin = entry != null && entry.HasJoinStart && entry.HasJoinEnd;
            Vector3 joinStart = hasExplicitJoin ? entry.JoinStart : Vector3.zero;
            Vector3 joinEnd = hasExplicitJoin ? entry.JoinEnd : Vector3.zero;
            Vector3 joinStartOffset = entry != null ? entry.ShapeJoinStartOffset : Vector3.zero;
            Vector3 joinEndOffset = entry != null ? entry.ShapeJoinEndOffset : Vector3.zero;
            // Catalog join offsets are added only when both JoinStart and JoinEnd parsed; they are
            // still returned on the result otherwise.
            if (hasExplicitJoin)
            {
                joinStart += joinStartOffset;
                joinEnd += joinEndOffset;
            }

            if (entry != null && entry.HasProfileType && entry.ProfileType == RepeatProfileType.GroundProp)
            {
                spacing = entry.HasDefaultSpacing
                    ? entry.DefaultSpacing
                    : CyriVex.Config.PluginConfig.PieceRepeaterGroundPropSpacing?.Value ?? 2f;
            }
            else if (hasExplicitJoin)
            {
                // Example: JoinStart -1,0,0 and JoinEnd 1,0.5,0 with zero offsets give spacing 2;
                // the vertical difference is dropped.
                Vector3 joined = joinEnd - joinStart;
                joined.y = 0f;
                spacing = joined.magnitude;
            }
            // Without an entry the directions follow measured size, so a piece 0.05 m deep gets no
            // forward/backward repetition. With an entry, a listed direction or a positive
            // Dimensions value enables it.
            bool allowsLeftRight = entry != null ? entry.Directions.Contains("LeftRight") || entry.DimensionX > 0f : dimensions.size.x > MinimumSpacing;
            bool allowsForwardBackward = entry != null ? entry.Directions.Contains("ForwardBackward") || entry.DimensionZ > 0f : dimensions.size.z > MinimumSpacing;
            // A JoinStart/JoinEnd pair is an explicit authored placement
            // envelope. Preserve its centre rather than recentring the authored
            // endpoints on the renderer and assuming symmetric padding.
            Vector3 shapeCenter = entry != null && entry.HasProfileType &&
                                  entry.ProfileType == RepeatProfileType.GroundProp && !entry.HasShapeCenterOffset
                ? Vector3.zero
                : hasExplicitJoin
                ? (joinStart + joinEnd) * 0.5f
                : entry != null && entry.HasShapeCenterOffset
                ? entry.ShapeCenterOffset
                : entry != null && entry.UseSnapCenter && hasSnapBounds
                ? new Vector3(snapBounds.center.x, 0f, snapBounds.center.z)
                : Vector3.zero;
            Vector3 shapePositionOffset = entry != null && entry.HasShapePositionOffset
                ? entry.ShapePositionOffset
                : Vector3.zero;
            float shapeYawOffset = entry != null ? entry.ShapeYawOffset : 0f;
            float tangentYawOffset = entry != null ? entry.TangentYawOffset : 0f;
            bool hasShapeBottom = entry != null && (entry.HasShapeBottomOffset || entry.HasDimensionBottomOffset);
            // Precedence: ShapeBottomOffset, then the negated Dimensions BottomOffset, then the
            // lowest snap point or renderer point; hasShapeBottom is true only for the two catalog
            // sources until a draft sets it.
            float shapeBottom = entry != null && entry.HasShapeBottomOffset
                ? entry.ShapeBottomOffset
                : entry != null && entry.HasDimensionBottomOffset
                ? entry.DimensionBottomOffset
                : hasSnapBounds ? snapBounds.min.y : geometry.min.y;
            if (!string.IsNullOrWhiteSpace(prefabId))
            {
                lock (PreviewOffsetsLock)
                {
                    // A draft replaces, rather than adds to, the catalog's position, join, yaw and
                    // bottom values; draft join offsets are applied to the raw catalog joins, so
                    // the centre follows the edited ends. Spacing computed above is refreshed only
                    // by the EdgeChain step below.
                    if (PreviewOffsets.TryGetValue(prefabId, out EditableOffsetOverride draft))
                    {
                        shapePositionOffset = draft.Position;
                        joinStartOffset = draft.JoinStart;
                        joinEndOffset = draft.JoinEnd;
                        if (hasExplicitJoin)
                        {
                            joinStart = entry.JoinStart + joinStartOffset;
                            joinEnd = entry.JoinEnd + joinEndOffset;
                        }
                        if (hasExplicitJoin)
                        {
                            shapeCenter = (joinStart + joinEnd) * 0.5f;
                        }
                        shapeYawOffset = draft.Yaw;
                        tangentYawOffset = draft.TangentYaw;
                        shapeBottom = draft.Bottom;
                        hasShapeBottom = true;
                    }
                }
            }
            // This runs after the draft so an edited EdgeChain's spacing matches its moved joins,
            // and it overrides any axis-based spacing.
            if (hasExplicitJoin && entry != null && entry.ProfileType == RepeatProfileType.EdgeChain)
            {
                // A profile explicitly declared as an edge chain must never
                // repeat on the interior axis merely because prefab geometry
                // looks elongated after a move or rotation.
                Vector3 spacingVector = joinEnd - joinStart;
                spacingVector.y = 0f;
                spacing = spacingVector.magnitude;
            }

            // Spacing is clamped to at least 0.1 m only here; the check below still sees the
            // unclamped value.
            ResolvedPrefabPlacement resolved = new ResolvedPrefabPlacement(
                axis, Mathf.Max(MinimumSpacing, spacing), shapeCenter, shapeYawOffset,
                shapeBottom, hasShapeBottom, allowsLeftRight, allowsForwardBackward);
            resolved.TangentYawOffset = tangentYawOffset;
            resolved.PositionOffset = shapePositionOffset;
            resolved.JoinStartOffset = joinStartOffset;
            resolved.JoinEndOffset = joinEndOffset;
            resolved.ProfileType = entry != null ? entry.ProfileType : RepeatProfileType.EdgeChain;
            resolved.Status = entry != null ? entry.Status : RepeatProfileStatus.NeedsReview;
            resolved.Enabled = entry != null && entry.Enabled;
            // An EdgeChain without both joins, or whose unclamped spacing is 0.1 m or less, is
            // downgraded to NeedsReview whatever the catalog says; a prefab without an entry
            // resolves to EdgeChain and always lands here.
            if (resolved.ProfileType == RepeatProfileType.EdgeChain && (!hasExplicitJoin || spacing <= MinimumSpacing))
            {
                resolved.Status = RepeatProfileStatus.NeedsReview;
            }
            resolved.JoinStart = hasExplicitJoin ? joinStart : Vector3.zero;
            resolved.JoinEnd = hasExplicitJoin ? joinEnd : Vector3.zero;
            // Unprofiled prefabs report "unprofiled"; an entry without a MeasurementSource key
            // reports the Entry default.
            resolved.MeasurementSource = entry != null ? entry.MeasurementSource : "unprofiled";
            resolved.Confidence = entry != null ? entry.Confidence : "Low";
            return resolved;
        }

        /// <summary>
        /// Reads the saved offsets for an editor to start from; returns false with every output
        /// zeroed when the prefab has no entry, and ignores preview drafts. The bottom uses
        /// ShapeBottomOffset, then the negated Dimensions BottomOffset, then the renderer bottom of
        /// the prefab found through ZNetScene, and stays 0 when none is available.
        /// </summary>
        internal static bool TryGetEditableOffsets(string prefabId,
            out Vector3 positionOffset,
            out Vector3 joinStartOffset,
            out Vector3 joinEndOffset,
            out float yawOffset,
            out float tangentYawOffset,
            out float bottomOffset)
        {
            positionOffset = Vector3.zero;
            joinStartOffset = Vector3.zero;
            joinEndOffset = Vector3.zero;
            yawOffset = 0f;
            tangentYawOffset = 0f;
            bottomOffset = 0f;
            Dictionary<string, Entry> entries = Interlocked.CompareExchange(ref Entries, null, null);
            if (!entries.TryGetValue(prefabId ?? string.Empty, out Entry entry))
            {
                return false;
            }

            // Missing offset keys yield zero vectors and zero yaws, matching the Entry field
            // defaults.
            positionOffset = entry.ShapePositionOffset;
            joinStartOffset = entry.ShapeJoinStartOffset;
            joinEndOffset = entry.ShapeJoinEndOffset;
            yawOffset = entry.ShapeYawOffset;
            tangentYawOffset = entry.TangentYawOffset;
            if (entry.HasShapeBottomOffset)
            {
                bottomOffset = entry.ShapeBottomOffset;
            }
            else if (entry.HasDimensionBottomOffset)
            {
                bottomOffset = entry.DimensionBottomOffset;
            }
            else
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabId) : null;
                if (prefab)
                {
                    bottomOffset = GetLocalRendererBounds(prefab).min.y;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores or replaces an unsaved draft that Resolve applies from its next call; blank ids
        /// are ignored. The draft persists until ClearPreviewOffsets, and saving does not remove
        /// it.
        /// </summary>
        internal static void SetPreviewOffsets(string prefabId,
            Vector3 positionOffset, Vector3 joinStartOffset, Vector3 joinEndOffset,
            float yawOffset, float tangentYawOffset, float bottomOffset)
        {
            if (string.IsNullOrWhiteSpace(prefabId))
            {
                return;
            }
            lock (PreviewOffsetsLock)
            {
                PreviewOffsets[prefabId] = new EditableOffsetOverride(
                    positionOffset, joinStartOffset, joinEndOffset,
                    yawOffset, tangentYawOffset, bottomOffset);
            }
        }

        /// <summary>
        /// Drops the draft so Resolve returns to catalog values; blank or unknown ids do nothing.
        /// </summary>
        internal static void ClearPreviewOffsets(string prefabId)
        {
            if (string.IsNullOrWhiteSpace(prefabId))
            {
                return;
            }
            lock (PreviewOffsetsLock)
            {
                PreviewOffsets.Remove(prefabId);
            }
        }

        /// <summary>
        /// Writes the six offsets into the prefab's existing section, replacing keys in place or
        /// appending them, then rewrites the file and reloads. It never creates a section: an
        /// unknown prefab returns false with a message asking for a catalog refresh. I/O and format
        /// errors are caught, logged and returned through error rather than thrown.
        /// </summary>
        internal static bool SaveEditableOffsets(string prefabId,
            Vector3 positionOffset, Vector3 joinStartOffset, Vector3 joinEndOffset,
            float yawOffset, float tangentYawOffset, float bottomOffset, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(prefabId))
            {
                error = "No prefab is selected. Sample a build piece first.";
                return false;
            }
            try
            {
                string catalogPath = Path.Combine(_configDirectory, CatalogName);
                string yaml = File.Exists(catalogPath) ? File.ReadAllText(catalogPath) : string.Empty;
                YamlSection section = GetYamlSections(yaml).FirstOrDefault(item =>
                    string.Equals(item.Id, prefabId, StringComparison.OrdinalIgnoreCase));
                if (section == null)
                {
                    error = "This prefab is not in the placement catalog yet. Run sonic_piece_catalog_refresh and try again.";
                    return false;
                }

                // The section is edited as one text block and spliced back, leaving all other
                // sections and lines untouched.
                string replacement = string.Join("\n", section.Lines);
                replacement = SetYamlValue(replacement, "ShapePositionOffset", FormatVector(positionOffset));
                replacement = SetYamlValue(replacement, "ShapeJoinStartOffset", FormatVector(joinStartOffset));
                replacement = SetYamlValue(replacement, "ShapeJoinEndOffset", FormatVector(joinEndOffset));
                replacement = SetYamlValue(replacement, "ShapeYawOffset", yawOffset.ToString("0.###", CultureInfo.InvariantCulture));
                replacement = SetYamlValue(replacement, "TangentYawOffset", tangentYawOffset.ToString("0.###", CultureInfo.InvariantCulture));
                replacement = SetYamlValue(replacement, "ShapeBottomOffset", bottomOffset.ToString("0.###", CultureInfo.InvariantCulture));

                // ReplaceYamlSection finds the header again in the same text; its not-found
                // exception becomes an error message in the catch below.
                yaml = ReplaceYamlSection(yaml, prefabId, replacement);
                File.WriteAllText(catalogPath, yaml, new UTF8Encoding(false));
                // Reloaded immediately so Resolve sees the saved values without waiting for the
                // watcher; the write still triggers a later debounced reload.
                Reload(_log);
                _log?.LogInfo("[Line Tool] Saved per-piece offsets for " + prefabId + " to " + catalogPath);
                return true;
            }
            catch (Exception exception)
            {
                error = "Could not save this profile: " + exception.Message;
                _log?.LogWarning("[Line Tool] Could not save offsets for " + prefabId + ": " + exception);
                return false;
            }
        }

        /// <summary>
        /// Replaces the first line after the header that starts with two spaces, the key and a
        /// colon, ignoring case; otherwise inserts the pair after the last non-blank line so
        /// trailing blank separators stay at the end. Example: setting ShapeYawOffset to 15 in
        /// "\"x\":\n  ShapeYawOffset: 0" yields "  ShapeYawOffset: 15", and a section lacking the
        /// key gains it as its last key line. Any comment after the old value on that line is
        /// discarded.
        /// </summary>
        private static string SetYamlValue(string section, string key, string value)
        {
            string[] lines = section.Replace("\r", string.Empty).Split('\n');
            string prefix = "  " + key + ":";
            for (int index = 1; index < lines.Length; index++)
            {
                if (lines[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    lines[index] = prefix + " " + value;
                    return string.Join("\n", lines);
                }
            }

            int last = lines.Length;
            // The scan stops at the header, so a section consisting only of its header gets the
            // pair directly after it.
            while (last > 1 && string.IsNullOrWhiteSpace(lines[last - 1]))
            {
                last--;
            }
            List<string> updated = lines.Take(last).ToList();
            updated.Add(prefix + " " + value);
            updated.AddRange(lines.Skip(last));
            return string.Join("\n", updated);
        }

        /// <summary>
        /// Swaps the lines from the prefab's header up to the next header for the edited block, and
        /// throws InvalidOperationException when the header is not found. The result uses \n
        /// endings with exactly one trailing newline.
        /// </summary>
        private static string ReplaceYamlSection(string yaml, string prefabId, string updatedSection)
        {
            List<string> lines = (yaml ?? string.Empty).Replace("\r", string.Empty).Split('\n').ToList();
            int start = lines.FindIndex(line => string.Equals(GetYamlHeaderId(line), prefabId, StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                throw new InvalidOperationException("Prefab section disappeared while saving.");
            }
            int end = start + 1;
            while (end < lines.Count && GetYamlHeaderId(lines[end]) == null)
            {
                end++;
            }

            List<string> replacement = updatedSection.Replace("\r", string.Empty).Split('\n').ToList();
            lines.RemoveRange(start, end - start);
            lines.InsertRange(start, replacement);
            return string.Join("\n", lines).TrimEnd() + "\n";
        }

        /// <summary>
        /// Chooses the repeat axis in order of precedence: no entry infers from bounds, a join pair
        /// uses its dominant horizontal direction, an explicit ShapeAxis comes next, then the
        /// Directions list, then Dimensions, and finally the bounds again. Example: joins differing
        /// by (2, 0, 0.5) give X; equal X and Z differences also give X.
        /// </summary>
        private static PrefabRepeatAxis ResolveAxis(Entry entry, Bounds geometry)
        {
            if (entry == null)
            {
                return InferAxis(geometry);
            }

            // An explicit join pair is the most detailed line definition.
            // Use its dominant direction before honouring broader directions
            // that merely originate from renderer or snap bounds.
            if (entry.HasJoinStart && entry.HasJoinEnd)
            {
                Vector3 delta = entry.JoinEnd - entry.JoinStart;
                return Mathf.Abs(delta.x) >= Mathf.Abs(delta.z) ? PrefabRepeatAxis.X : PrefabRepeatAxis.Z;
            }

            if (entry.Axis != PrefabRepeatAxis.Auto)
            {
                return entry.Axis;
            }

            bool allowsLeftRight = entry.Directions.Contains("LeftRight");
            bool allowsForwardBackward = entry.Directions.Contains("ForwardBackward");
            bool allowsUpDown = entry.Directions.Contains("UpDown");
            // Example: Directions LeftRight gives X, ForwardBackward gives Z, and UpDown alone
            // gives Vertical; both horizontal directions fall to Dimensions, and a tie there falls
            // through to InferAxis.
            if (allowsLeftRight && !allowsForwardBackward)
            {
                return PrefabRepeatAxis.X;
            }
            if (allowsForwardBackward && !allowsLeftRight)
            {
                return PrefabRepeatAxis.Z;
            }
            if (allowsUpDown && !allowsLeftRight && !allowsForwardBackward)
            {
                return PrefabRepeatAxis.Vertical;
            }
            if (allowsLeftRight && allowsForwardBackward)
            {
                if (entry.DimensionX > entry.DimensionZ)
                {
                    return PrefabRepeatAxis.X;
                }
                if (entry.DimensionZ > entry.DimensionX)
                {
                    return PrefabRepeatAxis.Z;
                }
            }
            else if (entry.DimensionX > 0f && entry.DimensionX > entry.DimensionZ)
            {
                return PrefabRepeatAxis.X;
            }
            else if (entry.DimensionZ > 0f && entry.DimensionZ > entry.DimensionX)
            {
                return PrefabRepeatAxis.Z;
            }
            return InferAxis(geometry);
        }

        /// <summary>
        /// Ties go to Z: a 2 × 2 m footprint infers Z.
        /// </summary>
        private static PrefabRepeatAxis InferAxis(Bounds bounds)
        {
            return bounds.size.x > bounds.size.z ? PrefabRepeatAxis.X : PrefabRepeatAxis.Z;
        }

        /// <summary>
        /// Picks spacing in order: a positive ShapeSpacing, then the measured size along the axis
        /// if above 0.1 m, then the entry's Dimensions value, and last the renderer size, which
        /// Resolve clamps to 0.1 m. Vertical spacing uses the larger horizontal size, not the
        /// height. Example: with axis X, snap bounds 0.05 m wide and Dimensions X of 2, spacing is
        /// 2.
        /// </summary>
        private static float ResolveSpacing(Entry entry, PrefabRepeatAxis axis, Bounds dimensions, Bounds geometry)
        {
            if (entry != null && entry.HasShapeSpacing && entry.ShapeSpacing > 0f)
            {
                return entry.ShapeSpacing;
            }
            if (axis == PrefabRepeatAxis.X && dimensions.size.x > MinimumSpacing)
            {
                return dimensions.size.x;
            }
            if (axis == PrefabRepeatAxis.Z && dimensions.size.z > MinimumSpacing)
            {
                return dimensions.size.z;
            }
            if (axis == PrefabRepeatAxis.Vertical && Mathf.Max(dimensions.size.x, dimensions.size.z) > MinimumSpacing)
            {
                return Mathf.Max(dimensions.size.x, dimensions.size.z);
            }
            if (entry != null)
            {
                if (axis == PrefabRepeatAxis.X && entry.DimensionX > 0f) return entry.DimensionX;
                if (axis == PrefabRepeatAxis.Z && entry.DimensionZ > 0f) return entry.DimensionZ;
                if (axis == PrefabRepeatAxis.Vertical && Mathf.Max(entry.DimensionX, entry.DimensionZ) > 0f) return Mathf.Max(entry.DimensionX, entry.DimensionZ);
            }
            return axis == PrefabRepeatAxis.X ? geometry.size.x :
                   axis == PrefabRepeatAxis.Z ? geometry.size.z :
                   Mathf.Max(geometry.size.x, geometry.size.z);
        }

        /// <summary>
        /// Encloses all snap points in the prefab's local space, height included, and returns false
        /// with zero bounds when the prefab is missing, has no Piece or has no live snap points. A
        /// single point gives zero-size bounds at that point.
        /// </summary>
        private static bool TryGetLocalSnapBounds(GameObject prefab, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (!prefab)
            {
                return false;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (!piece)
            {
                return false;
            }
            List<Transform> points = new List<Transform>();
            piece.GetSnapPoints(points);
            bool hasPoint = false;
            foreach (Transform point in points)
            {
                if (!point)
                {
                    continue;
                }
                Vector3 local = prefab.transform.InverseTransformPoint(point.position);
                if (!hasPoint)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    hasPoint = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
            return hasPoint;
        }

        /// <summary>
        /// Returns a prefab-local box enclosing the mesh bounds of enabled renderers whose objects
        /// are active up to the root, cached by instance ID until RefreshCatalog or Shutdown clears
        /// the cache. Without a usable renderer a 0.1 m cube at the pivot is returned and cached; a
        /// missing prefab gets the same cube without caching.
        /// </summary>
        internal static Bounds GetLocalRendererBounds(GameObject prefab)
        {
            if (!prefab)
            {
                return new Bounds(Vector3.zero, Vector3.one * MinimumSpacing);
            }
            int key = prefab.GetInstanceID();
            if (RendererBoundsCache.TryGetValue(key, out Bounds cached))
            {
                return cached;
            }
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            bool hasBounds = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Renderer renderer in renderers)
            {
                if (!renderer || !renderer.enabled)
                {
                    continue;
                }
                bool active = true;
                // Walks from the renderer up to, but not including, the prefab root; the root's
                // own active flag is not checked, so an inactive prefab asset still measures.
                for (Transform current = renderer.transform; current && current != prefab.transform; current = current.parent)
                {
                    if (!current.gameObject.activeSelf)
                    {
                        active = false;
                        break;
                    }
                }
                if (!active)
                {
                    continue;
                }

                // Piece geometry is measured from each mesh's stored local
                // bounds rather than from a (potentially inflated) renderer
                // world AABB. Inverse Cast Shadows toggles switch several
                // duplicate render layers, and those duplicate bounds must
                // not change the native placement envelope.
                Bounds local;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                {
                    local = skinned.sharedMesh.bounds;
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    // Renderers with neither a skinned mesh nor a MeshFilter mesh add nothing to
                    // the bounds.
                    if (!filter || !filter.sharedMesh)
                    {
                        continue;
                    }
                    local = filter.sharedMesh.bounds;
                }

                // Each of the 8 corners is picked from the bits of the index: bit 0 selects X, bit
                // 1 Y and bit 2 Z, so corner 5 (binary 101) is (max.x, min.y, max.z). Transforming
                // all corners keeps the box enclosing under child rotation and scale.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z);
                    // The point goes from mesh space to world through the renderer transform, then
                    // into the prefab root's space, so the root's own position and rotation drop
                    // out.
                    Vector3 rendererLocal = prefab.transform.InverseTransformPoint(renderer.transform.TransformPoint(point));
                    if (!hasBounds)
                    {
                        bounds = new Bounds(rendererLocal, Vector3.zero);
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(rendererLocal);
                    }
                }
            }
            Bounds result = hasBounds ? bounds : new Bounds(Vector3.zero, Vector3.one * MinimumSpacing);
            RendererBoundsCache[key] = result;
            return result;
        }

        /// <summary>
        /// Reads the catalog's simple YAML subset line by line: indent-0 lines ending in a colon
        /// open an entry, indent-2 lines set keys, and indent-4 lines under "Dimensions:" set
        /// sizes. A repeated header reuses the same Entry, so later keys overwrite earlier ones;
        /// unknown keys, unparseable values and lines at other indents are ignored, as are lines
        /// before any header.
        /// </summary>
        private static void Parse(string[] lines, Dictionary<string, Entry> entries)
        {
            Entry current = null;
            string currentId = null;
            bool inDimensions = false;
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                int indentation = 0;
                while (indentation < raw.Length && raw[indentation] == ' ') indentation++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (indentation == 0 && line.EndsWith(":", StringComparison.Ordinal))
                {
                    currentId = line.Substring(0, line.Length - 1).Trim().Trim('"', '\'');
                    if (!entries.TryGetValue(currentId, out current))
                    {
                        current = new Entry();
                    }
                    entries[currentId] = current;
                    inDimensions = false;
                    continue;
                }
                if (current == null)
                {
                    continue;
                }
                if (indentation == 2)
                {
                    // Every indent-2 line resets the Dimensions state, so sizes are read only from
                    // indent-4 lines directly below "Dimensions:".
                    inDimensions = string.Equals(line, "Dimensions:", StringComparison.OrdinalIgnoreCase);
                    if (!inDimensions && TryReadPair(line, out string key, out string value))
                    {
                        if (string.Equals(key, "Directions", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: "Directions: LeftRight, UpDown" adds LeftRight and UpDown;
                            // later membership checks ignore case.
                            foreach (string direction in value.Split(','))
                            {
                                current.Directions.Add(direction.Trim());
                            }
                        }
                        else if (string.Equals(key, "ShapeAxis", StringComparison.OrdinalIgnoreCase))
                        {
                            if (Enum.TryParse(value, true, out PrefabRepeatAxis axis))
                            {
                                current.Axis = axis;
                            }
                        }
                        else if (string.Equals(key, "ShapeSpacing", StringComparison.OrdinalIgnoreCase))
                        {
                            // A failed parse sets HasShapeSpacing false, so Resolve ignores
                            // whatever value was stored; the other flagged keys follow the same
                            // pattern.
                            current.HasShapeSpacing = TryParseFloat(value, out current.ShapeSpacing);
                        }
                        else if (string.Equals(key, "ShapeCenterOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            current.HasShapeCenterOffset = TryParseVector3(value, out current.ShapeCenterOffset);
                        }
                        else if (string.Equals(key, "ShapePositionOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            current.HasShapePositionOffset = TryParseVector3(value, out current.ShapePositionOffset);
                        }
                        else if (string.Equals(key, "ShapeJoinStartOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            // Join offsets have no flag; a malformed value leaves the offset at
                            // zero.
                            TryParseVector3(value, out current.ShapeJoinStartOffset);
                        }
                        else if (string.Equals(key, "ShapeJoinEndOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            TryParseVector3(value, out current.ShapeJoinEndOffset);
                        }
                        else if (string.Equals(key, "ShapeYawOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            // Yaw values keep their previous value when parsing fails, unlike the
                            // flagged keys.
                            if (TryParseFloat(value, out float yawOffset))
                            {
                                current.ShapeYawOffset = yawOffset;
                            }
                        }
                        else if (string.Equals(key, "TangentYawOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            if (TryParseFloat(value, out float tangentYawOffset))
                            {
                                current.TangentYawOffset = tangentYawOffset;
                            }
                        }
                        else if (string.Equals(key, "ShapeBottomOffset", StringComparison.OrdinalIgnoreCase))
                        {
                            current.HasShapeBottomOffset = TryParseFloat(value, out current.ShapeBottomOffset);
                        }
                        else if (string.Equals(key, "ShapeAnchor", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any ShapeAnchor other than SnapCenter turns snap centring off.
                            current.UseSnapCenter = string.Equals(value, "SnapCenter", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (string.Equals(key, "ProfileType", StringComparison.OrdinalIgnoreCase))
                        {
                            // Success sets HasProfileType; RefreshCatalog regenerates entries
                            // where it stayed false.
                            current.HasProfileType = Enum.TryParse(value, true, out current.ProfileType);
                        }
                        else if (string.Equals(key, "Enabled", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only false, 0 or no, in any case, disable the entry; any other
                            // value, including an empty one, enables it.
                            current.Enabled = !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) &&
                                              !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) &&
                                              !string.Equals(value, "no", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (string.Equals(key, "Status", StringComparison.OrdinalIgnoreCase))
                        {
                            // On a failed parse Enum.TryParse stores the enum's default value, not
                            // the NeedsReview field default.
                            Enum.TryParse(value, true, out current.Status);
                        }
                        else if (string.Equals(key, "JoinStart", StringComparison.OrdinalIgnoreCase))
                        {
                            current.HasJoinStart = TryParseVector3(value, out current.JoinStart);
                        }
                        else if (string.Equals(key, "JoinEnd", StringComparison.OrdinalIgnoreCase))
                        {
                            current.HasJoinEnd = TryParseVector3(value, out current.JoinEnd);
                        }
                        else if (string.Equals(key, "DefaultSpacing", StringComparison.OrdinalIgnoreCase))
                        {
                            current.HasDefaultSpacing = TryParseFloat(value, out current.DefaultSpacing);
                        }
                        else if (string.Equals(key, "MeasurementSource", StringComparison.OrdinalIgnoreCase))
                        {
                            current.MeasurementSource = value;
                        }
                        else if (string.Equals(key, "Confidence", StringComparison.OrdinalIgnoreCase))
                        {
                            current.Confidence = value;
                        }
                    }
                    continue;
                }
                // Dimension values must parse as floats; other names under Dimensions are ignored.
                if (indentation == 4 && inDimensions && TryReadPair(line, out string dimension, out string text) && TryParseFloat(text, out float metres))
                {
                    if (string.Equals(dimension, "X", StringComparison.OrdinalIgnoreCase)) current.DimensionX = metres;
                    else if (string.Equals(dimension, "Y", StringComparison.OrdinalIgnoreCase)) current.DimensionY = metres;
                    else if (string.Equals(dimension, "Z", StringComparison.OrdinalIgnoreCase)) current.DimensionZ = metres;
                    else if (string.Equals(dimension, "BottomOffset", StringComparison.OrdinalIgnoreCase))
                    {
                        // BottomOffset is stored negated: "BottomOffset: 0.5" becomes -0.5, which
                        // Resolve reads as the local bottom height like ShapeBottomOffset.
                        current.DimensionBottomOffset = -metres;
                        current.HasDimensionBottomOffset = true;
                    }
                }
            }
        }

        /// <summary>
        /// Splits on the first colon; the key is trimmed and the value is trimmed and stripped of
        /// surrounding quotes. Returns false when there is no colon or it is the first character.
        /// Example: "JoinStart: \"-1,0,0\"" gives JoinStart and -1,0,0, and any later colon stays
        /// in the value.
        /// </summary>
        private static bool TryReadPair(string line, out string key, out string value)
        {
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                key = value = null;
                return false;
            }
            key = line.Substring(0, separator).Trim();
            value = line.Substring(separator + 1).Trim().Trim('"', '\'');
            return true;
        }

        /// <summary>
        /// Accepts invariant-culture numbers including exponents such as 1e-3, and rejects NaN and
        /// infinities.
        /// </summary>
        private static bool TryParseFloat(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                   !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Needs exactly three comma-separated floats; "1,2" or "1,2,3,4" fail and leave the value
        /// at zero.
        /// </summary>
        private static bool TryParseVector3(string text, out Vector3 value)
        {
            value = Vector3.zero;
            string[] components = text.Split(',');
            return components.Length == 3 &&
                   TryParseFloat(components[0].Trim(), out float x) &&
                   TryParseFloat(components[1].Trim(), out float y) &&
                   TryParseFloat(components[2].Trim(), out float z) &&
                   (value = new Vector3(x, y, z)) != null;
        }

        /// <summary>
        /// One top-level catalog section: its unquoted id and its raw lines, header first.
        /// </summary>
        private sealed class YamlSection
        {
            internal string Id;
            internal readonly List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Parsed state of one catalog section. Has flags mark keys that parsed, so zero can be
        /// told apart from absent; Dimensions values use 0 for absent. Defaults: Enabled true,
        /// Status NeedsReview, MeasurementSource "legacy-fallback", Confidence Low.
        /// </summary>
        private sealed class Entry
        {
            internal PrefabRepeatAxis Axis;
            internal float DimensionX, DimensionY, DimensionZ, DimensionBottomOffset;
            internal bool HasDimensionBottomOffset;
            internal float ShapeSpacing;
            internal bool HasShapeSpacing;
            internal Vector3 ShapeCenterOffset;
            internal bool HasShapeCenterOffset;
            internal Vector3 ShapePositionOffset;
            internal bool HasShapePositionOffset;
            internal Vector3 ShapeJoinStartOffset;
            internal Vector3 ShapeJoinEndOffset;
            internal bool UseSnapCenter;
            internal float ShapeYawOffset;
            internal float TangentYawOffset;
            internal float ShapeBottomOffset;
            internal bool HasShapeBottomOffset;
            internal RepeatProfileType ProfileType;
            internal bool HasProfileType;
            internal Vector3 JoinStart;
            internal Vector3 JoinEnd;
            internal bool HasJoinStart;
            internal bool HasJoinEnd;
            internal float DefaultSpacing;
            internal bool HasDefaultSpacing;
            internal readonly HashSet<string> Directions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal bool Enabled = true;
            internal RepeatProfileStatus Status = RepeatProfileStatus.NeedsReview;
            internal string MeasurementSource = "legacy-fallback";
            internal string Confidence = "Low";
        }

        /// <summary>
        /// Immutable snapshot of a preview draft, replaced whole in PreviewOffsets rather than
        /// mutated.
        /// </summary>
        private readonly struct EditableOffsetOverride
        {
            internal readonly Vector3 Position;
            internal readonly Vector3 JoinStart;
            internal readonly Vector3 JoinEnd;
            internal readonly float Yaw;
            internal readonly float TangentYaw;
            internal readonly float Bottom;

            internal EditableOffsetOverride(Vector3 position, Vector3 joinStart,
                Vector3 joinEnd, float yaw, float tangentYaw, float bottom)
            {
                Position = position;
                JoinStart = joinStart;
                JoinEnd = joinEnd;
                Yaw = yaw;
                TangentYaw = tangentYaw;
                Bottom = bottom;
            }
        }
    }
}
