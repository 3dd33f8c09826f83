/*
 * Drives Precision Select, the three-corner box selector, through HostRun input lines, then checks
 * the rules beneath it directly. Those rules are SelectionVolume's box math,
 * ToolSessionCoordinator's single-owner rule and ToolActionGate's suppression checks. Lock arms
 * the tool and clicks the three corners. Each host test calls it before refining, picking up,
 * dismantling or deleting. The coordinator and gate keep static state, so the tests that use them
 * call Reset first and register FakeSession objects. Each FakeSession's Stops list records why it
 * was ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriVex.Core;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    /// <summary>
    /// Precision Select (jobs J2-J9) driven through the host as a user would, then the rules the
    /// jobs rest on: the oriented box math, the one-owner session coordinator and the action gate.
    /// </summary>
    public class PrecisionSelectTests
    {
        /// <summary>In front of the three walls, C on the first wall's face for height.</summary>
        private static readonly string[] WallBox = { "3 0 7", "12 0 7", "4.5 1.5 5.9" };
        /// <summary>Flat on the ground around the three walls (0.1 m padding gives it height).</summary>
        private static readonly string[] FlatBox = { "4 0 5", "10 0 5", "4 0 7" };
        /// <summary>Flat, from the three walls back to the wall inside the other player's ward.</summary>
        private static readonly string[] WardWallBox = { "3 0 5", "22 0 5", "3 0 17" };
        /// <summary>
        /// A box holding no piece, for the empty pick-up case.
        /// </summary>
        private static readonly string[] EmptyBox = { "-2 0 3", "2 0 3", "-2 0 4" };

        /// <summary>
        /// The log colour of box edges and of pieces selected by the box itself.
        /// </summary>
        private const string BaseColor = "(0.25, 0.85, 1.00)";

        /// <summary>
        /// Arms the tool, then aims and left-clicks each corner in order A, B, C, and returns the
        /// log of the whole sequence.
        /// </summary>
        private static string Lock(HostRun run, string[] corners)
        {
            var lines = new List<string> { "tool Precision Select" };
            foreach (string corner in corners)
            {
                lines.Add(":aim " + corner);
                lines.Add(":key Mouse0");
            }

            return run.Run(lines.ToArray());
        }

        [Theory]
        [InlineData("tool Precision Select")]
        [InlineData("sonic_precision_pipette")]
        public void ArmingAsksForCornerAAndEndsTheLineTool(string command)
        {
            using var run = new HostRun();
            run.Run("tool Line Tool");

            // Either command arms Precision Select and must end an active Line Tool.
            string armed = run.Run(command, ":hud");

            Assert.Contains("[Line Tool] Deactivated", armed);
            Assert.Contains("[HUD] Click LMB — set Corner A", armed);
            // :set changes a config value while running. With the pipette disabled, its console
            // command is ignored.
            run.Run(":set PrecisionAreaPipette.Enabled false");
            Assert.Contains("Precision Area Pipette disabled; ignored.", run.Run("sonic_precision_pipette"));
        }

        /// <summary>
        /// Each extent gets 0.1 m of padding per side, in width × depth × height order. The wall
        /// box is 9 + 0.2 wide, 7 − 5.9 + 0.2 = 1.3 deep and 1.5 + 0.2 high. The flat box is 6.2 ×
        /// 2.2 × 0.2.
        /// </summary>
        [Theory]
        [InlineData(new[] { "3 0 7", "12 0 7", "4.5 1.5 5.9" }, "3 selected  ·  9.2 × 1.3 × 1.7 m")]
        [InlineData(new[] { "4 0 5", "10 0 5", "4 0 7" }, "3 selected  ·  6.2 × 2.2 × 0.2 m")]
        public void ThreeCornersSelectThePiecesInTheBox(string[] corners, string hud)
        {
            using var run = new HostRun();
            // A click at (0, 10, 10) hits nothing, so no corner is set.
            string missed = run.Run("tool Precision Select", ":aim 0 10 10", ":key Mouse0");
            Assert.DoesNotContain("Corner A =", missed);

            string locked = Lock(run, corners);

            Assert.Contains("[HUD] " + hud, locked);
            Assert.Contains("selected = 3 /", locked);
            // A fourth click after locking sets no new corner and only repeats the locked hint.
            string click = run.Run(":key Mouse0");
            Assert.Contains("[HUD] Locked — Home resets corners, Esc cancels", click);
            Assert.DoesNotContain("Corner A =", click);
        }

        [Fact]
        public void RefineAddsAndExcludesSinglePiecesThenResets()
        {
            using var run = new HostRun();
            Lock(run, WallBox);

            // LeftAlt+LMB on the piece at (−3, 1, 6), outside the box, adds it. LeftAlt+MMB on the
            // wall at (7, 1, 5.9) then excludes one, so the count returns to 3 with +1/−1.
            Assert.Contains("4 selected  (+1 / −0)", run.Run(":aim -3 1 6", ":key LeftAlt+Mouse0"));
            Assert.Contains("3 selected  (+1 / −1)", run.Run(":aim 7 1 5.9", ":key LeftAlt+Mouse2"));
            // Backspace drops both refinements, and the HUD returns to the plain box count with
            // its size.
            Assert.Contains("[HUD] 3 selected  ·", run.Run(":key Backspace"));
            // Home clears the corners but keeps the added and excluded pieces.
            Assert.Contains("corners reset (refinements kept)", run.Run(":key Home"));
        }

        [Fact]
        public void EscapeCancelsASelectionWithoutThePauseMenuAndOpensItWhenNothingIsSelected()
        {
            using var run = new HostRun();
            Lock(run, WallBox);

            // With a selection, Escape cancels it and rearms for Corner A instead of opening the
            // pause menu.
            string cancel = run.Run(":key Escape", ":hud");

            Assert.Contains("selection cancelled", cancel);
            Assert.Contains("[HUD] Click LMB — set Corner A", cancel);
            Assert.False(Menu.IsVisible());
            // Once a few frames pass, Escape with nothing selected opens the pause menu.
            run.Run(":frames 5", ":key Escape");
            Assert.True(Menu.IsVisible());
        }

        [Theory]
        [InlineData(false, ":key LeftShift+Mouse2", "Handed off 3 object(s)")]
        [InlineData(false, "sonic_precision_pipette_pickup", "Handed off 3 object(s)")]
        [InlineData(true, ":key LeftShift+Mouse2", "[HUD] Nothing selected to pick up.")]
        public void PickUpHandsTheSelectionToInfinityHammerAndDisarms(bool empty, string input, string expected)
        {
            using var run = new HostRun();
            Lock(run, empty ? EmptyBox : WallBox);

            // The key and the console command both hand the selection off.
            string picked = run.Run(input, ":hud");

            Assert.Contains(expected, picked);
            Assert.Equal(!empty, picked.Contains("Handed 3 object(s) to the hammer."));
            // After a hand-off the tool disarms, so the pipette HUD line appears only in the empty
            // case, where the tool stays armed.
            Assert.Equal(empty, picked.Contains("[HUD] Precision Area Pipette"));
        }

        [Fact]
        public void DismantleDropsResourcesRecordsOneUndoStepAndRespectsTheWard()
        {
            using var run = new HostRun();
            Lock(run, WardWallBox);

            // LeftControl+Delete dismantles the selection, and :world then lists what remains.
            string removed = run.Run(":key LeftControl+Delete", ":world");

            // Each of the three removed walls drops 2 Wood, and the ward-denied wall drops
            // nothing.
            Assert.Equal(3, CountOf(removed, "Dropped 2 Wood from wood_wall"));
            Assert.Contains("Removal skip wood_wall(Clone): ward denied", removed);
            Assert.Contains("Dismantle requested 3 (skipped 1); undo available", removed);
            // The whole dismantle is recorded as a single undo step.
            Assert.Equal(1, CountOf(removed, "Undo step"));
            // The ward-denied wall stays, so the undo step holds only the three removed.
            Assert.Contains("Undo step 1: removed 3, spawned 3", removed);
            // Only the ward-protected wall at (20, 0, 16) is left in the listing.
            Assert.Equal(1, CountOf(removed, "wood_wall ("));
            Assert.Contains("wood_wall (20.00, 0.00, 16.00)", removed);
        }

        [Fact]
        public void PermanentDeleteRemovesWithoutDropsAndSkipsPortalAndWard()
        {
            using var run = new HostRun();
            // A wide box reaching the portal, the ward and the pieces behind them.
            Lock(run, new[] { "-12 0 5", "22 0 5", "3 0 21" });

            // LeftShift+Delete removes pieces permanently, without dropping resources.
            string removed = run.Run(":key LeftShift+Delete", ":world");

            Assert.Contains("Delete requested 5 (skipped 3)", removed);
            Assert.Contains("Removal skip portal_wood(Clone): portal", removed);
            Assert.Contains("Removal skip guard_stone(Clone): ward denied", removed);
            Assert.DoesNotContain("Dropped", removed);
            // The tail after the last HUD line is the :world listing.
            string world = removed.Substring(removed.LastIndexOf("[HUD]", StringComparison.Ordinal));
            // Of the five names, only the skipped kinds remain. Sorting makes the comparison
            // independent of listing order.
            Assert.Equal(new[] { "guard_stone", "portal_wood", "wood_wall" },
                new[] { "wood_floor", "wood_pole", "portal_wood", "guard_stone", "wood_wall" }.Where(world.Contains).OrderBy(n => n));
        }

        [Fact]
        public void PreviewDrawsBoxMarkersAndHighlightsUntilCancelled()
        {
            using var run = new HostRun();
            Lock(run, WallBox);

            // Adds the piece at (−3, 1, 6) and excludes the wall at (7, 1, 5.9), then aims at
            // empty space so no hover highlight is drawn.
            string shown = run.Run(":aim -3 1 6", ":key LeftAlt+Mouse0", ":aim 7 1 5.9", ":key LeftAlt+Mouse2", ":aim 0 10 10", ":hud");

            // x12: the box draws its twelve edges in BaseColor.
            Assert.Contains("[Line] Edge " + BaseColor + " x12", shown);
            Assert.Contains("[Line] CornerA (0.20, 1.00, 0.45) x3", shown);
            Assert.Contains("[Line] CornerC (1.00, 0.45, 0.85) x3", shown);
            // Two walls stay selected by the box alone. The added piece and the excluded wall each
            // draw in their own colour.
            Assert.Contains("[Line] Highlight_wood_wall(Clone) " + BaseColor + " x2", shown);
            Assert.Contains("[Line] Highlight_wood_pole(Clone) (0.20, 1.00, 0.45) x1", shown);
            Assert.Contains("[Line] Highlight_wood_wall(Clone) (1.00, 0.30, 0.25) x1", shown);
            // Aiming at the wall at (5, 1, 5.9) adds a hover highlight.
            Assert.Contains("[Line] Highlight_wood_wall(Clone) (1.00, 1.00, 1.00) x1", run.Run(":aim 5 1 5.9", ":hud"));
            // With Preview.ShowBox false, the edges are gone after one frame.
            Assert.DoesNotContain("[Line] Edge", run.Run(":set Preview.ShowBox false", ":frames 1", ":hud"));
            string cancelled = run.Run(":key Escape", ":hud");
            // Only the log after the last HUD line is checked, because frames earlier in the same
            // output still drew highlights.
            Assert.DoesNotContain("[Line] Highlight", cancelled.Substring(cancelled.LastIndexOf("[HUD]", StringComparison.Ordinal)));
        }

        private static int CountOf(string text, string part)
        {
            // Split returns one more part than there are occurrences, so 'a-b-c' split on '-'
            // gives 3 parts and a count of 2.
            return text.Split(part).Length - 1;
        }

        /// <summary>
        /// In the first row, A→B is (3, 4), so the width is 5 and the yaw is 0.9273 rad, whose
        /// tangent is 4/3. C at (−4, ·, 3) lies 3·0.6 + 4·0.8 = 5 m off the line, giving a depth of
        /// 5, and its y of 2 gives the height. In the second row C lies on the −z side, so the
        /// origin moves to z = −3 while the depth stays positive at 3.
        /// </summary>
        [Theory]
        // A→B sets yaw and width; C's side of the A→B line sets where the depth runs.
        [InlineData(0f, 0f, 0f, 3f, 0f, 4f, -4f, 2f, 3f, 0.9273f, 5f, 2f, 5f, 0f, 0f)]
        [InlineData(0f, 0f, 0f, 4f, 0f, 0f, 1f, 0f, -3f, 0f, 4f, 0.0001f, 3f, 0f, -3f)]
        // A and B on one spot: yaw 0 and the smallest width; height spans all three points.
        [InlineData(1f, 2f, 1f, 1f, -1f, 1f, 1f, 0f, 3f, 0f, 0.0001f, 3f, 2f, 1f, 1f)]
        public void OrientedBoxTakesYawFromAToBAndDepthAndHeightFromC(
            float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz,
            float yaw, float extX, float extY, float extZ, float originX, float originZ)
        {
            SelectionVolume v = SelectionVolume.FromThreePoints(ax, ay, az, bx, by, bz, cx, cy, cz);

            Assert.Equal(new[] { yaw, extX, extY, extZ, originX, originZ },
                new[] { v.Yaw, v.ExtX, v.ExtY, v.ExtZ, v.OriginX, v.OriginZ }, new Near());
            // The box floor is the lowest y of the three points.
            Assert.Equal(Math.Min(ay, Math.Min(by, cy)), v.OriginY);
        }

        /// <summary>
        /// In box axes u = (x + z)/√2 and v = (z − x)/√2, the point (0.742, 0.672) has u = 1 and v
        /// ≈ −0.05. That is 0.05 m outside the depth range, and within it once the box is padded by
        /// 0.1. The point (1.8, 0.2) has v ≈ −1.13 and stays outside. A y of 1.5 lies above the 1 m
        /// height.
        /// </summary>
        [Theory]
        [InlineData(1.5f, 0.5f, 1.5f, 0f, true)]
        [InlineData(0f, 0f, 0f, 0f, true)]
        [InlineData(1.8f, 0.5f, 0.2f, 0f, false)]
        [InlineData(0.5f, 1.5f, 1.5f, 0f, false)]
        // A flat box on the ground misses a piece a hair below it until padded.
        [InlineData(0.5f, -0.00001f, 1.5f, 0f, false)]
        [InlineData(0.5f, -0.00001f, 1.5f, 0.1f, true)]
        [InlineData(0.742f, 0.5f, 0.672f, 0f, false)]
        [InlineData(0.742f, 0.5f, 0.672f, 0.1f, true)]
        public void ContainmentFollowsTheRotatedBoxAndItsPadding(float x, float y, float z, float padding, bool inside)
        {
            // A 45° box 2√2 long, 1 high and √2 deep from A (0,0,0) toward B (2,0,2).
            SelectionVolume v = SelectionVolume.FromThreePoints(0f, 0f, 0f, 2f, 1f, 2f, -1f, 0f, 1f).Expanded(padding);

            Assert.Equal(inside, v.Contains(x, y, z));
        }

        [Fact]
        public void OneSessionOwnsInputAndIsStoppedWhenAnotherTakesIt()
        {
            using var run = new HostRun();
            // Clears registrations and the owner left behind by earlier tests.
            ToolSessionCoordinator.Reset();
            var line = new FakeSession("line-tool");
            var precision = new FakeSession("precision-select");
            ToolSessionCoordinator.Register(line);
            ToolSessionCoordinator.Register(precision);

            // Only a registered session may take ownership.
            Assert.False(ToolSessionCoordinator.Acquire(new FakeSession("unregistered")));
            Assert.True(ToolSessionCoordinator.Acquire(line));
            // FakeSession suppresses every action by default, but the coordinator applies it only
            // to the local player.
            Assert.True(ToolSessionCoordinator.ShouldSuppress(ToolPlayerAction.Remove, Player.m_localPlayer));
            Assert.False(ToolSessionCoordinator.ShouldSuppress(ToolPlayerAction.Remove, new GameObject("Other").AddComponent<Player>()));
            // Taking ownership stops the previous owner with a reason naming the new session.
            Assert.True(ToolSessionCoordinator.Acquire(precision));
            Assert.Equal(new[] { "replaced-by-precision-select" }, line.Stops);
            // Releasing clears the owner without stopping the released session.
            ToolSessionCoordinator.Release(precision);
            Assert.Null(ToolSessionCoordinator.Owner);
            Assert.Empty(precision.Stops);
            ToolSessionCoordinator.Acquire(precision);
            // A second registration under the same id stops the first with 'session-replaced', and
            // the old object can no longer acquire.
            ToolSessionCoordinator.Register(new FakeSession("precision-select"));
            Assert.Equal(new[] { "session-replaced" }, precision.Stops);
            Assert.False(ToolSessionCoordinator.Acquire(precision));
        }

        [Fact]
        public void GateAsksTheOwningSessionThenClaimsOnlyForTheLocalPlayer()
        {
            using var run = new HostRun();
            ToolSessionCoordinator.Reset();
            ToolActionGate.Reset();
            Player local = Player.m_localPlayer;
            var owner = new FakeSession("precision-select") { Suppress = ToolPlayerAction.PauseMenu };
            ToolSessionCoordinator.Register(owner);
            ToolSessionCoordinator.Acquire(owner);
            // The throwing claim must not make the check throw: the Remove check below still
            // returns true.
            ToolActionGate.RegisterClaim(ToolPlayerAction.Remove, "broken", _ => throw new InvalidOperationException());
            ToolActionGate.RegisterClaim(ToolPlayerAction.Remove, "sample", _ => false);
            ToolActionGate.RegisterClaim(ToolPlayerAction.Remove, "sample", p => p == local);

            // The owner suppresses only PauseMenu, Remove is suppressed through the claim
            // registered for the local player, and Attack by neither.
            Assert.True(ToolActionGate.ShouldSuppress(ToolPlayerAction.PauseMenu, local));
            Assert.True(ToolActionGate.ShouldSuppress(ToolPlayerAction.Remove, local));
            Assert.False(ToolActionGate.ShouldSuppress(ToolPlayerAction.Attack, local));
            // Neither the owner nor the claims suppress actions for any other player.
            Assert.False(ToolActionGate.ShouldSuppress(ToolPlayerAction.PauseMenu, new GameObject("Other").AddComponent<Player>()));
            // An inactive owner no longer suppresses its action.
            owner.Active = false;
            Assert.False(ToolActionGate.ShouldSuppress(ToolPlayerAction.PauseMenu, local));
            // Removing the 'sample' claims leaves nothing that suppresses Remove.
            ToolActionGate.UnregisterClaims("sample");
            Assert.False(ToolActionGate.ShouldSuppress(ToolPlayerAction.Remove, local));
            // A blank claim id is rejected.
            Assert.Throws<ArgumentException>(() => ToolActionGate.RegisterClaim(ToolPlayerAction.Remove, " ", _ => true));
        }

        /// <summary>
        /// Records each StopSession reason in Stops. With Suppress left null it suppresses every
        /// action; otherwise it suppresses only that one.
        /// </summary>
        private sealed class FakeSession : IToolSession
        {
            internal FakeSession(string id)
            {
                SessionId = id;
            }

            internal List<string> Stops { get; } = new List<string>();
            internal bool Active { get; set; } = true;
            internal ToolPlayerAction? Suppress { get; set; }

            public string SessionId { get; }
            public bool IsSessionActive => Active;

            public void StopSession(string reason) => Stops.Add(reason);

            public bool ShouldSuppressPlayerAction(ToolPlayerAction action, Player player) => Suppress == null || Suppress == action;
        }

        /// <summary>
        /// Floats are equal within 1e-3. The constant hash sends every pair to Equals.
        /// </summary>
        private sealed class Near : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3f;

            public int GetHashCode(float value) => 0;
        }
    }
}
