/*
 * Builds each map scene in code. Every builder marked with [Scene] first calls Common for the
 * parts all maps share: bootstrap, networked match object, overview camera, HUDs, event system,
 * sun and a walled square floor. The builder then adds team spawns, domination points and cover.
 * Distances are metres, with y = 0 as the floor's top. Block places a box by its base centre, so
 * its height alone decides how tall it stands. Geometry from Block and House hangs under the level
 * root that Common returns, while spawns, points, dummies and the hazard zone are created at the
 * scene root. Ground materials are named through Named because footsteps choose their sound from
 * that name.
 */
using Nightfall.Combat;
using Nightfall.Game;
using Nightfall.Networking;
using Nightfall.Start.Prefabs;
using Nightfall.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Nightfall.Start.Scenes
{
    /// <summary>
    /// The map scenes: the match (TeamDeathmatch), team spawns, domination points, camera, HUDs,
    /// a floor with walls and cover; the test range also holds target dummies and a hazard zone.
    /// No art: primitives in plain colours. SceneTable registers the builders by their [Scene].
    /// </summary>
    public static class MapScenes
    {
        // --- the maps -------------------------------------------------------------------------

        /// <summary>Open training ground: shooting lane with dummies, cover, parkour, hazard zone.</summary>
        [Scene(SceneNames.TestRange)]
        public static void BuildTestRange()
        {
            // A half size of 50 gives a 100 m square inside the walls. The camera at (0, 28, −62)
            // is turned towards the origin.
            Transform level = Common(50f, new Color(0.36f, 0.38f, 0.36f), new Vector3(0f, 28f, -62f));
            Material concrete = Named(SceneKit.Lit(new Color(0.55f, 0.56f, 0.58f)), "Concrete");
            Material crate = Named(SceneKit.Lit(new Color(0.52f, 0.38f, 0.22f)), "Crate");

            // Team 0 stands at z −42 facing yaw 0 (towards +z), and team 1 at z +42 facing 180, so
            // the spawn lines face each other.
            Spawns(0, new[] { new Vector3(-6f, 0f, -42f), new Vector3(-2f, 0f, -42f), new Vector3(2f, 0f, -42f), new Vector3(6f, 0f, -42f) }, 0f);
            Spawns(1, new[] { new Vector3(-6f, 0f, 42f), new Vector3(-2f, 0f, 42f), new Vector3(2f, 0f, 42f), new Vector3(6f, 0f, 42f) }, 180f);
            // Points are lettered in argument order: A at x −28, B at the centre pushed 12 m
            // north, C at x +28.
            Points(new Vector3(-28f, 0f, 0f), new Vector3(0f, 0f, 12f), new Vector3(28f, 0f, 0f));

            // Shooting lane: dummies at 10, 20 and 35 m from the Nightfall spawn, one swaying.
            Block(level, "LaneWallL", new Vector3(-9f, 0f, -20f), new Vector3(0.5f, 2.5f, 30f), concrete);
            // Each lane wall is centred at z −20 and 30 m long, so it runs from z −35 to −5 at x
            // ±9.
            Block(level, "LaneWallR", new Vector3(9f, 0f, -20f), new Vector3(0.5f, 2.5f, 30f), concrete);
            foreach (float x in new[] { -4f, 0f, 4f })
            {
                // z −32 and z −22 are 10 m and 20 m in front of the spawn line at z −42, with
                // three dummies across the lane at each distance.
                Dummy(new Vector3(x, 0f, -32f), 0f);
                Dummy(new Vector3(x, 0f, -22f), 0f);
            }
            Dummy(new Vector3(0f, 0f, -7f), 0f);
            // This dummy is 28 m out, at z −14, and is the only one with a sway distance (3).
            Dummy(new Vector3(0f, 0f, -14f), 3f);

            // Cover and parkour beside the lane.
            Block(level, "CrateA", new Vector3(-14f, 0f, -30f), new Vector3(2f, 1.2f, 2f), crate);
            Block(level, "CrateB", new Vector3(-14f, 0f, -26f), new Vector3(2f, 1.2f, 2f), crate);
            Block(level, "LowWall", new Vector3(14f, 0f, -28f), new Vector3(4f, 1.1f, 0.4f), concrete);
            // Each step is 0.5 m higher and 3 m further north than the last, rising from 0.5 m at
            // z −30 to 2 m at z −21, towards the 2.5 m tower at z −16.
            for (int i = 0; i < 4; i++)
                Block(level, "Step" + i, new Vector3(24f, 0f, -30f + i * 3f), new Vector3(2.5f, 0.5f + i * 0.5f, 2.5f), crate);
            Block(level, "Tower", new Vector3(24f, 0f, -16f), new Vector3(4f, 2.5f, 4f), concrete);
            Block(level, "CoverMidL", new Vector3(-10f, 0f, 24f), new Vector3(3f, 1.4f, 0.5f), concrete);
            Block(level, "CoverMidR", new Vector3(10f, 0f, 24f), new Vector3(3f, 1.4f, 0.5f), concrete);

            // A 6 m square hazard, 2 m tall, in the lane-side corner away from the dummies.
            HazardZone(new Vector3(-28f, 0f, -30f), new Vector3(6f, 2f, 6f));
        }

        /// <summary>Border valley: a long ridge down the middle with gaps, houses on both flanks.</summary>
        [Scene(SceneNames.Grenztal)]
        public static void BuildGrenztal()
        {
            // A half size of 60 gives a 120 m valley, with spawns 52 m from the centre on either
            // side.
            Transform level = Common(60f, new Color(0.33f, 0.4f, 0.28f), new Vector3(0f, 34f, -74f));
            Material rock = Named(SceneKit.Lit(new Color(0.45f, 0.43f, 0.4f)), "Rock");
            Material wood = Named(SceneKit.Lit(new Color(0.45f, 0.32f, 0.2f)), "Wood");

            Spawns(0, new[] { new Vector3(-10f, 0f, -52f), new Vector3(-3f, 0f, -52f), new Vector3(3f, 0f, -52f), new Vector3(10f, 0f, -52f) }, 0f);
            Spawns(1, new[] { new Vector3(-10f, 0f, 52f), new Vector3(-3f, 0f, 52f), new Vector3(3f, 0f, 52f), new Vector3(10f, 0f, 52f) }, 180f);
            Points(new Vector3(-32f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(32f, 0f, 0f));

            // The ridge across the valley, open at the points.
            Block(level, "RidgeW", new Vector3(-46f, 0f, 0f), new Vector3(20f, 3f, 2f), rock);
            // The four 20 m segments cover x −56 to −36, −26 to −6, 6 to 26 and 36 to 56. This
            // leaves 10 m gaps at x −36 to −26 (point A at −32), −6 to 6 (B at 0) and 26 to 36 (C
            // at 32), plus about 4 m at each end before the walls at ±60.5.
            Block(level, "RidgeMidW", new Vector3(-16f, 0f, 0f), new Vector3(20f, 3f, 2f), rock);
            Block(level, "RidgeMidE", new Vector3(16f, 0f, 0f), new Vector3(20f, 3f, 2f), rock);
            Block(level, "RidgeE", new Vector3(46f, 0f, 0f), new Vector3(20f, 3f, 2f), rock);
            // The houses sit on opposite diagonals, one on each team's half.
            House(level, "HouseSW", new Vector3(-30f, 0f, -24f), wood);
            House(level, "HouseNE", new Vector3(30f, 0f, 24f), wood);
            Block(level, "RocksS", new Vector3(0f, 0f, -22f), new Vector3(5f, 1.3f, 3f), rock);
            Block(level, "RocksN", new Vector3(0f, 0f, 22f), new Vector3(5f, 1.3f, 3f), rock);
            Block(level, "CrateW", new Vector3(-32f, 0f, 8f), new Vector3(1.5f, 1.2f, 1.5f), wood);
            Block(level, "CrateE", new Vector3(32f, 0f, -8f), new Vector3(1.5f, 1.2f, 1.5f), wood);
        }

        /// <summary>Raven field: open farmland between two barns, hay bales and fences for cover.</summary>
        [Scene(SceneNames.Rabenfeld)]
        public static void BuildRabenfeld()
        {
            // The camera looks in from the west, because on this map the teams spawn along the x
            // axis.
            Transform level = Common(55f, new Color(0.42f, 0.38f, 0.24f), new Vector3(-68f, 32f, 0f));
            Material barn = Named(SceneKit.Lit(new Color(0.42f, 0.18f, 0.14f)), "Plank");
            Material hay = Named(SceneKit.Lit(new Color(0.78f, 0.66f, 0.32f)), "Hay");
            Material fence = Named(SceneKit.Lit(new Color(0.4f, 0.3f, 0.2f)), "Wood");

            // Yaw 90 faces +x and 270 faces −x, so both teams look across the field; the points
            // run north–south through the middle.
            Spawns(0, new[] { new Vector3(-46f, 0f, -9f), new Vector3(-46f, 0f, -3f), new Vector3(-46f, 0f, 3f), new Vector3(-46f, 0f, 9f) }, 90f);
            Spawns(1, new[] { new Vector3(46f, 0f, -9f), new Vector3(46f, 0f, -3f), new Vector3(46f, 0f, 3f), new Vector3(46f, 0f, 9f) }, 270f);
            Points(new Vector3(0f, 0f, -30f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 30f));

            House(level, "BarnW", new Vector3(-28f, 0f, 20f), barn);
            House(level, "BarnE", new Vector3(28f, 0f, -20f), barn);
            // Bales come in pairs mirrored through the centre, (x, z) and (−x, −z), so neither
            // team's half has more cover.
            Vector3[] bales =
            {
                new Vector3(-12f, 0f, -8f), new Vector3(12f, 0f, 8f), new Vector3(-6f, 0f, 18f),
                new Vector3(6f, 0f, -18f), new Vector3(-18f, 0f, -34f), new Vector3(18f, 0f, 34f)
            };
            for (int i = 0; i < bales.Length; i++)
                Block(level, "Hay" + i, bales[i], new Vector3(2.4f, 1.3f, 1.6f), hay);
            // The fences stand at z ±44, beyond points A and C at z ±30 and inside the 55 m walls.
            Block(level, "FenceS", new Vector3(0f, 0f, -44f), new Vector3(40f, 1f, 0.2f), fence);
            Block(level, "FenceN", new Vector3(0f, 0f, 44f), new Vector3(40f, 1f, 0.2f), fence);
            Block(level, "Trough", new Vector3(-6f, 0f, 4f), new Vector3(3f, 0.8f, 1f), fence);
        }

        // --- what every map holds ---------------------------------------------------------------

        /// <summary>
        /// Bootstrap (back to the menu without a session), the match, camera, HUDs, event system,
        /// light, a square floor of halfSize with walls round it. Returns the level root.
        /// </summary>
        static Transform Common(float halfSize, Color ground, Vector3 cameraPosition)
        {
            var bootstrap = new GameObject("NetworkBootstrap").AddComponent<NetworkBootstrap>();
            // Unlike the menu's bootstrap, a map's bootstrap is told to return to the menu when no
            // session is running.
            Serialized.Set(bootstrap, "returnToMenuIfOffline", true);

            var match = new GameObject("Match");
            // The match is an in-scene network object.
            match.AddComponent<NetworkObject>();
            match.AddComponent<TeamDeathmatch>();

            var camGo = new GameObject("SceneCamera");
            // The direction from the camera to the world origin is −cameraPosition, so
            // LookRotation aims the camera at the centre of the map.
            camGo.transform.SetPositionAndRotation(cameraPosition, Quaternion.LookRotation(-cameraPosition));
            camGo.AddComponent<Camera>().fieldOfView = 60f;
            camGo.AddComponent<AudioListener>();
            camGo.AddComponent<SceneCamera>();

            new GameObject("PlayerHud").AddComponent<PlayerHud>();
            new GameObject("MatchHud").AddComponent<MatchHud>();
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();

            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            Transform level = new GameObject("Level").transform;
            // The floor cube is 1 m thick, centred at y −0.5, so its top is at y 0. It overhangs
            // by 1 m on every side. For example, half size 50 gives 102 m × 102 m.
            float size = halfSize * 2f;
            Material floor = Named(SceneKit.Lit(ground), "Ground");
            SceneKit.Shape(PrimitiveType.Cube, level, "Floor", new Vector3(0f, -0.5f, 0f),
                new Vector3(size + 2f, 1f, size + 2f), floor, keepCollider: true);
            Material wall = Named(SceneKit.Lit(new Color(0.3f, 0.31f, 0.33f)), "Concrete");
            // The north and south walls are centred 0.5 m beyond halfSize with 1 m thickness, so
            // their inner faces lie exactly at ±halfSize. They are size + 2 wide to cover the
            // corners, while the east and west walls are only size long and fit between them.
            Block(level, "WallN", new Vector3(0f, 0f, halfSize + 0.5f), new Vector3(size + 2f, 5f, 1f), wall);
            Block(level, "WallS", new Vector3(0f, 0f, -halfSize - 0.5f), new Vector3(size + 2f, 5f, 1f), wall);
            Block(level, "WallE", new Vector3(halfSize + 0.5f, 0f, 0f), new Vector3(1f, 5f, size), wall);
            Block(level, "WallW", new Vector3(-halfSize - 0.5f, 0f, 0f), new Vector3(1f, 5f, size), wall);
            return level;
        }

        static void Spawns(int team, Vector3[] positions, float yaw)
        {
            for (int i = 0; i < positions.Length; i++)
            {
                // Names read "Spawn_", the team name from Teams.Name, and a number that counts
                // from 1.
                var go = new GameObject("Spawn_" + Teams.Name(team) + "_" + (i + 1));
                go.transform.SetPositionAndRotation(positions[i], Quaternion.Euler(0f, yaw, 0f));
                go.AddComponent<SpawnPoint>().team = team;
            }
        }

        /// <summary>Domination points A, B, C …: a ring on the ground and a flag, shown in Domination only.</summary>
        static void Points(params Vector3[] positions)
        {
            // All points share these three materials.
            Material pole = SceneKit.Lit(new Color(0.75f, 0.76f, 0.78f));
            Material flag = SceneKit.Lit(Color.white);
            Material ring = SceneKit.Unlit(new Color(1f, 1f, 1f, 0.35f));
            for (int i = 0; i < positions.Length; i++)
            {
                // Letters come from 'A' + index, so three points are named A, B and C.
                var go = new GameObject("Point_" + (char)('A' + i));
                go.transform.position = positions[i];
                var point = go.AddComponent<DominationPoint>();
                point.index = i;
                GameObject visuals = SceneKit.Child(go.transform, "Visuals", Vector3.zero);
                // Unity's cylinder primitive is 1 m across and 2 m tall. Scaling by radius × 2
                // makes the ring's diameter match point.radius, whose value is read here at build
                // time. A y scale of 0.01 makes the ring 0.02 m thick.
                SceneKit.Shape(PrimitiveType.Cylinder, visuals.transform, "Ring", new Vector3(0f, 0.02f, 0f),
                    new Vector3(point.radius * 2f, 0.01f, point.radius * 2f), ring);
                // With y scale 1.6 the pole is 3.2 m tall, and centred at 1.6 it runs from the
                // floor to y 3.2.
                SceneKit.Shape(PrimitiveType.Cylinder, visuals.transform, "Pole", new Vector3(0f, 1.6f, 0f),
                    new Vector3(0.08f, 1.6f, 0.08f), pole);
                // The flag spans y 2.575 to 3.125 near the pole's top. Its 0.9 m width, centred
                // 0.45 m out, starts at the pole's axis.
                GameObject cloth = SceneKit.Shape(PrimitiveType.Cube, visuals.transform, "Flag", new Vector3(0.45f, 2.85f, 0f),
                    new Vector3(0.9f, 0.55f, 0.04f), flag);
                // The point gets the flag's renderer and the Visuals parent, which holds the ring,
                // pole and flag.
                point.flag = cloth.GetComponent<Renderer>();
                point.visuals = visuals;
            }
        }

        /// <summary>
        /// A practice target: networked Health with head, torso and leg hitboxes like a player's, a
        /// body that blocks movement (actor layer, so shots go to the hitboxes), optional sway.
        /// </summary>
        static void Dummy(Vector3 position, float moveDistance)
        {
            var go = new GameObject(moveDistance > 0f ? "Dummy_Moving" : "Dummy");
            // Faces the Nightfall spawn.
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 180f, 0f));
            Material skin = SceneKit.Lit(new Color(0.85f, 0.55f, 0.25f));
            // The capsule primitive is 1 × 2 × 1, so this body is 1.5 m tall, spanning y 0.05 to
            // 1.55. It keeps its collider on the player layer, while the head sphere below is
            // drawn only.
            GameObject body = SceneKit.Shape(PrimitiveType.Capsule, go.transform, "Body", new Vector3(0f, 0.8f, 0f),
                new Vector3(0.5f, 0.75f, 0.35f), skin, keepCollider: true, layer: NfLayers.Player);
            SceneKit.Shape(PrimitiveType.Sphere, go.transform, "HeadShape", new Vector3(0f, 1.62f, 0f),
                Vector3.one * 0.28f, skin);

            go.AddComponent<NetworkObject>();
            var health = go.AddComponent<Health>();
            var dummy = go.AddComponent<TargetDummy>();
            Serialized.Set(dummy, "moveDistance", moveDistance);
            go.AddComponent<LagCompensatedTarget>();
            // Both hitbox parents are the dummy itself, and Health is passed directly, so each
            // hitbox has its owner as soon as it is created.
            PlayerPrefab.Hitboxes(go.transform, go.transform, health);
        }

        /// <summary>A hazard volume standing on the floor, marked red.</summary>
        static void HazardZone(Vector3 position, Vector3 size)
        {
            var go = new GameObject("DamageZone");
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            // Raising the centre by half the height puts the volume's base on the floor, so a 2 m
            // zone spans y 0 to 2.
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            go.AddComponent<DamageZone>();
            // The marking is a drawn-only slab 0.04 m thick on the floor, covering the zone's
            // footprint.
            SceneKit.Shape(PrimitiveType.Cube, go.transform, "Marking", new Vector3(0f, 0.02f, 0f),
                new Vector3(size.x, 0.04f, size.z), SceneKit.Unlit(new Color(0.9f, 0.15f, 0.1f, 0.6f)));
        }

        /// <summary>A solid box standing on the floor at position (its base centre).</summary>
        static void Block(Transform level, string name, Vector3 position, Vector3 size, Material material)
        {
            // The box centre is lifted by half its height. For example, a 2.5 m wall at y 0 is
            // centred at y 1.25. The level argument can be any parent; House passes its own
            // transform.
            SceneKit.Shape(PrimitiveType.Cube, level, name, position + Vector3.up * (size.y * 0.5f), size, material, keepCollider: true);
        }

        /// <summary>Four walls with a doorway on the south side and a roof.</summary>
        static void House(Transform level, string name, Vector3 position, Material material)
        {
            // Local layout: the walls form an 8 m square, 3 m high. FrontL spans x −4.0 to −1.2
            // and FrontR spans 1.2 to 4.0, leaving a 2.4 m doorway. The roof's base sits at y 3,
            // on top of the walls.
            Transform house = SceneKit.Child(level, name, position).transform;
            Block(house, "Back", new Vector3(0f, 0f, 4f), new Vector3(8f, 3f, 0.3f), material);
            Block(house, "Left", new Vector3(-4f, 0f, 0f), new Vector3(0.3f, 3f, 8f), material);
            Block(house, "Right", new Vector3(4f, 0f, 0f), new Vector3(0.3f, 3f, 8f), material);
            Block(house, "FrontL", new Vector3(-2.6f, 0f, -4f), new Vector3(2.8f, 3f, 0.3f), material);
            Block(house, "FrontR", new Vector3(2.6f, 0f, -4f), new Vector3(2.8f, 3f, 0.3f), material);
            Block(house, "Roof", new Vector3(0f, 3f, 0f), new Vector3(8.4f, 0.3f, 8.4f), material);
        }

        /// <summary>Footsteps pick their sound from the ground material's name.</summary>
        static Material Named(Material material, string name)
        {
            // The name is set on the material passed in, which is then returned.
            material.name = name;
            return material;
        }
    }
}
