/*
 * Builds a small game world from an empty engine in one Build call, and Aim turns the camera
 * afterwards. Build first creates the inactive root that every Prefab call parents to, then the
 * singleton components, camera and terrain. After that come item prefabs (registered in ObjectDB),
 * piece and prop prefabs (registered in ZNetScene), the hammer's piece table, the placed copies
 * made through Spawn, and finally the local player. Items are made before pieces because each
 * piece's requirement reads the item's ItemDrop. Spawn calls come only after every prefab they use
 * has been added to the scene's prefab list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriVex.Host
{
    /// <summary>
    /// The small world the host plays the game in: flat terrain, the local player holding the hammer,
    /// the game's singletons, the prefabs the tools need and a few of them placed at known positions.
    /// </summary>
    internal static class HostWorld
    {
        /// <summary>The creator id of the ward that belongs to someone else.</summary>
        internal const long OtherPlayerId = 99L;

        /// <summary>Where the camera sits; `:aim` only turns it.</summary>
        internal static readonly Vector3 CameraPosition = new Vector3(0f, 2f, 0f);

        /// <summary>
        /// Parent of every prefab. It is set at the top of Build, so a Prefab call made before
        /// Build would leave the new prefab at the scene root and active.
        /// </summary>
        private static Transform _prefabRoot;

        /// <summary>
        /// Builds everything from an empty engine. Prefabs live under an inactive root, as assets do, so
        /// only their live copies wake up and join the network.
        /// </summary>
        internal static Player Build()
        {
            // Deactivated before any prefab is parented to it, so everything under it is inactive
            // in the hierarchy and only spawned copies run.
            GameObject root = new GameObject("_Prefabs");
            root.SetActive(false);
            _prefabRoot = root.transform;

            // One active object carries all the game's singleton components.
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            ZNetScene scene = game.AddComponent<ZNetScene>();
            ObjectDB db = game.AddComponent<ObjectDB>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<Hud>();
            game.AddComponent<Menu>();
            game.AddComponent<KeyHints>();
            game.AddComponent<MessageHud>();
            game.AddComponent<Console>();
            // The camera keeps CameraPosition as its position, and Aim only changes its rotation.
            new GameObject("Main Camera").AddComponent<GameCamera>().transform.position = CameraPosition;

            GameObject terrain = new GameObject("Terrain");
            terrain.layer = LayerMask.NameToLayer("terrain");
            terrain.AddComponent<Heightmap>();
            // Center -0.5 with height 1 puts the top face at y = 0, so pieces spawned at y = 0
            // stand on it. The 400 m width covers every spawn point below, which all lie within 25
            // of the origin.
            AddBox(terrain, new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));

            GameObject wood = Item(db, "Wood");
            GameObject stone = Item(db, "Stone");
            // Box center y = 1 with height 2 spans y 0 to 2 above the pivot. The snap points sit
            // at its four corners, x = ±1 being half the 2 m width.
            GameObject wall = BuildPiece(scene, "wood_wall", "Wood wall", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f), wood, 2);
            Snap(wall, new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f));
            GameObject floor = BuildPiece(scene, "wood_floor", "Wood floor 2x2", new Vector3(0f, 0.05f, 0f), new Vector3(2f, 0.1f, 2f), wood, 2);
            Snap(floor, new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f));
            // The pole snaps only at its bottom and top ends.
            GameObject pole = BuildPiece(scene, "wood_pole", "Wood pole", new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f), wood, 1);
            Snap(pole, Vector3.zero, new Vector3(0f, 2f, 0f));
            GameObject ward = BuildPiece(scene, "guard_stone", "Ward", new Vector3(0f, 0.75f, 0f), new Vector3(0.6f, 1.5f, 0.6f), stone, 5);
            // The ward covers a radius of 6 around its pivot; the placed ward and wall further
            // down fall within it.
            ward.AddComponent<PrivateArea>().m_radius = 6f;
            GameObject portal = BuildPiece(scene, "portal_wood", "Portal", new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 0.5f), wood, 20);
            portal.AddComponent<TeleportWorld>();
            // Raise is registered with the scene and given a 64×64 sprite icon, but it is not
            // added to the hammer's piece table below.
            GameObject raise = BuildPiece(scene, "raise", "Raise ground", new Vector3(0f, 0.25f, 0f), new Vector3(2f, 0.5f, 2f), stone, 1);
            raise.GetComponent<Piece>().m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));

            GameObject rock = Prop(scene, "Rock", "static_solid", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f));
            GameObject bush = Prop(scene, "Bush", "Default", new Vector3(0f, 0.5f, 0f), new Vector3(1.2f, 1f, 1.2f));
            GameObject birch = Prop(scene, "Birch", "static_solid", new Vector3(0f, 4f, 0f), new Vector3(0.5f, 8f, 0.5f));
            GameObject sapling = Prop(scene, "Sapling", "Default_small", new Vector3(0f, 0.25f, 0f), new Vector3(0.3f, 0.5f, 0.3f));
            // A sapling's grown form is the birch prop.
            sapling.AddComponent<Plant>().m_grownPrefabs = new[] { birch };
            GameObject chicken = Prop(scene, "Chicken", "character", new Vector3(0f, 0.3f, 0f), new Vector3(0.4f, 0.6f, 0.4f));
            chicken.AddComponent<Character>();
            // Item registers only with ObjectDB, so the egg is added to the scene's prefab list by
            // hand so that Spawn can find it. It grows into a tamed chicken.
            GameObject egg = Item(db, "ChickenEgg");
            AddBox(egg, new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
            EggGrow eggGrow = egg.AddComponent<EggGrow>();
            eggGrow.m_grownPrefab = chicken;
            eggGrow.m_tamed = true;
            scene.m_prefabs.Add(egg);

            GameObject hammer = Item(db, "Hammer");
            PieceTable table = hammer.AddComponent<PieceTable>();
            // The hammer offers wall, floor, pole, ward and portal; raise is left out.
            table.m_pieces.AddRange(new[] { wall, floor, pole, ward, portal });
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

            // Walls placed 2 apart, each 2 m wide, abut edge to edge: their x spans are 4–6, 6–8
            // and 8–10.
            Spawn(wall, new Vector3(5f, 0f, 6f), 0f);
            Spawn(wall, new Vector3(7f, 0f, 6f), 0f);
            Spawn(wall, new Vector3(9f, 0f, 6f), 0f);
            Spawn(floor, new Vector3(-6f, 0f, 6f), 0f);
            Spawn(pole, new Vector3(-3f, 0f, 6f), 0f);
            Spawn(portal, new Vector3(-10f, 0f, 10f), 0f);
            // The ward belongs to OtherPlayerId. The wall at (20, 0, 16) is 4 from it, inside its
            // radius of 6.
            Spawn(ward, new Vector3(20f, 0f, 20f), 0f).GetComponent<Piece>().SetCreator(OtherPlayerId);
            Spawn(wall, new Vector3(20f, 0f, 16f), 0f);
            Spawn(rock, new Vector3(10f, 0f, -5f), 0f);
            Spawn(bush, new Vector3(12f, 0f, -5f), 0f);
            // The first two saplings are 2 apart, and the third is 15 from the first.
            Spawn(sapling, new Vector3(-5f, 0f, -10f), 0f);
            Spawn(sapling, new Vector3(-3f, 0f, -10f), 0f);
            Spawn(sapling, new Vector3(-5f, 0f, -25f), 0f);
            GameObject liveEgg = Spawn(egg, new Vector3(-4f, 0f, -11f), 0f);
            // Quality 2 is set on the spawned egg only, not on the egg prefab.
            liveEgg.GetComponent<ItemDrop>().m_itemData.m_quality = 2;

            GameObject playerObject = new GameObject("Player");
            playerObject.layer = LayerMask.NameToLayer("character");
            // The player is made last, after the camera and singletons exist, and is then marked
            // as the local player.
            Player player = playerObject.AddComponent<Player>();
            player.SetLocalPlayer();
            ItemDrop.ItemData held = hammer.GetComponent<ItemDrop>().m_itemData.Clone();
            // The infinity_hammer custom-data key is set on the cloned item that the player will
            // hold.
            held.m_customData["infinity_hammer"] = "";
            // As the game does for inventory items: key hints are keyed by the held item's drop prefab.
            held.m_dropPrefab = hammer;
            // The same item instance is added to the inventory and then equipped.
            player.GetInventory().AddItem(held);
            player.EquipItem(held);
            return player;
        }

        /// <summary>Turns the camera (and so the player's look) toward a world point.</summary>
        internal static void Aim(Vector3 target)
        {
            Transform camera = GameCamera.instance.transform;
            // Aiming at CameraPosition itself gives a zero direction, which this stub's
            // LookRotation turns into the identity rotation.
            camera.rotation = Quaternion.LookRotation(target - camera.position, Vector3.up);
        }

        private static GameObject Prefab(ZNetScene scene, string name, string layer)
        {
            GameObject go = new GameObject(name);
            // The object is parented before any component is added, so the ZNetView and everything
            // added later land on an object that is already inactive in the hierarchy.
            go.transform.SetParent(_prefabRoot, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>();
            // Items pass a null scene, so they are listed in ObjectDB only and not in the scene's
            // prefab list.
            if (scene != null)
            {
                scene.m_prefabs.Add(go);
            }
            return go;
        }

        private static GameObject BuildPiece(ZNetScene scene, string name, string title, Vector3 center, Vector3 size, GameObject resource, int amount)
        {
            GameObject go = Prefab(scene, name, "piece");
            AddBox(go, center, size);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = title;
            // Each piece needs exactly one resource, the given item in the given amount: for
            // example 2 Wood for a wall or 5 Stone for the ward.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_amount = amount } };
            go.AddComponent<WearNTear>();
            return go;
        }

        private static GameObject Prop(ZNetScene scene, string name, string layer, Vector3 center, Vector3 size)
        {
            GameObject go = Prefab(scene, name, layer);
            AddBox(go, center, size);
            return go;
        }

        private static GameObject Item(ObjectDB db, string name)
        {
            GameObject go = Prefab(null, name, "item");
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
            db.m_items.Add(go);
            return go;
        }

        /// <summary>A collider and a renderer box of the same size, as the game's meshes give.</summary>
        private static void AddBox(GameObject go, Vector3 center, Vector3 size)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            // The mesh has only its bounds set, matching the collider box, so renderer bounds and
            // collider bounds agree.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(center, size) };
            go.AddComponent<MeshRenderer>();
        }

        private static void Snap(GameObject piece, params Vector3[] points)
        {
            foreach (Vector3 point in points)
            {
                // Snap points are unrotated child objects named _snappoint, placed at the given
                // local positions on the piece.
                GameObject snap = new GameObject("_snappoint");
                snap.transform.SetParent(piece.transform, false);
                snap.transform.localPosition = point;
            }
        }

        private static GameObject Spawn(GameObject prefab, Vector3 position, float yaw)
        {
            // Yaw is in degrees about the world Y axis; every call here passes 0.
            return ZNetScene.instance.SpawnObject(position, Quaternion.Euler(0f, yaw, 0f), prefab);
        }
    }
}
