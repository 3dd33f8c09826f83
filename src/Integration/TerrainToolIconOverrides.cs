/*
 * Replaces the build-menu icons of terrain tool pieces created by the InfinityHammer assembly,
 * when that assembly is loaded. TryInstall finds its static ToolMenuPieces.Get(PieceTable, Tool)
 * by reflection and attaches AfterToolPieceCreated as a Harmony postfix, so every Piece that Get
 * returns passes through here. On that pass EnsureSprites lazily cuts eight surface icons from an
 * embedded 3×3 atlas and builds a Lower Terrain icon by turning the game's Raise icon 180 degrees.
 * The postfix then swaps in the icon whose tool name matches the piece's object name. Static flags
 * stop patching, atlas loading and the Raise lookup from repeating, and Reset clears the part of
 * that state tied to one plugin instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CyriVex.Integration
{
    internal static class TerrainToolIconOverrides
    {
        private const string AtlasResource = "CyriVex.terrain-surface-atlas.png";

        /// <summary>
        /// Array order is atlas order: index i is cut from row i / 3 and column i % 3, counting
        /// rows from the top, so reordering this array moves icons between tools. The eight names
        /// fill eight of the nine cells.
        /// </summary>
        private static readonly string[] SurfaceToolNames =
        {
            "Grass Path", "Grass Patches Path", "Dark Grass Path", "Dirt Path",
            "Cultivated Path", "Paved Path", "Mossy Paved Path", "Dark Paved Path"
        };

        private static readonly HashSet<string> LoggedOverrides = new HashSet<string>(StringComparer.Ordinal);
        private static Sprite[] _surfaceSprites;
        private static Sprite _lowerSprite;
        /// <summary>
        /// Set only once a Raise icon has been found, so the lookup repeats for each created piece
        /// until the icon exists, and then stops even if rotating it returned null.
        /// </summary>
        private static bool _lowerIconAttempted;
        /// <summary>
        /// Reset does not clear this, so a failed atlas load is not retried.
        /// </summary>
        private static bool _loadFailed;
        /// <summary>
        /// Stops Get from being patched twice; Reset clears it so a later Harmony instance can
        /// patch again.
        /// </summary>
        private static bool _ihPatchInstalled;

        internal static void TryInstall(Harmony harmony)
        {
            if (_ihPatchInstalled || harmony == null)
                return;

            try
            {
                // The assembly name comparison ignores case; if the assembly or either type is
                // absent, the method returns quietly, unlike the missing-method case below, which
                // warns.
                var ih = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, "InfinityHammer", StringComparison.OrdinalIgnoreCase));
                var toolMenu = ih?.GetType("InfinityHammer.ToolMenuPieces", false);
                var ihTool = ih?.GetType("InfinityHammer.Tool", false);
                if (toolMenu == null || ihTool == null)
                    return;

                // The parameter types must be exactly (PieceTable, Tool) to pick this overload.
                var method = toolMenu.GetMethod("Get",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(PieceTable), ihTool }, null);
                if (method == null)
                {
                    CyriVexPlugin.ModLogger?.LogWarning("Could not find Infinity Hammer's tool icon creation method.");
                    return;
                }

                // Harmony hands Get's return value to the postfix through its parameter named
                // __result.
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(TerrainToolIconOverrides), nameof(AfterToolPieceCreated)));
                // Set only after Patch succeeds, so a failed attempt can be retried by a later
                // call.
                _ihPatchInstalled = true;
                CyriVexPlugin.ModLogger?.LogInfo("Installed Infinity Hammer terrain icon override.");
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("Could not install Infinity Hammer terrain icon override: " + e.Message);
            }
        }

        /// <summary>
        /// Receives Get's return value as object and only acts when it is a Piece.
        /// </summary>
        private static void AfterToolPieceCreated(object __result)
        {
            var piece = __result as Piece;
            if (piece == null)
                return;

            // Sprites are built here rather than in TryInstall, so the Raise lookup is retried on
            // each created piece until it succeeds.
            EnsureSprites();

            string objectName = piece.gameObject.name;
            // Lower Terrain is handled apart from the surface list because its icon comes from the
            // rotated Raise icon, not the atlas. It keeps Get's own icon when none could be built.
            if (objectName == "_IH_Tool_Lower Terrain")
            {
                if (_lowerSprite != null)
                {
                    piece.m_icon = _lowerSprite;
                    LogOverride(objectName);
                }
                return;
            }

            if (_surfaceSprites == null)
                return;

            // Compares "_IH_Tool_" plus each name. For example, "_IH_Tool_Dirt Path" hits index 3
            // and gets the sprite from row 1, column 0. Names not in the list keep their icon.
            for (int i = 0; i < SurfaceToolNames.Length; i++)
            {
                if (objectName == "_IH_Tool_" + SurfaceToolNames[i])
                {
                    piece.m_icon = _surfaceSprites[i];
                    LogOverride(objectName);
                    return;
                }
            }
        }

        /// <summary>
        /// Teardown unpatches Get, so a later plugin instance must patch, find the Raise icon and log afresh.
        /// </summary>
        internal static void Reset()
        {
            // Leaves _surfaceSprites and _loadFailed untouched, so the atlas is built at most once
            // while the Raise-based icon is found again.
            _ihPatchInstalled = false;
            _lowerSprite = null;
            _lowerIconAttempted = false;
            LoggedOverrides.Clear();
        }

        private static void LogOverride(string objectName)
        {
            // HashSet.Add returns false for a repeat, so each object name is logged once until
            // Reset.
            if (LoggedOverrides.Add(objectName))
                CyriVexPlugin.ModLogger?.LogInfo("Applied custom icon to " + objectName + ".");
        }

        private static void EnsureSprites()
        {
            // Success leaves _surfaceSprites non-null and failure sets _loadFailed, so this block
            // runs at most once.
            if (_surfaceSprites == null && !_loadFailed)
            {
                try
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AtlasResource))
                    {
                        if (stream == null)
                            throw new InvalidOperationException("Embedded terrain icon atlas is missing.");
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        // Jotunn's AssetUtils.LoadImage decodes the PNG bytes into a Texture2D. A
                        // null result is turned into a load failure through the catch below.
                        var atlas = AssetUtils.LoadImage(bytes);
                        if (atlas == null)
                            throw new InvalidOperationException("Terrain icon atlas could not be decoded.");
                        atlas.name = "CyriVexTerrainIconAtlas";
                        atlas.filterMode = FilterMode.Bilinear;
                        atlas.wrapMode = TextureWrapMode.Clamp;

                        // The atlas is read as a 3×3 grid, and integer division drops remainders.
                        // For example, a 385-pixel-wide atlas still gives 128-pixel cells.
                        int cell = atlas.width / 3;
                        int cellHeight = atlas.height / 3;
                        _surfaceSprites = new Sprite[SurfaceToolNames.Length];
                        for (int i = 0; i < _surfaceSprites.Length; i++)
                        {
                            int row = i / 3;
                            int column = i % 3;
                            // Unity texture coordinates start at the bottom-left, so row 0 is
                            // taken from the top. With a 384-pixel-high atlas, row 0 starts at y =
                            // 256 and row 2 at y = 0.
                            var rect = new Rect(column * cell, atlas.height - (row + 1) * cellHeight, cell, cellHeight);
                            // Using the cell width as pixels-per-unit makes each sprite one world
                            // unit wide.
                            _surfaceSprites[i] = Sprite.Create(atlas, rect, new Vector2(0.5f, 0.5f), cell);
                            _surfaceSprites[i].name = "CyriVex_" + SurfaceToolNames[i].Replace(" ", "_");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including the two thrown above, disables the surface icons,
                    // but Lower Terrain is still tried below.
                    _loadFailed = true;
                    CyriVexPlugin.ModLogger?.LogWarning("Terrain tool icon override unavailable: " + e.Message);
                }
            }

            if (_lowerSprite == null && !_lowerIconAttempted)
            {
                Sprite raiseIcon = FindRaiseIcon();
                if (raiseIcon != null)
                {
                    _lowerIconAttempted = true;
                    _lowerSprite = Rotate180(raiseIcon);
                }
            }
        }

        /// <summary>
        /// Looks for the Raise icon in three places, in order: the "raise" prefab's Piece icon,
        /// then that prefab's first ItemDrop icon, then a status effect named "raise" in ObjectDB.
        /// Returns null when none is found, for example while ZNetScene and ObjectDB do not exist
        /// yet.
        /// </summary>
        private static Sprite FindRaiseIcon()
        {
            if (ZNetScene.instance != null)
            {
                // Prefabs are keyed by the stable hash of their name.
                var raisePrefab = ZNetScene.instance.GetPrefab("raise".GetStableHashCode());
                Sprite sprite = null;
                if (raisePrefab != null)
                {
                    var piece = raisePrefab.GetComponent<Piece>();
                    if (piece != null)
                        sprite = piece.m_icon;
                }
                if (sprite == null)
                {
                    var itemDrop = raisePrefab != null ? raisePrefab.GetComponent<ItemDrop>() : null;
                    if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                        sprite = itemDrop.m_itemData.m_shared.m_icons.FirstOrDefault();
                }
                if (sprite != null)
                    return sprite;
            }
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null)
            {
                // This match ignores case, unlike the prefab lookup, which hashes the exact string
                // "raise".
                var status = ObjectDB.instance.m_StatusEffects.FirstOrDefault(candidate => string.Equals(candidate.name, "raise", StringComparison.OrdinalIgnoreCase));
                if (status != null)
                    return status.m_icon;
            }
            return null;
        }

        /// <summary>
        /// Draws the sprite's region of its texture into a new readable texture, flipped on both
        /// axes, and wraps that in a sprite. Returns null and logs on any exception.
        /// </summary>
        private static Sprite Rotate180(Sprite source)
        {
            try
            {
                var rect = source.textureRect;
                int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                var rendered = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                var previous = RenderTexture.active;
                // Blit samples the source at uv·scale + offset. A negative scale with the offset
                // at the rect's max corner flips both axes: destination (0,0) reads (xMax, yMax)
                // and destination (1,1) reads (xMin, yMin), which is a 180-degree turn of just
                // that region.
                Graphics.Blit(source.texture, rendered,
                    new Vector2(-rect.width / source.texture.width, -rect.height / source.texture.height),
                    new Vector2(rect.xMax / source.texture.width, rect.yMax / source.texture.height));
                // ReadPixels copies from the active render target, so the temporary texture is
                // made active first and the previous target is restored afterwards.
                RenderTexture.active = rendered;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply(false, false);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rendered);
                copy.name = "CyriVexLowerTerrainIcon";
                // Keeping the source's pixels-per-unit gives the new sprite the same size as the
                // Raise icon.
                return Sprite.Create(copy, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("Could not rotate IH Raise icon: " + e.Message);
                return null;
            }
        }
    }
}
