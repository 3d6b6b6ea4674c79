/*
 * Runs a player's grenades, placed equipment and knife over the network. The owner reads input,
 * predicts and draws locally, then sends requests that the server checks before it changes counts,
 * spawns projectiles or deals damage. Slot types and counts live in server-written network
 * variables, so every client can read them but only the server edits them. In Update, a press
 * starts priming, and either a release or a nearly spent fuse throws. Placed items skip priming
 * and go straight to the server, while melee sends only the camera ray and the server does the hit
 * test.
 */
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Equipment
{
    /// <summary>
    /// Inventory and input for thrown equipment and the melee knife. Lives on the player.
    ///
    /// Priming is deliberately release-to-throw on both slots: hold, aim, let go. It costs the player no
    /// decision and rewards judging the arc.
    /// </summary>
    public partial class PlayerEquipment : NetworkBehaviour
    {
        /// <summary>
        /// Spawn instantiates this for every thrown or placed item and reads its
        /// ThrowableProjectile and NetworkObject components.
        /// </summary>
        [SerializeField] GameObject projectilePrefab;

        /// <summary>
        /// Owners only read these; changes reach the server through RPCs.
        /// </summary>
        public readonly NetworkVariable<EquipmentType> Lethal = new(
            EquipmentType.Frag, writePerm: NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<EquipmentType> Tactical = new(
            EquipmentType.Smoke, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Counts stay at 0 until ResetInventory fills them from the catalog when the server spawns
        /// this object.
        /// </summary>
        public readonly NetworkVariable<int> LethalCount = new(writePerm: NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<int> TacticalCount = new(writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// The melee sweep is a 0.3 m sphere carried 2.1 m along the camera ray.
        /// </summary>
        const float MeleeRange = 2.1f, MeleeRadius = 0.3f;
        const float MeleeDamage = 150f;
        /// <summary>
        /// This is the owner-side gap between swings; MeleeRpc enforces its own 0.72 s gap on the
        /// server.
        /// </summary>
        const float MeleeCooldown = 0.9f;
        /// <summary>
        /// IsMeleeing stays true, and the knife stays drawn, for this long, which also blocks
        /// priming for 0.35 s after a swing.
        /// </summary>
        const float MeleeAnimTime = 0.35f;
        /// <summary>
        /// PlausibleOrigin accepts a claimed melee origin up to this many metres from the server's
        /// eye point.
        /// </summary>
        const float OriginTolerance = 3f;
        bool _initialSelection;
        /// <summary>
        /// This is server-only: MeleeRpc ignores swings that arrive before this time.
        /// </summary>
        float _serverNextMelee;

        /// <summary>
        /// ResetInventory copies this loadout into the slots; it starts as Frag and Smoke.
        /// </summary>
        EquipmentType _pendingLethal = EquipmentType.Frag;
        EquipmentType _pendingTactical = EquipmentType.Smoke;

        Player.PlayerInputReader _input;
        Networking.PlayerNetwork _net;
        Combat.Health _health;
        Camera _cam;
        Weapons.Weapon _weapon;             // owner-only: for the arc's tracer material and nothing else.

        /// <summary>
        /// Owner-only priming state records which slot is held and since when, which drives cooking
        /// and the forced throw.
        /// </summary>
        bool _priming;
        EquipmentSlot _primingSlot;
        float _primeStart;
        /// <summary>
        /// This is the owner-only earliest time for the next swing.
        /// </summary>
        float _nextMelee;
        LineRenderer _arc;

        GameObject _heldGrenade;
        GameObject _knife;
        Transform _holder;
        EquipmentType _heldType;        // which grenade the hand model is, so it can follow a respawn-time loadout change

        /// <summary>
        /// These start at -10 s so IsThrowing and IsMeleeing are false from the first frame.
        /// </summary>
        float _throwStart = -10f;
        float _meleeStart = -10f;

        // True for ~0.45s after releasing, so the arm still reads as "throwing" even though the
        // projectile itself spawns instantly.
        public bool IsThrowing => Time.time - _throwStart < 0.45f;
        /// <summary>
        /// This is the fraction of the 0.45 s throw window: 0.225 s after release gives 0.5, and it
        /// stays at 1 once the window is over.
        /// </summary>
        public float ThrowProgress => Mathf.Clamp01((Time.time - _throwStart) / 0.45f);

        // The model the arm should follow right now — the priming grenade or the drawn melee,
        // whichever is up; null otherwise, so the arm falls back to the weapon.
        public Transform HeldModel => _priming && _heldGrenade != null ? _heldGrenade.transform
            : IsMeleeing && _knife != null ? _knife.transform : null;

        // The grenade or the knife in your hand. Real model when the import is there, the old
        // primitives when it isn't — a missing asset should cost the look of the thing, not the thing.
        static GameObject HandModel(string key, Transform parent)
        {
            // The Resources path is built from the key, for example CombatKnife or a grenade
            // type's name.
            var asset = Resources.Load<GameObject>("Equipment/Model_" + key);
            // A null result tells the caller to keep its primitive model.
            if (asset == null || parent == null) return null;
            var go = Object.Instantiate(asset, parent, false);
            // Shadows are turned off so the first-person model casts none into the world.
            foreach (var r in go.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The model is returned inactive; UpdateOwnerVisuals shows it only while priming or
            // meleeing.
            go.SetActive(false);
            return go;
        }

        public bool IsPriming => _priming;
        public bool IsMeleeing => Time.time - _meleeStart < MeleeAnimTime;
        /// <summary>
        /// This is the catalog record for whichever slot is priming, read live so it follows a
        /// change to that slot's type.
        /// </summary>
        public EquipmentInfo PrimingInfo => EquipmentCatalog.Get(_primingSlot == EquipmentSlot.Lethal ? Lethal.Value : Tactical.Value);

        // Time left before cooking the priming grenade off. -1 when it isn't cookable / nothing is primed.
        public float CookRemaining => !_priming || !PrimingInfo.Cookable
            ? -1f : Mathf.Max(0f, PrimingInfo.Fuse - (Time.time - _primeStart));

        // 0..1 through the current melee swing — drives the knife's lunge.
        public float MeleeProgress => !IsMeleeing ? 0f : (Time.time - _meleeStart) / MeleeAnimTime;

        void Awake()
        {
            // These are fetched on every instance, because both the server RPCs and the owner's
            // Update use health and PlayerNetwork.
            _input = GetComponent<Player.PlayerInputReader>();
            _net = GetComponent<Networking.PlayerNetwork>();
            _health = GetComponent<Combat.Health>();
        }

        public override void OnNetworkSpawn()
        {
            // As soon as the object spawns, the server fills slot types and counts from the
            // pending loadout.
            if (IsServer) ResetInventory();

            if (IsOwner)
            {
                // The camera and weapon are found before BuildOwnerVisuals, which does nothing
                // without a camera.
                _cam = GetComponentInChildren<Camera>(true);
                _weapon = GetComponentInChildren<Weapons.Weapon>(true);
                SelectRpc(EquipmentCatalog.PreferredLethal, EquipmentCatalog.PreferredTactical);
                BuildOwnerVisuals();
            }
        }

        /// <summary>Owner-side: sends a new loadout pick to the server.</summary>
        public void Select(EquipmentType lethal, EquipmentType tactical)
        {
            // The call is ignored before spawn and on non-owners, because the RPC goes from owner
            // to server.
            if (IsOwner && IsSpawned) SelectRpc(lethal, tactical);
        }

        /// <summary>
        /// The method is public but server-guarded, so outside callers can refill both slots; each
        /// count is the catalog count for its type.
        /// </summary>
        public void ResetInventory()
        {
            if (!IsServer) return;
            Lethal.Value = _pendingLethal;
            Tactical.Value = _pendingTactical;
            LethalCount.Value = EquipmentCatalog.Get(_pendingLethal).Count;
            TacticalCount.Value = EquipmentCatalog.Get(_pendingTactical).Count;
        }

        // A refund has to fit the slot's own catalog record — never more lethals than this loadout carries.
        public bool ServerRefund(EquipmentType type)
        {
            // Only the lethal slot takes refunds, and only when its current type matches the
            // refunded one.
            if (!IsServer || Lethal.Value != type) return false;
            int max = EquipmentCatalog.Get(type).Count;
            // The refund is capped at the catalog count: with a count of 2, a refund at 1 raises
            // it to 2 and returns true, but one at 2 returns false.
            if (LethalCount.Value >= max) return false;
            LethalCount.Value++;
            return true;
        }

        /// <summary>
        /// This is true only while a TeamDeathmatch instance exists and its state is Playing; both
        /// owner input and the server checks depend on it.
        /// </summary>
        static bool Playing => Game.TeamDeathmatch.Instance != null && Game.TeamDeathmatch.Instance.State.Value == Game.MatchState.Playing;

        void Update()
        {
            // Only the spawned owner reads input here; the server acts only through the RPCs.
            if (!IsSpawned || !IsOwner) return;

            // When the player is dead, input is off or the match isn't running, any prime is
            // dropped and both animation timers are cleared, so no throw is sent and the arm
            // returns to the weapon.
            if (_health.IsDead || !_input.GameplayActive || !Playing)
            {
                CancelPriming();
                _throwStart = _meleeStart = -10f;
                UpdateOwnerVisuals();
                return;
            }

            // Melee runs first and sets _meleeStart, so IsMeleeing stops a prime from starting in
            // the same frame.
            if (_input.MeleePressed && Time.time >= _nextMelee && !_priming) Melee();

            if (!_priming && !IsMeleeing)
            {
                // Lethal wins if both buttons are pressed, and a slot with no items ignores its
                // button.
                if (_input.LethalPressed && LethalCount.Value > 0) Begin(EquipmentSlot.Lethal);
                else if (_input.TacticalPressed && TacticalCount.Value > 0) Begin(EquipmentSlot.Tactical);
            }

            if (_priming)
            {
                // Only the button of the slot that began priming counts, so holding the other
                // button does not keep the item primed.
                bool held = _primingSlot == EquipmentSlot.Lethal ? _input.LethalHeld : _input.TacticalHeld;
                var info = PrimingInfo;
                // A cookable item is thrown 0.05 s before its fuse runs out, for example at 2.95 s
                // for a 3 s fuse, so it never cooks off in the hand.
                bool forced = info.Cookable && Time.time - _primeStart >= info.Fuse - 0.05f;
                // Because release throws, a press and release in the same frame throws at once
                // with almost no cook time.
                if (!held || forced) Throw();
            }

            // Visuals update after input, so the hand and arc show this frame's state.
            UpdateOwnerVisuals();
        }

        void Begin(EquipmentSlot slot)
        {
            var info = EquipmentCatalog.Get(slot == EquipmentSlot.Lethal ? Lethal.Value : Tactical.Value);
            // Placed items skip priming: one press asks the server to place, and the server then
            // uses its own transform rather than these values.
            if (info.Placed)
            {
                PlaceRpc(transform.position, transform.forward);
                return;
            }
            _priming = true;
            _primingSlot = slot;
            // The prime start time feeds the cook time, the forced throw and CookRemaining.
            _primeStart = Time.time;
            var lib = AudioLibrary.Instance;
            // The pin sound plays only for cookable items, at roughly head height.
            if (lib != null && info.Cookable) AudioLibrary.PlayAt(lib.pinPull, transform.position + Vector3.up * 1.4f, 0.6f, 0.05f, 15f);
        }

        void Throw()
        {
            // Cook time is the elapsed priming time for cookable items and 0 otherwise, and it
            // goes to the server with the throw.
            float cook = PrimingInfo.Cookable ? Time.time - _primeStart : 0f;
            _priming = false;
            // _throwStart is set even without a camera, so the arm still animates although nothing
            // is sent.
            _throwStart = Time.time;
            if (_cam == null) return;
            // The camera position and forward are sent, and the slot tells the server which item
            // to use.
            ThrowRpc(_primingSlot, _cam.transform.position, _cam.transform.forward, cook);
            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.throwWhoosh, transform.position + Vector3.up * 1.4f, 0.5f, 0.1f, 15f);
        }

        void CancelPriming() => _priming = false;

        void Melee()
        {
            // The cooldown and animation start locally before the server answers, so the swing
            // shows without waiting.
            _nextMelee = Time.time + MeleeCooldown;
            _meleeStart = Time.time;
            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.meleeSwing, transform.position + Vector3.up * 1.4f, 0.6f, 0.1f, 15f);
            // Only the camera ray is sent; the server does the hit test.
            if (_cam != null) MeleeRpc(_cam.transform.position, _cam.transform.forward);
        }

        bool ServerCanAct(ulong sender)
        {
            // Requests are accepted only from the owning client, for a living player, during a
            // running match.
            return sender == OwnerClientId && !_health.IsDead && Playing;
        }

        /// <summary>
        /// NaN or infinite values are rejected, as is any origin more than 3 m from the eye point
        /// 1.62 m above the player's position; a claim 4 m away, for example, is dropped.
        /// </summary>
        bool PlausibleOrigin(Vector3 origin) =>
            Finite(origin)
            && Vector3.Distance(origin, transform.position + Vector3.up * 1.62f) <= OriginTolerance;

        /// <summary>
        /// Lets non-owners start the throwing pose.
        /// </summary>
        [Rpc(SendTo.NotOwner)]
        void ThrowVisualRpc() => _throwStart = Time.time;

        [Rpc(SendTo.Server)]
        void PlaceRpc(Vector3 position, Vector3 forward, RpcParams rpc = default)
        {
            // The count is checked on the lethal slot, and the client's position and forward are
            // never used.
            if (!ServerCanAct(rpc.Receive.SenderClientId) || LethalCount.Value <= 0) return;

            var info = EquipmentCatalog.Get(Lethal.Value);
            // A type that isn't a placed item is rejected, whatever the owner sent.
            if (!info.Placed) return;

            // Placed from the server's own view of the player, not from what the client sends,
            // and levelled to the floor in front of them.
            var flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            var flatForward = flat.normalized;
            // The probe starts 0.8 m ahead and 0.6 m up and reaches down 2 m, so floor up to 1.4 m
            // below the player's position counts.
            if (!Physics.Raycast(transform.position + flatForward * 0.8f + Vector3.up * 0.6f, Vector3.down,
                out var ground, 2f, NfLayers.WorldMask, QueryTriggerInteraction.Ignore)) return;
            // The count drops only after ground is found; without ground the request fails and
            // nothing is spent.
            LethalCount.Value--;
            // Placed items get zero velocity, face along the flattened forward and take the
            // catalog fuse.
            Spawn(Lethal.Value, ground.point, Quaternion.LookRotation(flatForward, Vector3.up), Vector3.zero, info.Fuse);
        }

        void Spawn(EquipmentType type, Vector3 position, Quaternion rotation, Vector3 velocity, float fuse)
        {
            // ServerInit gets the type, the thrower's PlayerNetwork, the velocity and the fuse
            // before Spawn replicates the object.
            var go = Instantiate(projectilePrefab, position, rotation);
            go.GetComponent<ThrowableProjectile>().ServerInit(type, _net, velocity, fuse);
            go.GetComponent<NetworkObject>().Spawn(true);
        }

        [Rpc(SendTo.Server)]
        void MeleeRpc(Vector3 origin, Vector3 direction, RpcParams rpc = default)
        {
            // Sender, liveness, match state, origin and direction are all checked before the
            // cooldown is touched, so a rejected request doesn't use it up.
            if (!ServerCanAct(rpc.Receive.SenderClientId) || !PlausibleOrigin(origin) || !Finite(direction)) return;
            if (Time.time < _serverNextMelee) return;
            // The server gap of 0.72 s is shorter than the owner's 0.9 s, so swings sent at the
            // owner's pace still pass when they arrive slightly unevenly.
            _serverNextMelee = Time.time + 0.72f;
            // The direction is normalised here because it comes from the client.
            direction.Normalize();

            // The mask limits the cast to the hitbox layer. The world blocking
            // check is done separately afterwards by the linecast.
            var hits = Physics.SphereCastAll(origin, MeleeRadius, direction, MeleeRange, 1 << NfLayers.Hitbox, QueryTriggerInteraction.Ignore);
            // These hold the nearest valid hit so far and its RaycastHit.
            Combat.Hitbox target = null;
            var targetHit = default(RaycastHit);
            foreach (var h in hits)
            {
                if (!h.collider.TryGetComponent(out Combat.Hitbox hb)) continue;
                // Hitboxes with no owner, the attacker's own hitboxes and those of dead players
                // are skipped.
                if (hb.Owner == null || hb.Owner.gameObject == gameObject || hb.Owner.IsDead) continue;
                var targetNet = hb.Owner.GetComponent<Networking.PlayerNetwork>();
                // Teammates are skipped unless the attacker's team is -1, in which case anyone can
                // be hit.
                if (targetNet != null && _net.Team.Value != -1 && targetNet.Team.Value == _net.Team.Value) continue;
                // Only the closest hit is kept; hits at 1.4 m and 0.9 m give the 0.9 m one.
                if (target == null || h.distance < targetHit.distance) { target = hb; targetHit = h; }
            }
            if (target == null) return;

            // A sphere that already overlaps at the start of the sweep reports point zero and
            // distance 0, so the point falls back along the ray, in that case to the origin
            // itself.
            var point = targetHit.point == Vector3.zero ? origin + direction * targetHit.distance : targetHit.point;
            // A knife doesn't hit through a wall.
            if (Physics.Linecast(origin, point, out var block, NfLayers.WorldMask, QueryTriggerInteraction.Ignore)
                && block.rigidbody == null) return;

            // Damage is a fixed 150 to the body zone, and the target's death state after the hit
            // goes into the confirmation.
            var health = target.Owner;
            health.TakeDamage(new Combat.DamageInfo
            {
                Amount = MeleeDamage, Point = point, Direction = direction,
                Zone = Combat.HitZone.Body, Instigator = gameObject, Source = "Messer"
            });
            // The hit is confirmed through the attacker's PlayerNetwork, including whether the
            // target died.
            _net.ServerConfirmHit(point, Combat.HitZone.Body, MeleeDamage, health.IsDead, health.NetworkObject);
            // Every client plays the impact sound at the hit point.
            MeleeHitRpc(point);
        }

        [Rpc(SendTo.Everyone)]
        void MeleeHitRpc(Vector3 point)
        {
            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.meleeHit, point, MeleeCooldown, 0.08f, 25f);
        }

        /// <summary>
        /// This is true only when all three components are neither NaN nor infinite.
        /// </summary>
        static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        // ------------------------------------------------------------------
        // Ours alone: the arc, and the small figure in the hand.
        // ------------------------------------------------------------------

        void BuildOwnerVisuals()
        {
            // Every owner model is parented to the camera, so nothing is built without one.
            if (_cam == null) return;
            var cam = _cam.transform;

            // The arc object has no parent and draws in world space, so OnNetworkDespawn destroys
            // it separately.
            var arcGo = new GameObject("ThrowArc");
            _arc = arcGo.AddComponent<LineRenderer>();
            _arc.useWorldSpace = true;
            _arc.startWidth = 0.025f; _arc.endWidth = 0.06f;
            _arc.numCapVertices = 2;
            _arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The line borrows the weapon's tracer material and keeps its default material when
            // there is no weapon.
            if (_weapon != null) _arc.sharedMaterial = _weapon.TracerMaterial;
            _arc.enabled = false;

            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.SetColor("_BaseColor", new Color(0.24f, 0.27f, 0.18f));
            // The sphere is the hand grenade until UpdateOwnerVisuals swaps in a model for the
            // primed type.
            _heldGrenade = Primitive(PrimitiveType.Sphere, cam, new Vector3(0.20f, -0.20f, 0.42f), new Vector3(0.07f, 0.08f, 0.07f), mat);
            _heldGrenade.SetActive(false);
            // _holder keeps the camera as the parent for later grenade models.
            _holder = cam;

            var steel = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            steel.SetColor("_BaseColor", new Color(0.65f, 0.67f, 0.70f));
            steel.SetFloat("_Smoothness", 0.8f);
            var black = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            black.SetColor("_BaseColor", new Color(0.07f, 0.07f, 0.08f));
            // The knife tries the imported model first and builds a primitive blade and grip only
            // when that model is absent.
            _knife = HandModel("CombatKnife", cam);
            if (_knife == null)
            {
                _knife = new GameObject("MeleeKnife");
                _knife.transform.SetParent(cam, false);
                Primitive(PrimitiveType.Cube, _knife.transform, new Vector3(0f, 0f, 0.10f), new Vector3(0.008f, 0.03f, 0.17f), steel);
                Primitive(PrimitiveType.Cube, _knife.transform, new Vector3(0f, -0.005f, -0.04f), new Vector3(0.022f, 0.03f, 0.10f), black);
            }
            _knife.SetActive(false);
        }

        static GameObject Primitive(PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Material material)
        {
            var go = GameObject.CreatePrimitive(type);
            // The collider is removed so the hand model never collides with the world; Destroy
            // takes effect at the end of the frame.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        void UpdateOwnerVisuals()
        {
            if (_cam == null) return;

            if (_priming)
            {
                var type = _primingSlot == EquipmentSlot.Lethal ? Lethal.Value : Tactical.Value;
                // The grenade model is reloaded only when the primed type differs from the last
                // type tried.
                if (type != _heldType)
                {
                    // _heldType updates even when loading fails, so a missing asset isn't retried
                    // every frame.
                    _heldType = type;
                    var model = HandModel(type.ToString(), _holder);
                    if (model != null)
                    {
                        // The old model is destroyed only after a new one has loaded; otherwise
                        // the current one stays.
                        Object.Destroy(_heldGrenade);
                        _heldGrenade = model;
                        _heldGrenade.transform.localPosition = new Vector3(0.20f, -0.20f, 0.42f);
                        _heldGrenade.transform.localRotation = Quaternion.Euler(-15f, -20f, 10f);
                    }
                }
            }
            // The grenade is visible exactly while priming, and SetActive is called only when that
            // changes.
            if (_heldGrenade != null && _heldGrenade.activeSelf != _priming) _heldGrenade.SetActive(_priming);

            if (_knife != null)
            {
                bool draw = IsMeleeing;
                if (_knife.activeSelf != draw) _knife.SetActive(draw);
                if (draw)
                {
                    // The sine of progress rises from 0 to 1 and falls back, so the knife lunges
                    // out and returns; at progress 0.5 it reaches the far pose.
                    float t = Mathf.Sin(MeleeProgress * Mathf.PI);
                    _knife.transform.localPosition = Vector3.Lerp(new Vector3(0.28f, -0.30f, 0.20f), new Vector3(0.05f, -0.12f, 0.55f), t);
                    _knife.transform.localRotation = Quaternion.Euler(Mathf.Lerp(40f, 0f, t), Mathf.Lerp(-35f, -5f, t), -70f);
                }
            }

            if (_arc == null) return;
            // The arc is shown only while priming and only when the trajectory setting is on.
            bool show = _priming && GameSettings.ShowTrajectory;
            if (_arc.enabled != show) _arc.enabled = show;
            if (!show) return;

            var info = PrimingInfo;
            var p = EquipmentCatalog.ThrowOrigin(_cam.transform);
            var velocity = EquipmentCatalog.ThrowVelocity(_cam.transform.forward, info.ThrowSpeed);
            // Room is made for 90 points, then trimmed to the number actually used.
            _arc.positionCount = 90;
            int n = 0;
            _arc.SetPosition(n++, p);
            // Stops at the first wall, where the grenade will: the arc is a prediction, not a ray.
            for (int i = 1; i < 90; i++)
            {
                // Each step covers 0.03 s with gravity added after the move, so 89 steps cover
                // about 2.67 s of flight.
                var next = p + velocity * 0.03f;
                velocity += Physics.gravity * 0.03f;
                if (Physics.Linecast(p, next, out var hit, NfLayers.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    // The wall hit point becomes the last point of the arc.
                    _arc.SetPosition(n++, hit.point);
                    break;
                }
                _arc.SetPosition(n++, next);
                p = next;
            }
            // n is 90 when nothing is hit and smaller when a wall stops the arc.
            _arc.positionCount = n;
        }

        public override void OnNetworkDespawn()
        {
            // Only the arc lives outside this object, so it is destroyed here; the hand models are
            // children of the camera.
            if (_arc != null) Destroy(_arc.gameObject);
        }
    }
}
