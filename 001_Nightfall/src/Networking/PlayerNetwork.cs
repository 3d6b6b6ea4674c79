/*
 * Replicates a player avatar's team, name, kill and death counts, level, operator pick and pose
 * through Netcode for GameObjects, and switches between a first-person setup on the owning machine
 * and a visible third-person figure on every other machine. OnNetworkSpawn adds the avatar to the
 * static All list and hooks health, team and operator change events, and OnNetworkDespawn removes
 * exactly those hooks, so the two must stay paired. Each frame the owner writes its look pitch,
 * crouch, prone and a byte of pose flags into owner-writable network variables. Every machine, the
 * owner included, then blends those values into the third-person body's tilt, offset and aim.
 * Shots go from the owner through ReportShot to a server RPC, server-side methods forward hit
 * confirmations and medals through RPCs, and non-owners replay tracer, impact and gunshot sound.
 */
using System;
using System.Collections.Generic;
using Nightfall.Accounts;
using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Operators;
using Nightfall.Game;
using Nightfall.Player;
using Nightfall.Weapons;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Networking
{
    /// <summary>
    /// The replicated half of a player avatar: which team it plays for, its name, stats and pose,
    /// synchronised to everyone. On the owner (the local machine) the avatar's own controllers stay
    /// on; everywhere else they are switched off and the player is represented by a third-person
    /// figure instead of a camera.
    /// </summary>
    [RequireComponent(typeof(NetworkObject))]
    public partial class PlayerNetwork : NetworkBehaviour, IShotReporter
    {
        /// <summary>
        /// Enabled on the owner and disabled everywhere else in OnNetworkSpawn; null entries are
        /// skipped.
        /// </summary>
        [Header("Nur für den eigenen Spieler")]
        [SerializeField] Behaviour[] ownerOnlyBehaviours;
        /// <summary>
        /// Active only on the owner; ApplyOperator also searches it for FirstPersonArms.
        /// </summary>
        [SerializeField] GameObject firstPersonRoot;

        [Header("Third-Person-Figur (für andere sichtbar)")]
        [SerializeField] GameObject thirdPersonBody;
        /// <summary>
        /// Lowered by CrouchDrop times the crouch blend each frame.
        /// </summary>
        [SerializeField] Transform upperBody;
        /// <summary>
        /// Rotated by the replicated pitch minus the prone tilt, so tilting the body forward does
        /// not also tip the aim.
        /// </summary>
        [SerializeField] Transform aimPivot;
        /// <summary>
        /// Origin for remote tracers and holder of the AudioSource used for remote gunshots;
        /// without it, effects start 1.4 units above the avatar root.
        /// </summary>
        [SerializeField] Transform thirdPersonMuzzle;
        /// <summary>
        /// Tinted through one shared MaterialPropertyBlock rather than per-renderer materials.
        /// </summary>
        [SerializeField] Renderer[] teamColorRenderers;

        /// <summary>
        /// Only one entry is active at a time: index 1 for team 1, index 0 for any other team,
        /// clamped to the array length.
        /// </summary>
        [Tooltip("Operator-Modell je Team (0 = Nightfall, 1 = Obsidian); alle nutzen das gemeinsame Rig.")]
        [SerializeField] GameObject[] teamModels;

        /// <summary>
        /// Units the upper body drops at a full crouch blend; a blend of 0.5 gives a 0.225 drop.
        /// </summary>
        public const float CrouchDrop = 0.45f;
        /// <summary>
        /// Reads the replicated prone flag, while ProneBlend is the locally smoothed 0..1 value
        /// derived from it.
        /// </summary>
        public bool VisualProne => _prone.Value;
        public float ProneBlend => _proneBlend;

        /// <summary>
        /// These decode single bits of the replicated pose byte written by the owner in Update.
        /// </summary>
        public bool VisualSprinting => (_poseFlags.Value & PoseSprint) != 0;
        public bool VisualGrounded => (_poseFlags.Value & PoseGrounded) != 0;
        public bool VisualAiming => (_poseFlags.Value & PoseAim) != 0;
        public bool VisualPriming => (_poseFlags.Value & PosePrime) != 0;

        /// <summary>The third-person operator rig of this avatar, if any.</summary>
        public OperatorRig ActiveRig
        {
            get
            {
                // GetComponentInChildren runs on every access and skips inactive objects, so only
                // the currently active team model's rig can be returned.
                if (thirdPersonBody == null) return null;
                return thirdPersonBody.GetComponentInChildren<OperatorRig>();
            }
        }
        /// <summary>
        /// Degrees the body pitches forward at a full prone blend.
        /// </summary>
        const float ProneTilt = 84f;
        float _proneBlend;
        /// <summary>
        /// Remembered so ApplyOperator can reapply the same visibility after swapping the
        /// appearance.
        /// </summary>
        bool _bodyVisible = true;

        /// <summary>
        /// Set when the owner's avatar spawns and cleared only when that same avatar despawns.
        /// </summary>
        public static PlayerNetwork Local { get; private set; }

        /// <summary>Raised when the local player's avatar appears.</summary>
        public static event Action<PlayerNetwork> LocalSpawned;
        public static event Action<PlayerNetwork> LocalDespawned;

        /// <summary>Raised for every avatar that appears / disappears on this machine.</summary>
        public static event Action<PlayerNetwork> Spawned;
        public static event Action<PlayerNetwork> Despawned;
        /// <summary>
        /// Raised only on the server, from OnDied.
        /// </summary>
        public static event Action<PlayerNetwork, DamageInfo> ServerPlayerDied;
        public static event Action<KillMedal, string> LocalMedal;

        /// <summary>Every player avatar currently in the session.</summary>
        public static readonly List<PlayerNetwork> All = new();

        /// <summary>
        /// Only the server assigns teams; every avatar starts at Teams.None.
        /// </summary>
        public readonly NetworkVariable<int> Team = new(
            Teams.None,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Written by the owner at spawn from the session name; an empty value makes DisplayName
        /// fall back to the client id.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> PlayerName = new(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Kills and deaths can only be changed by the server.
        /// </summary>
        public readonly NetworkVariable<int> Kills = new(
            0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> Deaths = new(
            0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Owner-written from Progression on spawn and on every Progression change; starts at 1.
        /// </summary>
        public readonly NetworkVariable<int> Level = new(
            1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>Operator pick for this round (packed Main|Sub), written by the owner so remote
        /// clients apply the right third-person model.</summary>
        public readonly NetworkVariable<int> OperatorChoice = new(
            0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        // Owner publishes its look + pose so other clients can reconstruct the figure.
        readonly NetworkVariable<float> _pitch = new(0f, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Owner publishes crouch and prone so remote figures can lower or tilt the body.
        /// </summary>
        readonly NetworkVariable<bool> _crouching = new(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);
        readonly NetworkVariable<bool> _prone = new(false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Starts as grounded only, matching the flags the owner writes while dead.
        /// </summary>
        readonly NetworkVariable<byte> _poseFlags = new(PoseGrounded, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Bit masks combined in one byte; sprinting while grounded gives 1 | 2 = 3.
        /// </summary>
        const byte PoseSprint = 1, PoseGrounded = 2, PoseAim = 4, PosePrime = 8;

        Weapon _weapon;
        PlayerLoadout _loadout;
        PlayerMotor _motor;
        PlayerLook _look;
        Health _health;
        PlayerLifecycle _lifecycle;
        AudioSource _remoteAudio;
        /// <summary>
        /// Reused for every tint so no material instances are created.
        /// </summary>
        MaterialPropertyBlock _block;
        float _crouchBlend;
        float _lastServerShot = float.NegativeInfinity;
        int _pelletBudget;
        float _pelletTime;
        const float OriginTolerance = 3f;
        const float FireRateTolerance = 0.75f;

        public Health Health => _health;
        public Weapon Weapon => _weapon;
        public PlayerLifecycle Lifecycle => _lifecycle;

        /// <summary>
        /// Client 3 with an empty name shows as "Spieler 3".
        /// </summary>
        public string DisplayName => PlayerName.Value.IsEmpty
            ? $"Spieler {OwnerClientId}"
            : PlayerName.Value.ToString();

        // --- unity --------------------------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs at subsystem registration so the avatar list, Local and every event subscriber
            // are cleared before a new play session, even without a domain reload.
            Local = null;
            All.Clear();
            Despawned = Spawned = LocalDespawned = LocalSpawned = null;
            ServerPlayerDied = null;
            LocalMedal = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ConfigurePhysics()
        {
            // Collision layers are set up once before the first scene loads.
            NfLayers.ConfigureCollisions();
        }

        void Awake()
        {
            // Footsteps and prone hitboxes are added when missing, so every avatar carries them.
            if (GetComponent<PlayerFootsteps>() == null)
                gameObject.AddComponent<PlayerFootsteps>();
            if (GetComponent<ProneHitboxes>() == null)
                gameObject.AddComponent<ProneHitboxes>();
            // The weapon is searched for among inactive children too.
            _weapon = GetComponentInChildren<Weapon>(true);
            _loadout = GetComponent<PlayerLoadout>();
            _motor = GetComponent<PlayerMotor>();
            _look = GetComponent<PlayerLook>();
            _health = GetComponent<Health>();
            _lifecycle = GetComponent<PlayerLifecycle>();
            _remoteAudio = thirdPersonMuzzle ? thirdPersonMuzzle.GetComponent<AudioSource>() : null;
            _block = new MaterialPropertyBlock();
        }

        // --- spawn / despawn ------------------------------------------------------------------

        public override void OnNetworkSpawn()
        {
            All.Add(this);
            _health.Died += OnDied;
            Team.OnValueChanged += OnTeamChanged;
            OperatorChoice.OnValueChanged += OnOperatorChanged;
            // OnValueChanged fires only on later changes, so the team already present at spawn is
            // applied here.
            ApplyTeamColor(Team.Value);

            if (IsOwner)
            {
                Local = this;
                foreach (var b in ownerOnlyBehaviours)
                    if (b) b.enabled = true;
                if (firstPersonRoot) firstPersonRoot.SetActive(true);
                // The owner sees through the first-person root, so its own third-person renderers
                // are hidden.
                SetBodyVisible(false);

                PlayerName.Value = new FixedString32Bytes(SessionManager.LocalPlayerName);
                // Pushes the current level once, then follows every later Progression change.
                SyncLevel();
                Progression.Changed += SyncLevel;
                SyncOperator();
                OperatorSelection.Changed += SyncOperator;
                LocalSpawned?.Invoke(this);
            }
            else
            {
                foreach (var b in ownerOnlyBehaviours)
                    if (b) b.enabled = false;
                if (firstPersonRoot) firstPersonRoot.SetActive(false);
                SetBodyVisible(true);
            }

            // Raised for every avatar, after LocalSpawned in the owner's case.
            Spawned?.Invoke(this);
        }

        void SyncLevel()
        {
            // Guards against Progression events arriving on a non-owner or after despawn, when
            // writing an owner variable is not allowed.
            if (IsSpawned && IsOwner) Level.Value = Progression.Level;
        }

        void SyncOperator()
        {
            if (IsSpawned && IsOwner) OperatorChoice.Value = OperatorSelection.Packed;
        }

        void OnOperatorChanged(int previous, int current) => ApplyOperator();

        void ApplyOperator()
        {
            // Needs a team model carrying an OperatorAppearance; otherwise nothing is applied.
            if (teamModels == null || teamModels.Length == 0) return;

            int teamIndex = Team.Value == 1 ? 1 : 0;
            var model = teamModels[Mathf.Clamp(teamIndex, 0, teamModels.Length - 1)];
            var appearance = model != null ? model.GetComponentInChildren<OperatorAppearance>(true) : null;
            if (appearance == null) return;

            // Unpacks the replicated Main|Sub pick for the avatar's team before resolving it to a
            // definition.
            var (main, sub) = OperatorSelection.Unpack(OperatorChoice.Value, teamIndex);
            var definition = OperatorSelection.Resolve(teamIndex, main, sub, int.MaxValue);
            // On the owner the first-person arms follow the same operator, even when the
            // third-person look is already current.
            if (IsOwner && firstPersonRoot != null && definition != null)
            {
                var arms = firstPersonRoot.GetComponentInChildren<FirstPersonArms>(true);
                arms?.ApplyOperator(definition);
            }

            // Skips the reapply when the resolved definition is already shown.
            if (definition == null || definition == appearance.Definition) return;

            appearance.Apply(definition);
            // Renderers of the new appearance are brought in line with the current visibility, so
            // the owner's own body stays hidden.
            SetBodyVisible(_bodyVisible);
        }

        public override void OnNetworkDespawn()
        {
            // Mirrors every subscription made in OnNetworkSpawn.
            Progression.Changed -= SyncLevel;
            OperatorSelection.Changed -= SyncOperator;
            OperatorChoice.OnValueChanged -= OnOperatorChanged;
            All.Remove(this);
            _health.Died -= OnDied;
            Team.OnValueChanged -= OnTeamChanged;
            // Cleared only when this avatar is the local one, so despawning a remote avatar leaves
            // Local alone.
            if (Local == this)
            {
                Local = null;
                LocalDespawned?.Invoke(this);
            }
            Despawned?.Invoke(this);
        }

        void OnDied(DamageInfo info)
        {
            // Health.Died may fire on any machine, but only the server reports the death.
            if (IsServer) ServerPlayerDied?.Invoke(this, info);
        }

        // --- pose replication -----------------------------------------------------------------

        void Update()
        {
            if (!IsSpawned) return;

            if (IsOwner)
            {
                // Euler angles come as 0..360; values above 180 are shifted, so 350 becomes -10
                // degrees.
                float pitch = _look && _look.CameraPivot ? _look.CameraPivot.localEulerAngles.x : 0f;
                if (pitch > 180f) pitch -= 360f;
                // Writes only when pitch moves more than half a degree, to limit network updates.
                if (Mathf.Abs(pitch - _pitch.Value) > 0.5f) _pitch.Value = pitch;

                bool crouching = _motor && _motor.IsCrouching;
                if (crouching != _crouching.Value) _crouching.Value = crouching;
                bool prone = _motor && _motor.IsProne;
                if (prone != _prone.Value) _prone.Value = prone;

                // Looked up every frame; when absent, the prime bit stays clear.
                var equipment = GetComponent<PlayerEquipment>();
                byte flags = (byte)(
                    (_motor.IsSprinting ? PoseSprint : 0)
                    | (_motor.IsGrounded ? PoseGrounded : 0)
                    | (_weapon.AimProgress > 0.5f ? PoseAim : 0)
                    | (equipment != null && equipment.IsPriming ? PosePrime : 0));
                // A dead avatar publishes only the grounded bit, dropping sprint, aim and prime.
                if (_health.IsDead) flags = PoseGrounded;
                // The byte is written only when it changes.
                if (_poseFlags.Value != flags) _poseFlags.Value = flags;
            }

            // Moves 2.5 per second, so a full prone transition takes 0.4 seconds.
            _proneBlend = Mathf.MoveTowards(_proneBlend, _prone.Value ? 1f : 0f, Time.deltaTime * 2.5f);
            // SmoothStep eases the tilt; at a blend of 0.5 the tilt is 42 degrees.
            float tilt = ProneTilt * Mathf.SmoothStep(0f, 1f, _proneBlend);

            if (thirdPersonBody)
            {
                thirdPersonBody.transform.localRotation = Quaternion.Euler(tilt, 0f, 0f);
                // At full prone the body rises 0.16 and shifts back 0.85 along local axes.
                thirdPersonBody.transform.localPosition = new Vector3(
                    0f, 0.16f * _proneBlend, -0.85f * _proneBlend);
            }
            if (aimPivot)
                aimPivot.localRotation = Quaternion.Euler(_pitch.Value - tilt, 0f, 0f);

            // Moves 6 per second, about 0.17 seconds end to end; crouch is ignored while prone.
            _crouchBlend = Mathf.MoveTowards(_crouchBlend,
                _crouching.Value && !_prone.Value ? 1f : 0f, Time.deltaTime * 6f);
            if (upperBody)
                upperBody.localPosition = new Vector3(0f, -CrouchDrop * _crouchBlend, 0f);
        }

        // --- shooting -------------------------------------------------------------------------

        /// <summary>
        /// Sends the owner's shot report to the server, with a reference to the hit avatar if the
        /// shot landed on one.
        /// </summary>
        public void ReportShot(ShotReport shot)
        {
            // Only the owning client reports its own shots.
            if (!IsSpawned || !IsOwner) return;

            bool hasTarget = false;
            var targetRef = new NetworkObjectReference();
            // A target is sent only when it is spawned, since a reference needs a live
            // NetworkObject.
            if (shot.Target != null && shot.Target.IsSpawned)
            {
                targetRef = new NetworkObjectReference(shot.Target.NetworkObject);
                hasTarget = true;
            }

            // Weapon id 0 is sent when no loadout is present.
            ShotServerRpc(_loadout != null ? _loadout.WeaponId : 0, shot.Pellet, shot.Origin, shot.End,
                shot.Normal, shot.HitSurface, hasTarget, targetRef, shot.Zone);
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
                   !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
                   !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Pushes a non-kinematic rigidbody lying on the shot's line with a small impulse at the
        /// point where the line meets it.
        /// </summary>
        static void PushPhysicsProp(Vector3 origin, Vector3 end)
        {
            Vector3 travel = end - origin;
            float distance = travel.magnitude;
            // Shots shorter than 1 cm push nothing.
            if (distance < 0.01f) return;

            Vector3 dir = travel / distance;
            // The ray reaches 0.5 beyond the shot end so a prop right at the end point is still
            // found; the impulse is 3 along the shot direction.
            if (Physics.Raycast(origin, dir, out var hit, distance + 0.5f, NfLayers.WorldMask,
                QueryTriggerInteraction.Ignore)
                && hit.rigidbody != null && !hit.rigidbody.isKinematic)
                hit.rigidbody.AddForceAtPosition(dir * 3f, hit.point, ForceMode.Impulse);
        }

        /// <summary>
        /// Runs on every machine except the shooter's owner.
        /// </summary>
        [Rpc(SendTo.NotOwner)]
        void ShotEffectsRpc(Vector3 end, Vector3 normal, bool hitSurface, bool hitTarget)
        {
            if (_weapon == null) return;

            Vector3 muzzle = thirdPersonMuzzle
                ? thirdPersonMuzzle.position
                : transform.position + Vector3.up * 1.4f;

            WeaponEffects.Tracer(muzzle, end, _weapon.TracerMaterial);
            if (hitSurface)
                WeaponEffects.Impact(end, normal, _weapon.ImpactMaterial, _weapon.SparkMaterial, !hitTarget);

            if (_remoteAudio)
            {
                // Random pitch within ±6% keeps repeated shots from sounding identical.
                _remoteAudio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                _remoteAudio.PlayOneShot(ProceduralAudio.Gunshot);
            }
        }

        public void ServerConfirmHit(Vector3 point, HitZone zone, float damage, bool killed,
            NetworkObjectReference target)
        {
            // Only a spawned server instance may send hit confirmations.
            if (!IsServer || !IsSpawned) return;
            HitConfirmedRpc(point, zone, damage, killed, target);
        }

        /// <summary>Server only: sends the medal to this avatar's owner, with the victim's name
        /// capped to 29 characters.</summary>
        public void ServerAward(KillMedal medal, string victim)
        {
            if (!IsServer || !IsSpawned) return;
            // FixedString32Bytes holds at most 29 bytes, so a 40-character name keeps its first
            // 29.
            string capped = victim.Length > 29 ? victim.Substring(0, 29) : victim;
            AwardRpc(medal, new FixedString32Bytes(capped));
        }

        // --- team color -----------------------------------------------------------------------

        void OnTeamChanged(int previous, int current) => ApplyTeamColor(current);

        void ApplyTeamColor(int team)
        {
            if (teamModels != null && teamModels.Length > 0)
            {
                // Team 1 selects index 1; Teams.None and any other team select 0, clamped so a
                // single model uses index 0.
                int idx = Mathf.Clamp(team == 1 ? 1 : 0, 0, teamModels.Length - 1);
                for (int i = 0; i < teamModels.Length; i++)
                {
                    if (teamModels[i]) teamModels[i].SetActive(i == idx);
                }
                // The operator look is reapplied because the active team model, and with it the
                // OperatorAppearance, may have changed.
                ApplyOperator();
            }

            if (teamColorRenderers == null) return;
            // The team color is darkened to 80% before tinting.
            _block.SetColor("_BaseColor", Teams.Color(team) * 0.8f);
            foreach (var r in teamColorRenderers)
            {
                if (r) r.SetPropertyBlock(_block);
            }
        }

        void SetBodyVisible(bool visible)
        {
            _bodyVisible = visible;
            if (!thirdPersonBody) return;
            // Includes inactive children, so renderers on hidden models follow the same
            // visibility.
            foreach (var r in thirdPersonBody.GetComponentsInChildren<Renderer>(true))
                r.enabled = visible;
        }
    }
}
