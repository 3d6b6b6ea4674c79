/*
 * Runs a thrown or placed piece of equipment as a networked object whose gameplay is decided on
 * the server. ServerInit stores the type, thrower, launch velocity and fuse, and OnNetworkSpawn
 * copies them into network variables, launches or pins the rigidbody and sets the server-time
 * deadline in DetonateAt. Each frame the server sweeps fast projectiles for hitbox contacts,
 * sticks knives and semtex to what they touch, arms and triggers claymores, lets a planted knife
 * return to its thrower, and despawns or detonates once the deadline passes. Detonate applies area
 * damage and force, then DetonateRpc plays the matching effect on every machine, while clients
 * only draw, blink and toggle lasers from the synced state.
 */
using System.Collections;
using System.Collections.Generic;
using Nightfall.Combat;
using Nightfall.Effects;
using Nightfall.Networking;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Equipment
{
    /// <summary>
    /// One thrown (or placed) piece of equipment. Everything that matters runs on the server:
    /// physics, sticking, knife hits, claymore arming and the deferred detonation. The client
    /// gets the flight, the fuse blink and the explosion visual, nothing else.
    /// </summary>
    [RequireComponent(typeof(NetworkObject), typeof(Rigidbody))]
    public class ThrowableProjectile : NetworkBehaviour
    {
        /// <summary>
        /// Every spawned projectile on this machine, added in OnNetworkSpawn and removed in
        /// OnNetworkDespawn.
        /// </summary>
        public static readonly List<ThrowableProjectile> Active = new List<ThrowableProjectile>();
        /// <summary>
        /// Scratch buffers shared by all instances so the physics queries allocate nothing; a query
        /// fills at most 8 or 64 results respectively.
        /// </summary>
        static readonly RaycastHit[] CastHits = new RaycastHit[8];
        static readonly Collider[] OverlapHits = new Collider[64];

        /// <summary>
        /// Looked up from the catalog on each access, so it always follows the current synced Type.
        /// </summary>
        public EquipmentInfo Info => EquipmentCatalog.Get(Type.Value);

        /// <summary>
        /// Set by Detonate on the server and by DetonateRpc on clients; once true, the server stops
        /// ticking, sweeping and reacting to collisions, and ClientTick stops blinking.
        /// </summary>
        public bool Detonated { get; private set; }

        const float ClaymoreArmDelay = 1.5f;
        const float ClaymoreTriggerRange = 3.2f;
        /// <summary>
        /// Cosine of the claymore's horizontal trigger half-angle: acos(0.57) is about 55 degrees
        /// to either side of its forward direction.
        /// </summary>
        const float ClaymoreTriggerCos = 0.57f;
        const float KnifePickupRange = 1.6f;

        public readonly NetworkVariable<EquipmentType> Type = new NetworkVariable<EquipmentType>();
        /// <summary>
        /// -1 means the thrower had no team, which IsEnemy treats as every other player being an
        /// enemy.
        /// </summary>
        public readonly NetworkVariable<int> ThrowerTeam = new NetworkVariable<int>(-1);
        public readonly NetworkVariable<NetworkObjectReference> Thrower = new NetworkVariable<NetworkObjectReference>();
        public readonly NetworkVariable<bool> Armed = new NetworkVariable<bool>();
                                                         // claymore armed, knife stuck
        public readonly NetworkVariable<double> DetonateAt = new NetworkVariable<double>(); // server time

        /// <summary>
        /// Server-only state below: the stuck fields hold the projectile's pose in the local space
        /// of whatever it is stuck to, and _lastPosition is the start of the next sweep.
        /// </summary>
        Rigidbody _rb;
        Vector3 _initialVelocity;
        float _spawnTime;
        float _nextBounceSound;
        Transform _stuckTo;
        Vector3 _stuckLocalPosition;
        Quaternion _stuckLocalRotation;
        Vector3 _lastPosition;
        PlayerNetwork _thrower;

        GameObject _visual;
        Renderer _blink;
        LaserBeam[] _lasers;
        EquipmentType _initType;
        float _fuseOnSpawn;

        /// <summary>
        /// Material caches shared by every projectile, filled lazily by Lit and Unlit.
        /// </summary>
        static Material _olive, _dark, _metal, _red, _white, _blue, _gray;

        /// <summary>
        /// Clears the static list at the start of each play session so entries from a previous run
        /// cannot linger when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Active.Clear();

        void Awake()
        {
            _rb = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Must run on the server before the object is spawned, because OnNetworkSpawn reads these
        /// fields to fill the network variables and launch the body.
        /// </summary>
        public void ServerInit(EquipmentType type, PlayerNetwork thrower, Vector3 velocity, float fuse)
        {
            _initType = type;
            _thrower = thrower;
            _initialVelocity = velocity;
            _fuseOnSpawn = fuse;
        }

        public override void OnNetworkSpawn()
        {
            Active.Add(this);

            // The server publishes type, team and thrower; clients receive them through the
            // network variables.
            if (IsServer)
            {
                Type.Value = _initType;
                ThrowerTeam.Value = _thrower != null ? _thrower.Team.Value : -1;
                if (_thrower != null) Thrower.Value = _thrower.NetworkObject;
            }
            else
            {
                // Rebuilds the client visual whenever the synced type changes; BuildVisual
                // destroys any previous visual first.
                Type.OnValueChanged += (_, _) => BuildVisual();
            }

            BuildVisual();

            if (!IsServer) return;

            _spawnTime = Time.time;
            _lastPosition = transform.position;
            // The deadline is in server time so clients can compare it against their own
            // ServerTime for the fuse blink.
            DetonateAt.Value = NetworkManager.ServerTime.Time + _fuseOnSpawn;

            // Placed equipment stays where it was put; thrown equipment gets its launch velocity
            // plus a random spin of up to 8 rad/s.
            if (Info.Placed)
            {
                _rb.isKinematic = true;
            }
            else
            {
                _rb.isKinematic = false;
                _rb.linearVelocity = _initialVelocity;
                _rb.angularVelocity = Random.insideUnitSphere * 8f;
            }

            // Stops the projectile colliding with the thrower's own colliders, including inactive
            // ones, so it does not hit or stick to them as it leaves the hand.
            if (_thrower != null)
            {
                var own = GetComponent<Collider>();
                foreach (var c in _thrower.GetComponentsInChildren<Collider>(true))
                {
                    if (own != null) Physics.IgnoreCollision(own, c);
                }
            }
        }

        public override void OnNetworkDespawn() => Active.Remove(this);

        // --- Server: flight ---

        void FixedUpdate()
        {
            // Only unstuck, unarmed knives and semtex are swept; once planted they no longer need
            // hit detection.
            if (!IsServer || !IsSpawned || Detonated) return;

            var type = Type.Value;

            if (_stuckTo == null && !Armed.Value && (type == EquipmentType.ThrowingKnife || type == EquipmentType.Semtex))
            {
                // Knives and semtex are small and fast; sweep between physics steps so they cannot
                // tunnel through a player.
                Vector3 delta = transform.position - _lastPosition;
                float dist = delta.magnitude;
                if (dist > 0.001f)
                {
                    // Sweeps a 0.08 m sphere from last step's position to this one against the
                    // hitbox layer only; the first hit that belongs to someone other than the
                    // thrower plants the projectile and ends the loop.
                    int count = Physics.SphereCastNonAlloc(_lastPosition, 0.08f, delta / dist, CastHits, dist, 1 << NfLayers.Hitbox, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < count; i++)
                    {
                        var hit = CastHits[i];
                        if (!hit.collider.TryGetComponent(out Hitbox hitbox) || hitbox.Owner == null) continue;
                        if (_thrower != null && hitbox.Owner.gameObject == _thrower.gameObject) continue;
                        OnHitTarget(hitbox, hit.point);
                        break;
                    }
                }
            }

            // Updated every step, even when no sweep runs, so the next sweep covers only one
            // step's movement.
            _lastPosition = transform.position;
        }

        void Update()
        {
            if (IsServer && IsSpawned && !Detonated) ServerTick();
            if (IsSpawned) ClientTick();
        }

        void ServerTick()
        {
            // Re-applies the stored local pose every frame so a stuck projectile follows a moving
            // target.
            if (_stuckTo != null)
            {
                transform.SetPositionAndRotation(
                    _stuckTo.TransformPoint(_stuckLocalPosition),
                    _stuckTo.rotation * _stuckLocalRotation);
            }

            var type = Type.Value;

            if (type == EquipmentType.Claymore)
            {
                // A claymore arms 1.5 s after spawn; the RPC plays the arming sound everywhere,
                // and clients switch the lasers on from the synced Armed flag.
                if (!Armed.Value && Time.time - _spawnTime >= ClaymoreArmDelay)
                {
                    Armed.Value = true;
                    ArmedRpc();
                }

                // Example: an enemy 2 m ahead and 2 m to the side is 2.83 m away on the ground
                // plane (within 3.2) at 45 degrees (dot 0.71, above 0.57), so the claymore fires
                // unless the world blocks the line.
                if (Armed.Value && EnemyInFront())
                {
                    Detonate();
                }
            }
            else if (type == EquipmentType.ThrowingKnife)
            {
                // A planted knife comes back into the thrower's hand.
                if (Armed.Value && _thrower != null && !_thrower.Health.IsDead &&
                    Vector3.Distance(_thrower.transform.position + Vector3.up, transform.position) < KnifePickupRange)
                {
                    // The knife is only removed when ServerRefund accepts it; the early return
                    // skips the expiry check for a despawned object.
                    var eq = _thrower.GetComponent<PlayerEquipment>();
                    if (eq != null && eq.ServerRefund(EquipmentType.ThrowingKnife))
                    {
                        NetworkObject.Despawn();
                        return;
                    }
                }
            }

            // A knife stuck in a player gets its deadline reset to 3 s after the hit by
            // OnHitTarget; other knives and claymores use the fuse given at spawn.
            if (NetworkManager.ServerTime.Time >= DetonateAt.Value)
            {
                // A knife or an untriggered claymore just expires, it does not explode.
                if (type == EquipmentType.ThrowingKnife || type == EquipmentType.Claymore)
                {
                    NetworkObject.Despawn();
                }
                else
                {
                    Detonate();
                }
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            if (!IsServer || !IsSpawned || Detonated) return;

            var type = Type.Value;

            // Semtex and knives stick on their first contact; every other type bounces and only
            // makes sound.
            if (type == EquipmentType.Semtex || type == EquipmentType.ThrowingKnife)
            {
                if (_stuckTo != null || Armed.Value) return; // already planted somewhere

                ContactPoint contact = collision.GetContact(0);
                var health = collision.collider.GetComponentInParent<Health>();
                // Touching any damageable object other than the thrower counts as a hit on the
                // hitbox closest to the contact point; otherwise the projectile sticks to the
                // surface.
                if (health != null && (_thrower == null || health.gameObject != _thrower.gameObject))
                {
                    var hitbox = NearestHitbox(health, contact.point);
                    if (hitbox != null)
                    {
                        OnHitTarget(hitbox, contact.point);
                        return;
                    }
                }

                StickTo(collision.transform, contact.point, contact.normal);
                // Only the knife sets Armed on a surface; semtex is marked as planted solely
                // through _stuckTo.
                if (type == EquipmentType.ThrowingKnife)
                {
                    Armed.Value = true;
                    ImpactRpc(contact.point, true);
                }
            }
            else // everything that bounces
            {
                // Bounce sounds need a relative speed above 1.5 and are spaced at least 0.15 s
                // apart, so a rolling grenade does not spam audio.
                if (Time.time >= _nextBounceSound && collision.relativeVelocity.magnitude > 1.5f)
                {
                    _nextBounceSound = Time.time + 0.15f;
                    ImpactRpc(collision.contacts[0].point, false);
                }
            }
        }

        /// <summary>
        /// Freezes the body, pushes the projectile 0.03 m off the surface along the normal, then
        /// stores its pose relative to the target for ServerTick to re-apply.
        /// </summary>
        void StickTo(Transform target, Vector3 point, Vector3 normal)
        {
            if (!_rb.isKinematic)
            {
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.isKinematic = true;
            }
            _stuckTo = target;
            transform.position = point + normal * 0.03f;
            _stuckLocalPosition = target.InverseTransformPoint(transform.position);
            _stuckLocalRotation = Quaternion.Inverse(target.rotation) * transform.rotation;
        }

        /// <summary>
        /// Compares squared distances from each hitbox's origin to the point; returns null when the
        /// object has no Hitbox children.
        /// </summary>
        static Hitbox NearestHitbox(Health health, Vector3 point)
        {
            Hitbox best = null;
            float bestDist = float.MaxValue;
            foreach (var hitbox in health.GetComponentsInChildren<Hitbox>())
            {
                float d = (hitbox.transform.position - point).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = hitbox;
                }
            }
            return best;
        }

        void OnHitTarget(Hitbox hitbox, Vector3 point)
        {
            var type = Type.Value;
            // The travel direction is read before StickTo zeroes the velocity, otherwise the
            // damage direction would always be zero.
            Vector3 direction = _rb.linearVelocity.normalized;

            // The stick normal is the direction from the hit point back to the projectile, so it
            // is pushed slightly out of the target.
            StickTo(hitbox.transform, point, (transform.position - point).normalized);

            if (type == EquipmentType.ThrowingKnife)
            {
                Armed.Value = true;
                ImpactRpc(point, true);
                // The knife deals its full catalog damage; semtex only sticks here and does its
                // damage when it detonates.
                if (CanDamage(hitbox.Owner))
                {
                    DealDamage(hitbox.Owner, Info.MaxDamage, point, direction, hitbox.Zone);
                }
                if (hitbox.Owner.GetComponent<PlayerNetwork>() != null)
                {
                    // A knife stuck in a player expires 3 s later instead of staying until its
                    // fuse runs out.
                    DetonateAt.Value = NetworkManager.ServerTime.Time + 3.0;
                }
            }
        }

        // --- Claymore ---

        bool EnemyInFront()
        {
            // Measures from 0.2 m above the claymore to 0.8 m above each player's origin, checking
            // horizontal distance, horizontal angle and line of sight in that order.
            Vector3 from = transform.position + Vector3.up * 0.2f;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;

            foreach (var player in PlayerNetwork.All)
            {
                if (player.Health.IsDead || !IsEnemy(player)) continue;
                Vector3 to = player.transform.position + Vector3.up * 0.8f - from;
                Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
                if (flat.magnitude > ClaymoreTriggerRange) continue;
                if (Vector3.Dot(flat.normalized, forward) < ClaymoreTriggerCos) continue;
                if (Blocked(from, from + to)) continue;
                return true;
            }
            return false;
        }

        // --- Detonation ---

        public void Detonate()
        {
            // Runs at most once, and only on the server; the flag also blocks FixedUpdate, Update
            // and collision handling from then on.
            if (!IsServer || Detonated) return;
            Detonated = true;

            var info = Info;
            Vector3 point = transform.position;

            // Types without damage or radius, such as smoke, skip the damage pass but still send
            // the effect RPC.
            if (info.MaxDamage > 0f && info.Radius > 0f)
            {
                ApplyExplosion(point, info);
            }

            DetonateRpc(point, transform.forward);
            StartCoroutine(DespawnSoon());
        }

        IEnumerator DespawnSoon()
        {
            // Let the explosion RPC out and the reliable channel flush before the object is gone.
            yield return new WaitForSeconds(0.2f);
            if (IsSpawned) NetworkObject.Despawn();
        }

        /// <summary>
        /// Gathers every Health whose hitbox overlaps the radius into a set, so a player with
        /// several hitboxes is damaged once, then checks team, claymore direction and line of sight
        /// to the torso before applying distance-scaled damage.
        /// </summary>
        void ApplyExplosion(Vector3 position, EquipmentInfo info)
        {
            bool frontOnly = Type.Value == EquipmentType.Claymore;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 from = position + Vector3.up * 0.15f;

            var hit = new HashSet<Health>();
            int count = Physics.OverlapSphereNonAlloc(position, info.Radius, OverlapHits, 1 << NfLayers.Hitbox, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!OverlapHits[i].TryGetComponent(out Hitbox hitbox) || hitbox.Owner == null) continue;
                hit.Add(hitbox.Owner);
            }

            foreach (var health in hit)
            {
                if (health.IsDead || !CanDamage(health)) continue;

                Vector3 torso = health.transform.position + Vector3.up * 1.0f;
                Vector3 toTorso = torso - from;
                float dist = toTorso.magnitude;

                // A claymore hurts anyone within 1.5 m; farther out the target must lie within
                // about 66 degrees of its forward direction (dot 0.4).
                if (frontOnly && dist > 1.5f && Vector3.Dot(toTorso.normalized, forward) < 0.4f)
                    continue;

                if (Blocked(from, torso)) continue;

                // Damage falloff comes from the catalog; targets for which it returns zero or less
                // are skipped.
                float damage = EquipmentCatalog.DamageAt(info, dist);
                if (damage <= 0f) continue;

                DealDamage(health, damage, torso, toTorso.normalized, HitZone.Body);
            }

            // Loose rigidbodies in range get shoved too.
            count = Physics.OverlapSphereNonAlloc(position, info.Radius, OverlapHits, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var body = OverlapHits[i].attachedRigidbody;
                if (body == null || body.isKinematic || body == _rb) continue;
                body.AddExplosionForce(info.MaxDamage * 3f, position, info.Radius, 0.6f, ForceMode.Impulse);
            }
        }

        void DealDamage(Health health, float amount, Vector3 point, Vector3 direction, HitZone zone)
        {
            health.TakeDamage(new DamageInfo
            {
                Amount = amount,
                Point = point,
                Direction = direction,
                Zone = zone,
                Instigator = _thrower != null ? _thrower.gameObject : null,
                Source = Info.Name
            });

            // The thrower gets a hit confirmation for damage to others, never for hurting
            // themselves.
            if (_thrower != null && health.gameObject != _thrower.gameObject)
            {
                _thrower.ServerConfirmHit(point, zone, amount, health.IsDead, health.NetworkObject);
            }
        }

        /// <summary>
        /// Non-player targets can always be damaged and the thrower can damage themselves, while
        /// IsEnemy excludes the thrower, so self-damage reaches the explosion but never triggers a
        /// claymore.
        /// </summary>
        bool CanDamage(Health health)
        {
            var player = health.GetComponent<PlayerNetwork>();
            if (player == null) return true; // not a player: no team check
            if (_thrower != null && player == _thrower) return true; // the thrower can hurt themselves
            return IsEnemy(player);
        }

        bool IsEnemy(PlayerNetwork player)
        {
            if (_thrower != null && player == _thrower) return false;
            return ThrowerTeam.Value == -1 || player.Team.Value != ThrowerTeam.Value;
        }

        /// <summary>
        /// Only the first world hit is checked, and a hit on a collider with a rigidbody does not
        /// count as blocking, so loose props never shield anyone.
        /// </summary>
        static bool Blocked(Vector3 from, Vector3 to)
        {
            return Physics.Linecast(from, to, out RaycastHit hit, NfLayers.WorldMask, QueryTriggerInteraction.Ignore)
                   && hit.rigidbody == null;
        }

        // --- Client ---

        [Rpc(SendTo.ClientsAndHost)]
        void DetonateRpc(Vector3 position, Vector3 forward)
        {
            // Marks the projectile detonated on every machine so ClientTick stops and the model
            // disappears before the server despawns it.
            Detonated = true;
            if (_visual != null) _visual.SetActive(false);

            var info = Info;
            // Knives and any type without a case play no detonation effect.
            switch (Type.Value)
            {
                case EquipmentType.Frag:
                case EquipmentType.Semtex:
                case EquipmentType.Claymore:
                    EquipmentEffects.Explosion(position, info.Radius);
                    break;

                case EquipmentType.Smoke:
                    EquipmentEffects.SmokeCloud(position, info.Radius, info.EffectDuration);
                    break;

                case EquipmentType.Flash:
                    EquipmentEffects.FlashBurst(position);
                    ApplyLocalFlash(position, info);
                    break;

                case EquipmentType.Stun:
                    EquipmentEffects.StunBurst(position);
                    ApplyLocalStun(position, info);
                    break;
            }
        }

        /// <summary>
        /// Plays the knife hit sound or a random bounce sound at the point, and does nothing on a
        /// machine without an AudioLibrary.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void ImpactRpc(Vector3 point, bool knife)
        {
            AudioLibrary lib = AudioLibrary.Instance;
            if (lib == null) return;
            AudioLibrary.PlayAt(knife ? lib.knifeHit : AudioLibrary.Pick(lib.grenadeBounce),
                                point, knife ? 0.8f : 0.5f, 0.1f, 30f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void ArmedRpc()
        {
            AudioLibrary lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.claymoreArm, transform.position, 0.7f, 0f, 15f);
        }

        /// <summary>Whiteout on this machine, scaled by distance and by how directly the local camera faces the burst.</summary>
        static void ApplyLocalFlash(Vector3 position, EquipmentInfo info)
        {
            PlayerNetwork local = PlayerNetwork.Local;
            if (local == null || local.Health.IsDead) return;

            var cam = local.GetComponentInChildren<Camera>();
            if (cam == null) return;

            Vector3 eye = cam.transform.position;
            float dist = Vector3.Distance(eye, position);
            if (dist > info.Radius || Blocked(position + Vector3.up * 0.2f, eye)) return;

            // Example with a 10 m radius: at 5 m falloff is sqrt(0.5), about 0.71; looking
            // straight at it keeps 0.71, facing away scales it to 0.3 of that, about 0.21; anyone
            // closer than 2.5 m gets at least 0.9.
            float falloff = Mathf.Sqrt(1f - dist / info.Radius);
            float facing = Vector3.Dot(cam.transform.forward, (position - eye).normalized);
            float strength = falloff * Mathf.Lerp(0.3f, 1f, (facing + 1f) * 0.5f);
            if (dist < 2.5f) strength = Mathf.Max(strength, 0.9f);

            LocalStatusEffects.ApplyFlash(strength, info.EffectDuration);
        }

        static void ApplyLocalStun(Vector3 position, EquipmentInfo info)
        {
            PlayerNetwork local = PlayerNetwork.Local;
            if (local == null || local.Health.IsDead) return;

            Vector3 chest = local.transform.position + Vector3.up;
            float dist = Vector3.Distance(chest, position);
            if (dist > info.Radius || Blocked(position + Vector3.up * 0.2f, chest)) return;

            // Strength falls linearly from 1 at the burst to 0.3 at the edge of the radius, for
            // example 0.65 at half the radius.
            LocalStatusEffects.ApplyStun(1f - dist / info.Radius * 0.7f, info.EffectDuration);
        }

        void ClientTick()
        {
            // Runs on every machine including the host; it only reads synced state and changes
            // visuals.
            if (Detonated) return;

            if (_blink != null)
            {
                // Blink faster during the last second before the fuse runs out.
                float hz = (float)(DetonateAt.Value - NetworkManager.ServerTime.Time) < 1f ? 12f : 4f;
                _blink.enabled = Mathf.Repeat(Time.time * hz, 1f) < 0.5f;
            }

            if (_lasers != null)
            {
                foreach (var laser in _lasers)
                {
                    // Lasers follow the synced Armed flag and are only written when they differ
                    // from it.
                    if (laser.enabled != Armed.Value) laser.enabled = Armed.Value;
                }
            }
        }

        // --- Visuals ---

        static Material Lit(ref Material cache, Color color, float smoothness = 0.35f)
        {
            // Creates the material once per cache slot; later calls return it unchanged and ignore
            // the colour and smoothness passed in.
            if (cache != null) return cache;
            cache = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            cache.SetColor("_BaseColor", color);
            cache.SetFloat("_Smoothness", smoothness);
            return cache;
        }

        static Material Unlit(ref Material cache, Color color)
        {
            if (cache != null) return cache;
            cache = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            cache.SetColor("_BaseColor", color);
            return cache;
        }

        void BuildVisual()
        {
            // Called on spawn and again on clients when the type changes, so any previous visual
            // is destroyed before a new one is built.
            if (_visual != null) Destroy(_visual);
            _visual = new GameObject("Visual");
            _visual.transform.SetParent(transform, false);
            var root = _visual.transform;

            var type = Type.Value;
            // With no type yet the empty Visual object stays as a placeholder until the type
            // arrives.
            if (type == EquipmentType.None) return;

            // A model from Resources takes priority; its colliders are removed so only the
            // projectile's own collider takes part in physics, and a child named "Blink" becomes
            // the fuse light.
            GameObject model = Resources.Load<GameObject>("Equipment/Model_" + type);
            if (model != null)
            {
                var instance = Object.Instantiate(model, root, false);
                foreach (var col in instance.GetComponentsInChildren<Collider>()) Destroy(col);
                var blink = instance.transform.Find("Blink");
                if (blink != null) _blink = blink.GetComponent<Renderer>();
                if (Type.Value == EquipmentType.Claymore)
                    _lasers = new[] { Laser(root, -25f), Laser(root, 25f) };
                return;
            }

            // Without a model the projectile is assembled from primitives using the shared cached
            // materials.
            var olive = Lit(ref _olive, new Color(0.24f, 0.27f, 0.18f));
            var dark = Lit(ref _dark, new Color(0.08f, 0.08f, 0.09f));
            var metal = Lit(ref _metal, new Color(0.6f, 0.62f, 0.65f), 0.7f);

            switch (type)
            {
                case EquipmentType.Frag:
                    Part(root, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.09f, 0.1f, 0.09f), olive);
                    Part(root, PrimitiveType.Cube, new Vector3(0.025f, 0.05f, 0f), new Vector3(0.012f, 0.06f, 0.025f), metal);
                    break;

                case EquipmentType.Semtex:
                    Part(root, PrimitiveType.Cube, Vector3.zero, new Vector3(0.1f, 0.06f, 0.07f), dark);
                    _blink = Part(root, PrimitiveType.Sphere, new Vector3(0f, 0.035f, 0f), Vector3.one * 0.02f,
                        Unlit(ref _red, new Color(1f, 0.1f, 0.05f) * 2f)).GetComponent<Renderer>();
                    break;

                case EquipmentType.ThrowingKnife:
                    Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, 0.06f), new Vector3(0.006f, 0.025f, 0.14f), metal);
                    Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, -0.06f), new Vector3(0.012f, 0.022f, 0.09f), dark);
                    break;

                case EquipmentType.Claymore:
                    Part(root, PrimitiveType.Cube, new Vector3(0f, 0.08f, 0f), new Vector3(0.24f, 0.14f, 0.05f), olive);
                    Part(root, PrimitiveType.Cube, new Vector3(-0.08f, 0f, 0f), new Vector3(0.01f, 0.06f, 0.01f), dark);
                    Part(root, PrimitiveType.Cube, new Vector3(0.08f, 0f, 0f), new Vector3(0.01f, 0.06f, 0.01f), dark);
                    _lasers = new[] { Laser(root, -25f), Laser(root, 25f) };
                    break;

                case EquipmentType.Smoke:
                    Part(root, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.07f, 0.065f, 0.07f), Lit(ref _gray, new Color(0.45f, 0.47f, 0.5f)));
                    break;

                case EquipmentType.Flash:
                    Part(root, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.065f, 0.07f, 0.065f), Lit(ref _white, new Color(0.85f, 0.87f, 0.9f)));
                    break;

                case EquipmentType.Stun:
                    Part(root, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.065f, 0.07f, 0.065f), Lit(ref _blue, new Color(0.25f, 0.45f, 0.85f)));
                    break;
            }
        }

        /// <summary>
        /// Builds one collider-free primitive with the shared material and no shadows, positioned
        /// and scaled in the parent's local space.
        /// </summary>
        static GameObject Part(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(type);
            Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            var r = part.GetComponent<Renderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return part;
        }

        /// <summary>
        /// Each beam is yawed to one side of forward and stays disabled until ClientTick sees
        /// Armed.
        /// </summary>
        LaserBeam Laser(Transform parent, float yaw)
        {
            var go = new GameObject("Laser");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.1f, 0.03f);
            go.transform.localRotation = Quaternion.Euler(-4f, yaw, 0f);
            var laser = go.AddComponent<LaserBeam>();
            // The beam length matches the trigger range, so what the laser shows lines up with how
            // far EnemyInFront reaches.
            laser.maxLength = ClaymoreTriggerRange;
            laser.width = 0.007f;
            laser.mask = NfLayers.WorldMask | (1 << NfLayers.Hitbox);
            laser.enabled = false;
            return laser;
        }
    }
}
