/*
 * Builds the networked player template from code the first time it is requested, along with its
 * ragdoll and projectile templates. The root carries the player components. A first-person branch
 * under the camera holds the viewmodel weapon and the arm bones. A third-person body holds the
 * hitboxes, the aim pivot and one operator figure per team. Build creates every transform and
 * object first and then wires them into the components' serialized fields with Serialized.Set. Get
 * keeps the result in a static field so callers share one template. Hitboxes is also used by the
 * map builder, so target dummies get the same three zones.
 */
using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Operators;
using Nightfall.Player;
using Nightfall.Start.Scenes;
using Nightfall.Weapons;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace Nightfall.Start.Prefabs
{
    /// <summary>
    /// The player prefab (NetworkConfig.PlayerPrefab) with its projectile and ragdoll prefabs:
    /// the components, named children and serialized references the player's code looks up.
    /// No art: hitboxes and the third-person figure are primitives, the rest stays empty.
    /// </summary>
    public static class PlayerPrefab
    {
        /// <summary>
        /// The cached template. Unity's overloaded == treats a destroyed object as null, so a
        /// destroyed template is rebuilt on the next Get.
        /// </summary>
        static GameObject s_Player;

        /// <summary>The prefab template, built once per engine run (again after EngineLoop.Reset).</summary>
        public static GameObject Get()
        {
            // Build runs only while the cache reads null, and every caller gets this same object
            // back.
            if (s_Player == null) s_Player = Build();
            return s_Player;
        }

        static GameObject Build()
        {
            // The root's layer is not inherited by children: SceneKit.Child and Shape set layer 0
            // unless a layer is passed, as the hitboxes do.
            GameObject root = EngineLoop.CreatePrefab("Player");
            root.layer = NfLayers.Player;
            Transform t = root.transform;

            // --- first person: CameraPivot/Camera/FirstPerson (weapon and arms) ---
            GameObject pivot = SceneKit.Child(t, "CameraPivot", new Vector3(0f, 1.62f, 0f));
            // The camera sits at the pivot's origin, so the pivot's 1.62 m height is the eye
            // height. That matches the head hitbox centre. PlayerMotor and PlayerLook are both
            // handed the pivot, not the camera.
            GameObject camGo = SceneKit.Child(pivot.transform, "Camera", Vector3.zero);
            var cam = camGo.AddComponent<Camera>();
            // A 0.01 m near plane keeps the viewmodel from being cut off. The weapon body is
            // centred 0.18 m ahead of the Weapon object, which sits 0.30 m ahead, and it is 0.46 m
            // long, so it spans about 0.25 m to 0.71 m in front of the camera.
            cam.nearClipPlane = 0.01f;
            // The field of view is read from GameSettings once, when the template is built.
            cam.fieldOfView = GameSettings.FieldOfView;
            var listener = camGo.AddComponent<AudioListener>();

            GameObject firstPerson = SceneKit.Child(camGo.transform, "FirstPerson", Vector3.zero);
            GameObject sway = SceneKit.Child(firstPerson.transform, "WeaponSway", Vector3.zero);
            sway.AddComponent<WeaponSway>();
            // The weapon's offset is to the right, down and forward of the view, and Muzzle sits
            // 0.42 m further along the barrel.
            GameObject weaponGo = SceneKit.Child(sway.transform, "Weapon", new Vector3(0.16f, -0.13f, 0.30f));
            GameObject muzzle = SceneKit.Child(weaponGo.transform, "Muzzle", new Vector3(0f, 0.03f, 0.42f));
            SceneKit.Shape(PrimitiveType.Sphere, muzzle.transform, "MuzzleFlash", Vector3.zero,
                new Vector3(0.06f, 0.06f, 0.1f), SceneKit.Unlit(new Color(1f, 0.8f, 0.4f)));
            SceneKit.Shape(PrimitiveType.Cube, weaponGo.transform, "Body", new Vector3(0f, 0f, 0.18f),
                new Vector3(0.05f, 0.09f, 0.46f), SceneKit.Lit(new Color(0.12f, 0.12f, 0.13f)));
            // WeaponCatalog.Load may return null, so the first weapon falls back to null and then
            // to an empty WeaponData.
            var weapon = weaponGo.AddComponent<Weapon>();
            WeaponCatalog catalog = WeaponCatalog.Load();
            WeaponData first = catalog != null ? catalog.Get(0) : null;
            // Without the arsenal the viewmodel still needs data to wake up with.
            Serialized.Set(weapon, "data", first != null ? first : ScriptableObject.CreateInstance<WeaponData>());
            Serialized.Set(weapon, "muzzle", muzzle.transform);
            // The flash is found by its child name "MuzzleFlash", created two statements above.
            // Renaming either one makes Find return null, and .gameObject then throws.
            Serialized.Set(weapon, "muzzleFlash", muzzle.transform.Find("MuzzleFlash").gameObject);
            Serialized.Set(weapon, "tracerMaterial", SceneKit.Unlit(new Color(1f, 0.85f, 0.5f)));
            Serialized.Set(weapon, "impactMaterial", SceneKit.Unlit(new Color(0.08f, 0.08f, 0.08f)));
            Serialized.Set(weapon, "sparkMaterial", SceneKit.Unlit(new Color(1f, 0.7f, 0.3f)));

            GameObject arms = SceneKit.Child(firstPerson.transform, "Arms", Vector3.zero);
            // ArmBones fills only the shoulder, upper arm, lower arm and hand slots of each side
            // in a HumanBodyBones-indexed array; the rig receives the other slots as null.
            Transform[] armBones = ArmBones(arms.transform);
            arms.AddComponent<OperatorRig>().SetBones(armBones);
            arms.AddComponent<FirstPersonArms>();

            // --- third person: Body with the hitboxes, the aim pivot and a model per team ---
            GameObject body = SceneKit.Child(t, "Body", Vector3.zero);
            GameObject upper = SceneKit.Child(body.transform, "UpperBody", Vector3.zero);
            // The third-person aim pivot sits at chest height, 1.4 m. Its Muzzle is 0.12 m right
            // and 0.75 m forward of it, and that transform is handed to PlayerNetwork as the
            // third-person muzzle.
            GameObject aim = SceneKit.Child(upper.transform, "AimPivot", new Vector3(0f, 1.4f, 0.05f));
            GameObject tpMuzzle = SceneKit.Child(aim.transform, "Muzzle", new Vector3(0.12f, 0f, 0.75f));
            // A fully 3D source (spatialBlend 1) that stays silent until played and fades out by
            // 120 m.
            var remoteAudio = tpMuzzle.AddComponent<AudioSource>();
            remoteAudio.playOnAwake = false;
            remoteAudio.spatialBlend = 1f;
            remoteAudio.maxDistance = 120f;

            // The hitboxes are created before Health exists, so they get no owner here. The loop
            // at the end of Build assigns it.
            Hitbox[] hitboxes = Hitboxes(upper.transform, body.transform);

            // Array index equals the team number, matching the team argument passed to each
            // figure.
            GameObject[] teamModels =
            {
                TeamModel(body.transform, "Model_Nightfall", 0, aim.transform, upper.transform),
                TeamModel(body.transform, "Model_Obsidian", 1, aim.transform, upper.transform)
            };
            // The template starts with only the team 0 figure visible.
            teamModels[1].SetActive(false);

            // --- components of the player object ---
            root.AddComponent<NetworkObject>();
            var netTransform = root.AddComponent<NetworkTransform>();
            // The owner moves its own avatar (PlayerMotor), so the owner writes the transform.
            netTransform.AuthorityMode = NetworkTransform.AuthorityModes.Owner;
            var health = root.AddComponent<Health>();
            var cc = root.AddComponent<CharacterController>();
            // With height 1.8 and centre 0.9, the capsule runs from y 0 at the root to y 1.8.
            cc.height = 1.8f;
            cc.radius = 0.35f;
            cc.center = new Vector3(0f, 0.9f, 0f);
            var input = root.AddComponent<PlayerInputReader>();
            var motor = root.AddComponent<PlayerMotor>();
            Serialized.Set(motor, "cameraPivot", pivot.transform);
            var look = root.AddComponent<PlayerLook>();
            Serialized.Set(look, "cameraPivot", pivot.transform);
            var network = root.AddComponent<PlayerNetwork>();
            // Input, movement, look, the camera and the listener are handed to PlayerNetwork
            // together under ownerOnlyBehaviours.
            Serialized.Set(network, "ownerOnlyBehaviours", new Behaviour[] { input, motor, look, cam, listener });
            Serialized.Set(network, "firstPersonRoot", firstPerson);
            Serialized.Set(network, "thirdPersonBody", body);
            Serialized.Set(network, "upperBody", upper.transform);
            Serialized.Set(network, "aimPivot", aim.transform);
            Serialized.Set(network, "thirdPersonMuzzle", tpMuzzle.transform);
            // An empty array rather than null; team colouring comes through teamModels instead.
            Serialized.Set(network, "teamColorRenderers", new Renderer[0]);
            Serialized.Set(network, "teamModels", teamModels);
            var lifecycle = root.AddComponent<PlayerLifecycle>();
            Serialized.Set(lifecycle, "thirdPersonBody", body);
            Serialized.Set(lifecycle, "firstPersonRoot", firstPerson);
            // Two ragdoll templates, whose array index is the team number, are created on every
            // Build.
            Serialized.Set(lifecycle, "ragdollPrefabs", new[] { Ragdoll("Ragdoll_Nightfall", 0), Ragdoll("Ragdoll_Obsidian", 1) });
            var loadout = root.AddComponent<PlayerLoadout>();
            Serialized.Set(loadout, "catalog", catalog);
            Serialized.Set(loadout, "weapon", weapon);
            var equipment = root.AddComponent<PlayerEquipment>();
            // The projectile template is built here as a separate prefab and only referenced by
            // PlayerEquipment.
            Serialized.Set(equipment, "projectilePrefab", Projectile());
            Serialized.Set(root.AddComponent<LagCompensatedTarget>(), "upperBody", upper.transform);
            root.AddComponent<PlayerFootsteps>();
            root.AddComponent<ProneHitboxes>();

            // Every hitbox belongs to this player's Health (the clone points at its own copy).
            foreach (Hitbox box in hitboxes) box.Configure(box.Zone, health);
            return root;
        }

        /// <summary>Head and torso hitboxes under upper, legs under lower (a player's or a dummy's).</summary>
        internal static Hitbox[] Hitboxes(Transform upper, Transform lower, Health owner = null)
        {
            // The centres and sizes give these vertical ranges above the parents' origins. Head:
            // sphere at 1.62 ± 0.14, so 1.48–1.76 m. Torso: 1.2 ± 0.3, so 0.9–1.5 m. Legs: 0.45 ±
            // 0.45, so 0–0.9 m. The head, torso and leg boxes therefore stack without gaps up to
            // the top of the torso, leaving about 0.02 m between torso and head. Owner stays null
            // unless passed.
            return new[]
            {
                HitboxChild<SphereCollider>(upper, "Head", new Vector3(0f, 1.62f, 0f), HitZone.Head, c => c.radius = 0.14f, owner),
                HitboxChild<BoxCollider>(upper, "Torso", new Vector3(0f, 1.2f, 0f), HitZone.Body, c => c.size = new Vector3(0.5f, 0.6f, 0.3f), owner),
                HitboxChild<BoxCollider>(lower, "Legs", new Vector3(0f, 0.45f, 0f), HitZone.Limb, c => c.size = new Vector3(0.42f, 0.9f, 0.28f), owner)
            };
        }

        /// <summary>A collider on the hitbox layer, marked with its zone; the shot and lag compensation rays find it.</summary>
        static Hitbox HitboxChild<T>(Transform parent, string name, Vector3 position, HitZone zone,
            System.Action<T> shape, Health owner) where T : Collider
        {
            // The child goes on the Hitbox layer.
            GameObject go = SceneKit.Child(parent, name, position, NfLayers.Hitbox);
            // The shape callback sets the collider's radius or size before the Hitbox component is
            // added.
            shape(go.AddComponent<T>());
            var box = go.AddComponent<Hitbox>();
            box.Configure(zone, owner);
            return box;
        }

        /// <summary>A team's operator figure: rig, appearance from the operator catalog, procedural animation.</summary>
        static GameObject TeamModel(Transform body, string name, int team, Transform aimPivot, Transform upperBody)
        {
            // Definition can return null when the operator catalog does not load, and that null is
            // passed on to OperatorFigure.Build.
            OperatorRig rig = OperatorFigure.Build(body, Definition(team));
            rig.name = name;
            var animator = rig.gameObject.AddComponent<OperatorAnimator>();
            animator.aimPivot = aimPivot;
            animator.upperBody = upperBody;
            return rig.gameObject;
        }

        /// <summary>The body left behind on death: the team's figure with one physics body on the hips.</summary>
        static OperatorRagdoll Ragdoll(string name, int team)
        {
            // The ragdoll gets its own template root, and the figure is built beneath it.
            GameObject root = EngineLoop.CreatePrefab(name);
            OperatorRig rig = OperatorFigure.Build(root.transform, Definition(team));
            rig.name = name;
            // The only physics body is on the hips, with a 70 kg mass and a capsule 1.6 m tall
            // raised 0.3 m.
            GameObject hips = rig.Bone(HumanBodyBones.Hips).gameObject;
            var rb = hips.AddComponent<Rigidbody>();
            rb.mass = 70f;
            rb.isKinematic = true;
            var col = hips.AddComponent<CapsuleCollider>();
            col.radius = 0.22f;
            col.height = 1.6f;
            col.center = new Vector3(0f, 0.3f, 0f);
            // The template starts inert, with a kinematic body and a disabled collider; nothing in
            // this method turns them on.
            col.enabled = false;
            // The layer is set after the figure exists, so it reaches every bone and part under
            // the root.
            NfLayers.SetLayerRecursively(root, NfLayers.Ragdoll);
            // The figure below the template root is what Spawn copies.
            return rig.gameObject.AddComponent<OperatorRagdoll>();
        }

        /// <summary>Thrown and placed equipment: a networked rigidbody with a small sphere.</summary>
        static GameObject Projectile()
        {
            // The projectile is a NetworkObject with a 0.4 kg rigidbody and a sphere of 0.07 m
            // radius on the projectile layer.
            GameObject root = EngineLoop.CreatePrefab("ThrowableProjectile");
            root.layer = NfLayers.Projectile;
            root.AddComponent<NetworkObject>();
            var rb = root.AddComponent<Rigidbody>();
            rb.mass = 0.4f;
            // Continuous dynamic collision keeps the small, fast-moving sphere from passing
            // through thin colliders between physics steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            root.AddComponent<SphereCollider>().radius = 0.07f;
            root.AddComponent<ThrowableProjectile>();
            return root;
        }

        static OperatorDefinition Definition(int team)
        {
            // The catalog is loaded on every call. When it is null, the result is null too;
            // otherwise the team is passed with 0 as the second argument.
            OperatorCatalog catalog = OperatorCatalog.Load();
            return catalog != null ? catalog.Get(team, 0) : null;
        }

        /// <summary>Shoulders, arms and hands of the first-person view, hanging below the camera.</summary>
        static Transform[] ArmBones(Transform arms)
        {
            // The array has one slot per HumanBodyBones value below LastBone, and only the arm
            // bones are assigned.
            var bones = new Transform[(int)HumanBodyBones.LastBone];
            // side is −1 for the left arm and +1 for the right, and it mirrors the x offsets. For
            // example, the left shoulder sits at x −0.12 and its upper arm another −0.08, so −0.20
            // from the Arms origin.
            for (int side = -1; side <= 1; side += 2)
            {
                bool left = side < 0;
                Transform shoulder = bones[(int)(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder)] =
                    SceneKit.Child(arms, left ? "LeftShoulder" : "RightShoulder", new Vector3(0.12f * side, -0.2f, -0.12f)).transform;
                Transform upperArm = bones[(int)(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm)] =
                    SceneKit.Child(shoulder, left ? "LeftUpperArm" : "RightUpperArm", new Vector3(0.08f * side, 0f, 0f)).transform;
                Transform lowerArm = bones[(int)(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm)] =
                    SceneKit.Child(upperArm, left ? "LeftLowerArm" : "RightLowerArm", new Vector3(0f, -0.28f, 0f)).transform;
                bones[(int)(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand)] =
                    SceneKit.Child(lowerArm, left ? "LeftHand" : "RightHand", new Vector3(0f, -0.25f, 0f)).transform;
            }
            return bones;
        }
    }
}
