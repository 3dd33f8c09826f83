/*
 * Tests for the Line Tool placement catalog kept by PrefabPlacementMetadata. Some tests drive a
 * full HostRun through console commands and check the catalog and dump files it writes. Others
 * reach private static helpers by reflection and check the YAML they produce or merge. The rest
 * write a catalog into a fresh temp config root, call Load and read it back through Resolve.
 * PrefabPlacementMetadata is used through static calls, so each of these tests calls Shutdown in a
 * finally block before deleting its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CyriVex.Modules.PieceRepeater;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Flags that find the private static helpers AppendGeneratedProfile and MergeYamlSections
        /// through GetMethod.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        [Fact]
        public void FirstStartGeneratesCatalogRefreshesAndHotReloadsIntoTheLineTool()
        {
            using HostRun run = new HostRun();
            // The catalog file is read only after two host frames have run.
            run.Run(":frames 2");
            string catalog = Path.Combine(run.ConfigDir, "CyriVex", "PrefabPlacement", "VanillaPieces.yml");

            string text = File.ReadAllText(catalog);
            Assert.StartsWith("# CyriVex Line Tool placement catalog.", text);
            // The generated YAML quotes each piece id and uses bare \n line endings, which is what
            // this exact match needs.
            Assert.Contains("\"wood_wall\":\n  ProfileType: EdgeChain\n  Enabled: true\n  Status: Ready", text);
            // The scan at startup and the console refresh both report the same five build pieces.
            Assert.Contains("Catalog scanned 5 build pieces; added 5 profiles", run.Output);
            Assert.Contains("Line Tool catalog: scanned 5 build pieces", run.Run("sonic_piece_catalog_refresh"));

            // Only the file on disk changes here; no command runs, so Resolve can only see Enabled
            // turn false if the catalog is reloaded from the file.
            File.WriteAllText(catalog, text.Replace("\"wood_wall\":\n  ProfileType: EdgeChain\n  Enabled: true",
                "\"wood_wall\":\n  ProfileType: EdgeChain\n  Enabled: false"));
            GameObject wall = ZNetScene.instance.GetPrefab("wood_wall");
            Stopwatch clock = Stopwatch.StartNew();
            // Polls every 50 ms for up to 10 s. If the reload never happens, the loop just ends
            // and the refusal assertion below fails.
            while (PrefabPlacementMetadata.Resolve("wood_wall", wall).Enabled && clock.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(50);
            }

            // Samples wood_wall with Mouse2, then places a waypoint. The disabled piece makes the
            // Line Tool refuse.
            string refused = run.Run("tool Line Tool", ":aim 7 1 6", ":key Mouse2", ":aim 0 0 10", ":key Mouse0");
            Assert.Contains("Line Tool: enable this piece and give it a Ready profile in VanillaPieces.yml", refused);
        }

        [Fact]
        public void GeometryDumpWritesOneRowPerBuildPieceAndRejectsExtraWords()
        {
            using HostRun run = new HostRun();
            run.Run(":frames 2");

            // The dump path is the rest of the printed line after its fixed prefix.
            string printed = run.Run("sonic_piece_geometry_dump");
            string path = printed.Split('\n').First(line => line.StartsWith("Piece geometry dump wrote 5 build-table pieces: "))
                .Substring("Piece geometry dump wrote 5 build-table pieces: ".Length).Trim();
            Assert.StartsWith(Path.Combine(run.ConfigDir, "CyriVex", "PrefabPlacement", "diagnostics", "piece-geometry-"), path);
            // The file starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
            string[] rows = File.ReadAllLines(path);
            // One header row plus one row for each of the five build-table pieces; wood_wall comes
            // last, at index 5.
            Assert.Equal(6, rows.Length);
            // Every row, including the header, has exactly 23 tab-separated fields.
            Assert.All(rows, row => Assert.Equal(23, row.Split('\t').Length));
            // Only the start of wood_wall's row is fixed, up to its join end 1,0,0; the remaining
            // fields are not checked.
            Assert.StartsWith("wood_wall\tWood wall\ttrue\tEdgeChain\tReady\tProjectedSnapEdges\tHigh\tX\t2\t-1,0,0\t1,0,0\t", rows[5]);

            // Any extra word gives the usage text, and no dump is written.
            string usage = run.Run("sonic_piece_geometry_dump extra");
            Assert.Contains("Usage: sonic_piece_geometry_dump", usage);
            Assert.DoesNotContain("Piece geometry dump wrote", usage);
        }

        /// <summary>Summary: ProfileType|Enabled|Status|MeasurementSource|ShapeAxis|JoinStart|JoinEnd|ShapeBottomOffset.</summary>
        [Theory]
        [InlineData("test_wall", 1f, 2f, 2f, 0.2f, "-1,0,0;1,0,0;-1,2,0;1,2,0", "EdgeChain|true|Ready|ProjectedSnapEdges|X|-1,0,0|1,0,0|0")]
        [InlineData("log_beam", 0.15f, 4f, 0.3f, 0.3f, "", "EdgeChain|true|Ready|IntactRendererBounds|X|-2,0,0|2,0,0|0")]
        [InlineData("short_snaps", 0.15f, 4f, 0.3f, 0.3f, "-1,0,0;1,0,0", "EdgeChain|false|NeedsReview|Uncertain|X|-2,0,0|2,0,0|0")]
        [InlineData("fence", 0.5f, 0.2f, 1f, 3f, "", "EdgeChain|true|Ready|IntactRendererBounds|Z|0,0,-1.5|0,0,1.5|0")]
        [InlineData("deck_floor", -0.05f, 2f, 0.1f, 2f, "", "EdgeChain|true|Ready|IntactRendererBounds|Z|0,0,-1|0,0,1|-0.1")]
        [InlineData("stone_pillar", 2f, 0.5f, 4f, 0.5f, "0,0,0;0,4,0", "GroundProp|true|Ready|GroundFootprint|Auto|||0")]
        [InlineData("plain_post", 1f, 0.2f, 2f, 0.2f, "0,0,0;0,2,0", "GroundProp|false|NeedsReview|Uncertain|Auto|||0")]
        [InlineData("crate", 0.5f, 1f, 1f, 1f, "", "GroundProp|true|Ready|GroundFootprint|Auto|||0")]
        [InlineData("iron_sconce", 0.15f, 0.3f, 0.3f, 0.3f, "", "GroundProp|false|NeedsReview|Uncertain|Auto|||0")]
        [InlineData("table", 0.4f, 2f, 0.8f, 1.6f, "", "GroundProp|false|NeedsReview|Uncertain|Auto|||0")]
        public void GeneratedProfileFollowsShapeNameAndSnapRules(string id, float centerY, float x, float y, float z, string snaps, string expected)
        {
            // Each snap string holds semicolon-separated x,y,z points, and an empty string gives
            // no snap points. For deck_floor, the box centre at -0.05 with height 0.1 puts its
            // bottom at -0.1, the expected ShapeBottomOffset. The log_beam box is 4 long on X, and
            // its expected joins are ±2, half that length.
            Vector3[] points = snaps.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ParseVector).ToArray();
            // The renderer box is centred at (0, centerY, 0), so centerY and the size set where
            // the bounds sit relative to the pivot.
            GameObject prefab = Prefab(id, new Vector3(0f, centerY, 0f), new Vector3(x, y, z), points);
            StringBuilder yaml = new StringBuilder();
            // The helper is static, so Invoke takes null as its target. It appends the piece's
            // generated section to the StringBuilder.
            typeof(PrefabPlacementMetadata).GetMethod("AppendGeneratedProfile", Private).Invoke(null, new object[] { yaml, id, prefab });

            // Keys come from indented lines that are not comments, with the value taken after the
            // first colon. Carriage returns are stripped first. ToDictionary throws on a duplicate
            // key, so a key written twice fails the test.
            Dictionary<string, string> keys = yaml.ToString().Replace("\r", "").Split('\n')
                .Where(line => line.StartsWith("  ") && !line.TrimStart().StartsWith("#"))
                .ToDictionary(line => line.Split(':')[0].Trim(), line => line.Substring(line.IndexOf(':') + 1).Trim());
            // The section header is the quoted id on its own line, preceded by a newline.
            Assert.Contains("\n\"" + id + "\":\n", yaml.ToString().Replace("\r", ""));
            string[] names = { "ProfileType", "Enabled", "Status", "MeasurementSource", "ShapeAxis", "JoinStart", "JoinEnd", "ShapeBottomOffset" };
            // A key that is absent becomes an empty field, which is why GroundProp rows end in
            // "Auto|||0" with no JoinStart or JoinEnd.
            Assert.Equal(expected, string.Join("|", names.Select(name => keys.TryGetValue(name, out string value) ? value : "")));
        }

        /// <summary>
        /// Per the cases, an empty primary takes the additions as they are. A section header
        /// matches regardless of case and quotes, so "A" joins a. A primary value always wins (K
        /// stays mine), and comments in the additions are dropped. A missing key is appended after
        /// a blank line. Runs of trailing blank lines shrink to one. A repeated section in the
        /// additions keeps its first K but still adds M. A nested Dimensions.X keeps the primary
        /// value.
        /// </summary>
        [Theory]
        [InlineData("", "\"a\":\n  K: 1\n", "\"a\":\n  K: 1\n")]
        [InlineData("# top\na:\n  K: mine\n  # note\n", "\"A\":\n  K: theirs\n  # dropped\n  L: 2\n", "# top\na:\n  K: mine\n  # note\n\n  L: 2\n")]
        [InlineData("a:\n  K: 1\n\n\n", "b:\n  K: 2\nb:\n  K: 3\n  M: 4\n", "a:\n  K: 1\n\nb:\n  K: 2\n  M: 4\n")]
        [InlineData("a:\n  Dimensions:\n    X: 1\n", "a:\n  Dimensions:\n    X: 9\n  Y: 1\n", "a:\n  Dimensions:\n    X: 1\n\n  Y: 1\n")]
        public void YamlMergeOnlyAddsMissingSectionsAndKeys(string primary, string additions, string expected)
        {
            // MergeYamlSections(primary, additions) returns the merged text, which is compared
            // directly with the expected string.
            object merged = typeof(PrefabPlacementMetadata).GetMethod("MergeYamlSections", Private).Invoke(null, new object[] { primary, additions });

            Assert.Equal(expected, merged);
        }

        [Fact]
        public void LoadInstallsDefaultCatalogAndMigratesLegacyProfiles()
        {
            // A unique temp root keeps each run's catalog files apart.
            string root = Path.Combine(Path.GetTempPath(), "cyrivex-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(root, "CyriVex", "PrefabPlacement");
            try
            {
                Directory.CreateDirectory(folder);
                // PieceProfiles.yml is the legacy catalog that Load migrates.
                File.WriteAllText(Path.Combine(folder, "PieceProfiles.yml"), "crate:\n  ProfileType: GroundProp\n  DefaultSpacing: 3\n");
                PrefabPlacementMetadata.Load(root, null);
                string text = File.ReadAllText(Path.Combine(folder, "VanillaPieces.yml"));
                Assert.StartsWith("# CyriVex Line Tool placement catalog.", text);
                // The legacy section ends up after the generated catalog, separated by a blank
                // line, and the legacy file is then removed.
                Assert.EndsWith("\n\ncrate:\n  ProfileType: GroundProp\n  DefaultSpacing: 3\n", text);
                Assert.False(File.Exists(Path.Combine(folder, "PieceProfiles.yml")));
                // DefaultSpacing 3 comes back from Resolve as Spacing 3.
                Assert.Equal(3f, PrefabPlacementMetadata.Resolve("crate", null).Spacing);

                // A second legacy file for a piece that is already in the catalog only adds what
                // is missing. The existing DefaultSpacing 3 beats 5, and ShapeYawOffset 15 is
                // added.
                File.WriteAllText(Path.Combine(folder, "PieceProfiles.yml"), "crate:\n  DefaultSpacing: 5\n  ShapeYawOffset: 15\n");
                PrefabPlacementMetadata.Load(root, null);
                ResolvedPrefabPlacement crate = PrefabPlacementMetadata.Resolve("crate", null);
                Assert.Equal(3f, crate.Spacing);
                Assert.Equal(15f, crate.YawOffset);
                Assert.False(File.Exists(Path.Combine(folder, "PieceProfiles.yml")));
            }
            finally
            {
                // Runs even when an assertion fails, so the static catalog is shut down before its
                // folder is deleted.
                PrefabPlacementMetadata.Shutdown();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The probe is a 2 x 2 x 0.2 wall standing on its pivot, without snap points. Summary:
        /// Axis|Spacing|Enabled|Status|ProfileType|CenterOffset|BottomOffset.
        /// </summary>
        [Theory]
        [InlineData("", "X|2.00|False|NeedsReview|EdgeChain|0.00,0.00,0.00|0.00")]
        [InlineData("\"probe\":\n  ProfileType: EdgeChain\n  Status: Ready\n  JoinStart: -1.2,0,0\n  JoinEnd: 1.2,0,0.1\n  ShapeBottomOffset: 0.25",
            "X|2.40|True|Ready|EdgeChain|0.00,0.00,0.05|0.25")]
        [InlineData("'PROBE':\n  ProfileType: edgechain\n  Status: Ready\n  ShapeAxis: Z\n  Enabled: no", "Z|0.20|False|NeedsReview|EdgeChain|0.00,0.00,0.00|0.00")]
        [InlineData("probe:\n  ProfileType: GroundProp\n  DefaultSpacing: 3\n  Enabled: maybe\n  Status: bogus\n  JoinStart: 0,0,-2\n  JoinEnd: 0,0,2",
            "Z|3.00|True|Ready|GroundProp|0.00,0.00,0.00|0.00")]
        [InlineData("probe:\n\tProfileType: GroundProp\n   DefaultSpacing: 5\n  # ShapeSpacing: 9\n  Dimensions:\n    BottomOffset: 0.5\n    Z: 4\n  ShapeSpacing: 1,5\n  Directions: ForwardBackward",
            "Z|0.20|True|NeedsReview|EdgeChain|0.00,0.00,0.00|-0.50")]
        [InlineData("probe:\n  ShapeSpacing: 1.5\n  ShapeCenterOffset: 0.5,0,0\n  ShapeAxis: Vertical", "Vertical|1.50|True|NeedsReview|EdgeChain|0.50,0.00,0.00|0.00")]
        public void ParserAndResolveReadTheRestrictedYaml(string yaml, string expected)
        {
            // In the first case the empty catalog has no probe section, so Resolve works from the
            // 2 x 2 x 0.2 box alone: axis X, spacing 2 and NeedsReview. In the second case the
            // joins at x -1.2 and 1.2 give spacing 2.40, and the z values 0 and 0.1 give a centre
            // z of 0.05.
            string root = Path.Combine(Path.GetTempPath(), "cyrivex-" + Guid.NewGuid().ToString("N"));
            string folder = Path.Combine(root, "CyriVex", "PrefabPlacement");
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "VanillaPieces.yml"), "# catalog\n" + yaml + "\n");
                PrefabPlacementMetadata.Load(root, null);
                // The probe box is centred one metre up, so its bottom rests on the pivot.
                ResolvedPrefabPlacement resolved = PrefabPlacementMetadata.Resolve("probe",
                    Prefab("probe", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f)));

                // In the tab-indented case neither GroundProp nor DefaultSpacing 5 shows in the
                // result (EdgeChain, 0.20), the comma decimal 1,5 is not taken as spacing, and
                // BottomOffset 0.5 under Dimensions comes back as -0.50.
                Assert.Equal(expected, string.Join("|", resolved.Axis, F(resolved.Spacing), resolved.Enabled, resolved.Status,
                    resolved.ProfileType, F(resolved.CenterOffset.x) + "," + F(resolved.CenterOffset.y) + "," + F(resolved.CenterOffset.z),
                    F(resolved.BottomOffset)));
            }
            finally
            {
                PrefabPlacementMetadata.Shutdown();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The invariant culture keeps the decimal point fixed whatever the machine's locale.
        /// </summary>
        private static string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private static Vector3 ParseVector(string text)
        {
            // The text must hold three comma-separated invariant numbers; fewer makes the indexing
            // below throw.
            float[] parts = text.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }

        /// <summary>An inactive piece prefab with one renderer box and the given snap points, as the host builds them.</summary>
        private static GameObject Prefab(string name, Vector3 center, Vector3 size, params Vector3[] snaps)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            // The bounds of this mesh are the piece's only renderer box.
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(center, size) };
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<Piece>();
            foreach (Vector3 point in snaps)
            {
                // Each snap point is a child named _snappoint. SetParent with false keeps
                // localPosition as the offset from the prefab.
                GameObject snap = new GameObject("_snappoint");
                snap.transform.SetParent(prefab.transform, false);
                snap.transform.localPosition = point;
            }

            return prefab;
        }
    }
}
