/*
 * Registers a console command that force-matures plants and hatches eggs inside a horizontal
 * circle, then reports what it did. HandleCommand first parses the centre and radius, then checks
 * that a world and local player exist. It then makes two passes, one over every loaded Plant and
 * one over every EggGrow. Each object is filtered by distance, network validity and ownership
 * before it is changed. Five counters record the outcome of each object and are combined into one
 * summary message, which is sent to both the console and the HUD.
 */
using System;
using System.Globalization;
using CyriVex.Config;
using UnityEngine;

namespace CyriVex.Modules.ForceGrow
{
    internal static class ForceGrowPlantsCommand
    {
        internal const string CommandName = "sonic_force_grow";

        private const float MaximumRadius = 50f;
        /// <summary>
        /// Guards Register so that repeated calls return before a second command with the same name
        /// is constructed.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }

            _registered = true;
            _ = new Terminal.ConsoleCommand(
                CommandName,
                "Instantly mature healthy plants and hatch single eggs in the selected radius. " +
                "Usage: sonic_force_grow x,z radius=<metres> <area>",
                HandleCommand);
        }

        private static void HandleCommand(Terminal.ConsoleEventArgs args)
        {
            // Bad arguments are reported before the world check, so a malformed command gets this
            // message even when no world is loaded.
            if (!TryReadCenter(args, out Vector3 center) ||
                !TryReadRadius(args, out float radius))
            {
                Notify(args.Context, "Force Grow could not read the Hoe area. Select Force Grow in the Infinity Hammer Hoe menu and click a target area.");
                return;
            }

            if (!ZNet.instance || !Player.m_localPlayer)
            {
                Notify(args.Context, "Force Grow requires a loaded world and local player.");
                return;
            }

            Plant[] plants = UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None);
            float radiusSquared = radius * radius;
            // Each object in range adds to at most one counter, except failures inside the try
            // blocks, which are counted before the loop moves on.
            int matured = 0, hatched = 0, skipped = 0, failed = 0, notUpdated = 0;

            foreach (Plant plant in plants)
            {
                if (plant == null || !InRadius(plant.transform.position, center, radiusSquared))
                {
                    continue;
                }

                var view = plant.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO() == null)
                {
                    notUpdated++;
                    continue;
                }
                // Health is updated before the status is read, so the Healthy check sees the
                // result of this call.
                plant.UpdateHealth(10.0);
                if (plant.GetStatus() != Plant.Status.Healthy)
                {
                    failed++;
                    continue;
                }

                if (plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0)
                {
                    notUpdated++;
                    continue;
                }

                // Ownership is claimed and then checked again, because claiming may not leave this
                // client as owner; objects still owned elsewhere count as not updated.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                if (!view.IsOwner())
                {
                    notUpdated++;
                    continue;
                }

                // The name is read before Grow runs, so the warning does not have to touch the
                // plant afterwards.
                string plantName = plant.name;
                try
                {
                    if (plant.Grow())
                    {
                        matured++;
                    }
                    else
                    {
                        notUpdated++;
                    }
                }
                catch (Exception exception)
                {
                    notUpdated++;
                    CyriVexPlugin.ModLogger?.LogWarning(
                        "Force Grow could not mature '" + plantName + "': " + exception.Message);
                }
            }

            EggGrow[] eggs = UnityEngine.Object.FindObjectsByType<EggGrow>(FindObjectsSortMode.None);
            foreach (EggGrow egg in eggs)
            {
                if (egg == null || !InRadius(egg.transform.position, center, radiusSquared))
                {
                    continue;
                }

                var view = egg.GetComponent<ZNetView>();
                var item = egg.GetComponent<ItemDrop>();
                if (view == null || !view.IsValid() || view.GetZDO() == null ||
                    item == null || item.m_itemData == null ||
                    egg.m_grownPrefab == null)
                {
                    notUpdated++;
                    continue;
                }

                // Stacks above one are counted as skipped. Only single eggs go on to ownership and
                // hatching, since one egg object would otherwise stand for several eggs.
                if (item.m_itemData.m_stack > 1)
                {
                    skipped++;
                    continue;
                }
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                if (!view.IsOwner())
                {
                    notUpdated++;
                    continue;
                }

                string eggName = egg.name;
                try
                {
                    GameObject grownObject = UnityEngine.Object.Instantiate(
                        egg.m_grownPrefab,
                        egg.transform.position,
                        egg.transform.rotation);
                    // A continue inside the try still skips the hatch effect and the destroy, so
                    // the egg stays in place.
                    if (!grownObject)
                    {
                        notUpdated++;
                        continue;
                    }

                    egg.m_hatchEffect?.Create(
                        egg.transform.position,
                        egg.transform.rotation,
                        null,
                        1f);

                    var grownCharacter = grownObject.GetComponent<Character>();
                    if (grownCharacter)
                    {
                        grownCharacter.SetTamed(egg.m_tamed);
                        // The creature's level comes from the egg item's quality, and its tamed
                        // state is copied from the egg.
                        grownCharacter.SetLevel(item.m_itemData.m_quality);
                    }

                    // The egg is destroyed only after the creature exists. If Instantiate throws,
                    // the egg is left in place and counted as not updated.
                    view.Destroy();
                    hatched++;
                }
                catch (Exception exception)
                {
                    notUpdated++;
                    CyriVexPlugin.ModLogger?.LogWarning(
                        "Force Grow could not hatch '" + eggName + "': " + exception.Message);
                }
            }

            // Only non-zero extras are appended. For example, 2 matured and 1 failed gives "Force
            // Grow: matured 2 plant(s), hatched 0 egg(s); 1 failed growth conditions."
            string result = "Force Grow: matured " + matured +
                " plant(s), hatched " + hatched + " egg(s)";
            if (failed > 0)
            {
                result += "; " + failed + " failed growth conditions";
            }
            if (skipped > 0)
            {
                result += "; " + skipped + " stacked egg(s) skipped";
            }
            if (notUpdated > 0)
            {
                result += "; " + notUpdated + " could not be updated";
            }

            Notify(args.Context, result + ".");
        }

        private static bool InRadius(
            Vector3 position,
            Vector3 center,
            float radiusSquared)
        {
            // Height is ignored. With a centre at (0,0) and a radius of 5 (squared 25), a position
            // (3, 10, 4) gives 9+16=25 and counts as inside.
            float dx = position.x - center.x;
            float dz = position.z - center.z;
            return dx * dx + dz * dz <= radiusSquared;
        }

        private static bool TryReadCenter(Terminal.ConsoleEventArgs args, out Vector3 center)
        {
            center = Vector3.zero;
            if (args == null || args.Length < 2)
            {
                return false;
            }

            // The argument must have exactly two parts. "12.5,-40" parses, while "12.5,-40,3" and
            // "12.5" fail.
            string[] pair = args[1].Split(',');
            return pair.Length == 2 &&
                TryCoordinate(pair[0], out float x) &&
                TryCoordinate(pair[1], out float z) &&
                SetCenter(x, z, out center);
        }

        /// <summary>
        /// Always returns true, so it can sit at the end of the &amp;&amp; chain and set the centre
        /// only after both parses succeed. The y value is unused because InRadius ignores it.
        /// </summary>
        private static bool SetCenter(float x, float z, out Vector3 center)
        {
            center = new Vector3(x, 0f, z);
            return true;
        }

        private static bool TryReadRadius(Terminal.ConsoleEventArgs args, out float radius)
        {
            // Falls back to 3 when the config entry is null.
            radius = PluginConfig.ForceGrowInitialRadius?.Value ?? 3f;
            if (args != null)
            {
                // Scans from the second parameter onward. The first radius= token that parses
                // wins, and unparseable ones are passed over.
                for (int i = 2; i < args.Length; i++)
                {
                    const string prefix = "radius=";
                    if (args[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                        TryCoordinate(args[i].Substring(prefix.Length), out float parsed))
                    {
                        radius = parsed;
                        break;
                    }
                }
            }

            // Clamping makes this method always succeed: radius=120 becomes 50 and radius=0
            // becomes 0.25.
            radius = Mathf.Clamp(radius, 0.25f, MaximumRadius);
            return true;
        }

        private static bool TryCoordinate(string value, out float result)
        {
            // The invariant culture makes "1.5" parse the same on every locale. NaN and infinities
            // are rejected even though float.TryParse accepts them.
            return float.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result) &&
                !float.IsNaN(result) &&
                !float.IsInfinity(result);
        }

        private static void Notify(Terminal context, string message)
        {
            // The console line is skipped when there is no context, but the HUD message still
            // appears if a local player exists.
            context?.AddString(message);
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
            }
        }
    }
}
