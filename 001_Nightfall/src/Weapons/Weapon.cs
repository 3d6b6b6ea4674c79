/*
 * Runs one hitscan weapon each frame. Update blends aim, drives the camera FOV, the look recoil
 * and the motor speed, and advances a local reload. It then calls HandleTrigger, which gates and
 * paces shots, and Shoot, which raycasts each pellet, resolves the hit, and either reports it
 * through IShotReporter or applies damage locally before adding recoil, bloom and viewmodel kick.
 * UpdateSpread and UpdateViewmodel run last. Ammo and reload state come from PlayerLoadout once it
 * is spawned on the network, and from local fields otherwise. Equip swaps the data, recomputes the
 * stats and shows the matching model child.
 */
using System;
using Nightfall.Combat;
using Nightfall.Game;
using Nightfall.Player;
using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Waffe = WeaponData + Hitscan-Logik + Viewmodel. Treffer werden über
    /// den IShotReporter gemeldet (ohne Reporter lokal angewendet),
    /// die Effekte (Mündung, Tracer) sind lokal im Viewmodel.
    ///
    /// Alte Waffen-Prefabs (ohne PlayerLoadout) tragen die Ammo-Reserve
    /// weiterhin lokal – sie bleiben damit auch ohne Netzwerk spielbar.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class Weapon : MonoBehaviour
    {
        [SerializeField] private WeaponData data;

        [Header("Viewmodel")]
        [SerializeField] private Transform muzzle;
        [SerializeField] private GameObject muzzleFlash;
        [SerializeField] private Vector3 hipPosition = new Vector3(0.16f, -0.13f, 0.30f);
        [SerializeField] private Vector3 adsPosition = new Vector3(0.0f, 0f, 0.16f);
        [SerializeField] private Vector3 sprintPosition = new Vector3(0.12f, -0.17f, 0.24f);
        [SerializeField] private Vector3 sprintRotation = new Vector3(12f, -38f, 18f);

        [Header("Effekte")]
        [SerializeField] private Material tracerMaterial;
        [SerializeField] private Material impactMaterial;
        [SerializeField] private Material sparkMaterial;
        /// <summary>
        /// Shots only consider colliders on these layers.
        /// </summary>
        [SerializeField] private LayerMask hitMask = NfLayers.ShotMask;

        private WeaponStats _stats;
        private PlayerLoadout _loadout;
        private Equipment.PlayerEquipment _equipment;
        /// <summary>
        /// Eases between 0 and 1 while equipment is busy, and lowers the viewmodel out of view.
        /// </summary>
        private float _busyBlend;
        /// <summary>
        /// False until Awake or Equip has filled _stats. Until then, Stats returns the raw
        /// data.stats.
        /// </summary>
        private bool _statsReady;

        /// <summary>
        /// While a grenade is primed or thrown, or a melee runs, firing is blocked and the weapon
        /// slides down.
        /// </summary>
        private bool Busy
        {
            get
            {
                return _equipment != null && (_equipment.IsPriming || _equipment.IsMeleeing || _equipment.IsThrowing);
            }
        }

        /// <summary>
        /// Needs both a loadout and a network spawn. Until then, the local ammo fields are used.
        /// </summary>
        private bool Networked
        {
            get { return _loadout != null && _loadout.IsSpawned; }
        }
        private PlayerInputReader _input;
        private PlayerMotor _motor;
        private PlayerLook _look;
        private Camera _cam;
        private AudioSource _audio;
        private Transform _owner;
        private IShotReporter _reporter;
        /// <summary>
        /// A reused buffer holding up to 32 hits per ray. RaycastNonAlloc drops any hits beyond
        /// that and does not sort them.
        /// </summary>
        private readonly RaycastHit[] _hitBuffer = new RaycastHit[32];

        /// <summary>
        /// The earliest Time.time at which the next shot may fire. HandleTrigger advances it by the
        /// fire interval.
        /// </summary>
        private float _nextFireTime;
        private float _bloom;
        /// <summary>
        /// The shots still to fire in the current burst. It is 0 between bursts.
        /// </summary>
        private int _burstRemaining;
        private float _reloadEndTime;
        private float _reloadDuration;
        /// <summary>
        /// Firing stays blocked until this time, which sprinting keeps pushing forward.
        /// </summary>
        private float _sprintLockUntil;
        private float _flashOffTime;
        private float _sprintBlend;
        private Vector3 _kickPos;
        private Vector3 _kickRot;
        /// <summary>
        /// Starts true so that the first press fires in Semi and Burst modes.
        /// </summary>
        private bool _triggerReleased = true;

        // Lokale Ammo im standalone-Spiel ohne Netzwerk.
        private int _localMagazine;
        private int _localReserve;
        private bool _localReloading;

        public WeaponData Data { get { return data; } }
        /// <summary>
        /// Searches for the "Model_" child by name on every call.
        /// </summary>
        public Transform ActiveModel { get { return data != null ? transform.Find("Model_" + data.ModelKey) : null; } }
        public WeaponStats Stats { get { return _statsReady ? _stats : (data != null ? data.stats : default(WeaponStats)); } }
        public string DisplayName { get { return data ? data.displayName : name; } }

        public int AmmoInMagazine
        {
            // The private setters write only the local fields. While networked, the getters read
            // the loadout and ignore them.
            get { return Networked ? _loadout.Magazine.Value : _localMagazine; }
            private set { _localMagazine = value; }
        }

        public int ReserveAmmo
        {
            get { return Networked ? _loadout.Reserve.Value : _localReserve; }
            private set { _localReserve = value; }
        }

        public bool IsReloading
        {
            get { return Networked ? _loadout.IsReloading : _localReloading; }
            private set { _localReloading = value; }
        }

        /// <summary>0 = Anfang der Nachladezeit, 1 = fertig.</summary>
        public float ReloadProgress
        {
            get
            {
                if (Networked) return _loadout.ReloadProgress;
                if (!IsReloading) return 0f;
                // With a 2 s reload and 0.5 s left, this gives 1 − 0.25 = 0.75.
                return 1f - Mathf.Clamp01((_reloadEndTime - Time.time) / _reloadDuration);
            }
        }

        public float AimProgress { get; private set; }
        public float CurrentSpread { get; private set; }
        public bool IsSprinting { get { return _motor && _motor.IsSprinting; } }
        public ulong Kit { get; private set; }
        public Material TracerMaterial { get { return tracerMaterial; } }
        public Material ImpactMaterial { get { return impactMaterial; } }
        public Material SparkMaterial { get { return sparkMaterial; } }

        public event Action Fired;
        public event Action AmmoChanged;
        public event Action ReloadStarted;
        public event Action<HitResult> HitConfirmed;

        private void Awake()
        {
            _loadout = GetComponentInParent<PlayerLoadout>();
            _equipment = GetComponentInParent<Equipment.PlayerEquipment>();
            _input = GetComponentInParent<PlayerInputReader>();
            _motor = GetComponentInParent<PlayerMotor>();
            _look = GetComponentInParent<PlayerLook>();
            _cam = GetComponentInParent<Camera>();
            _audio = GetComponent<AudioSource>();
            // Used by IsOwn to skip the shooter's own colliders, and falls back to the hierarchy
            // root when there is no motor.
            _owner = _motor ? _motor.transform : transform.root;
            _reporter = GetComponentInParent<IShotReporter>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0f; // 2D: Schuss ist immer laut im eigenen Kopf

            if (data == null)
            {
                Debug.LogError("[Nightfall] Waffe '" + name + "' hat keine WeaponData.", this);
                // Disabling stops Update, so a weapon without data never touches its missing
                // stats.
                enabled = false;
                return;
            }

            _stats = data.stats;
            _statsReady = true;
            // Fills the local magazine and reserve from the base stats.
            Refill();

            if (muzzleFlash) muzzleFlash.SetActive(false);
        }

        /// <summary>
        /// Wechselt die Waffe (Loadout): übernimmt WeaponData, Aufsätze und Perks
        /// und aktiviert das passende Modell samt Mündungspunkt.
        /// </summary>
        public void Equip(WeaponData next, ulong kit = 0, uint perks = 0)
        {
            data = next;
            // Attachments from the kit change the base stats first, and perks then apply to that
            // result.
            _stats = Perks.Apply(Attachments.Apply(next.stats, kit), perks);
            _statsReady = true;
            Kit = kit;
            _burstRemaining = 0;
            _bloom = 0f;
            AimProgress = 0f;
            // Together with the 0.45 s delay, this stops a held trigger from firing through the
            // swap. Semi and Burst also need a fresh press.
            _triggerReleased = false;
            _nextFireTime = Time.time + 0.45f;
            _kickPos = _kickRot = Vector3.zero;

            // Only the child whose name matches the new model key stays active, and every other
            // "Model_" child is hidden.
            foreach (Transform child in transform)
            {
                if (child.name.StartsWith("Model_"))
                    child.gameObject.SetActive(child.name == "Model_" + next.ModelKey);
            }

            Transform model = transform.Find("Model_" + next.ModelKey);
            if (model != null)
            {
                AttachmentVisuals.Apply(model, next, kit, true, true);
            }
            if (model != null)
            {
                muzzle = model.Find("MuzzlePoint");
                // The flash is looked up as a child of MuzzlePoint in the new model.
                muzzleFlash = muzzle != null ? muzzle.Find("MuzzleFlash").gameObject : null;
            }
            if (muzzleFlash) muzzleFlash.SetActive(false);
        }

        private void OnDisable()
        {
            if (_motor)
            {
                // Resets the motor, look and camera so that a disabled weapon leaves no slowdown,
                // aim or zoom behind.
                _motor.SpeedMultiplier = 1f;
                _motor.SprintBlocked = false;
            }
            if (_look) _look.AimAmount = 0f;
            if (_cam) _cam.fieldOfView = GameSettings.FieldOfView;
            if (muzzleFlash) muzzleFlash.SetActive(false);
            AimProgress = 0f;
            // This only cancels a local reload, and a networked reload state is untouched.
            IsReloading = false;
        }

        public void Refill()
        {
            // While networked, these assignments change only the local fields.
            AmmoInMagazine = _stats.magazineSize;
            ReserveAmmo = _stats.reserveAmmo;
            IsReloading = false;
            if (AmmoChanged != null) AmmoChanged();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            bool sprint = IsSprinting;
            // Sprinting cancels aiming even while the aim input is held.
            bool wantsAim = _input.AimHeld && !sprint;

            // The step is dt / adsTime, so a full aim takes adsTime seconds: with 0.25 s at 60
            // fps, each frame adds about 0.067, so it takes 15 frames. The 0.01 floor prevents
            // division by zero.
            AimProgress = Mathf.MoveTowards(AimProgress, wantsAim ? 1f : 0f, dt / Mathf.Max(0.01f, _stats.adsTime));
            float aim = NfMath.Smooth(AimProgress);

            float hip = GameSettings.FieldOfView;
            // adsFov is scaled against 75: at hip 90 and adsFov 60, full aim gives 90 × 0.8 = 72.
            if (_cam) _cam.fieldOfView = Mathf.Lerp(hip, hip * (_stats.adsFov / 75f), aim);
            _look.AimAmount = aim;
            _look.RecoilReturnSpeed = _stats.recoilReturnSpeed;
            _motor.SpeedMultiplier = Mathf.Lerp(_stats.moveSpeedMultiplier, _stats.adsMoveSpeedMultiplier, aim);

            bool wantsFire = _input.FireHeld && AmmoInMagazine > 0 && !IsReloading;
            // Holding aim, or wanting to fire with ammo in the magazine, prevents sprinting.
            _motor.SprintBlocked = _input.AimHeld || wantsFire;

            // Renewed every sprinting frame, so firing stays locked for sprintToFireTime after the
            // sprint ends.
            if (sprint) _sprintLockUntil = Time.time + _stats.sprintToFireTime;

            if (IsReloading)
            {
                // A networked reload is finished by the loadout. Only a local reload finishes on
                // this timer.
                if (!Networked && Time.time >= _reloadEndTime) FinishReload();
            }
            else if (_input.ReloadPressed && AmmoInMagazine < _stats.magazineSize && ReserveAmmo > 0)
            {
                // A manual reload starts only if the magazine is not full and reserve ammo is
                // left.
                StartReload();
            }

            // The trigger runs before UpdateSpread, so a shot uses the spread from the previous
            // frame plus any bloom added since.
            HandleTrigger();
            UpdateSpread(dt, aim);
            UpdateViewmodel(dt, aim, sprint);

            // The flash stays visible for 0.035 s after each shot.
            if (muzzleFlash && muzzleFlash.activeSelf && Time.time >= _flashOffTime)
                muzzleFlash.SetActive(false);
        }

        private void HandleTrigger()
        {
            bool held = _input.FireHeld;
            // The release is recorded before the gate below, so letting go during a reload or a
            // sprint still re-arms Semi and Burst.
            if (!held) _triggerReleased = true;

            // While networked, firing also needs the match to be in Playing and the loadout to
            // have finished equipping.
            if (!_input.GameplayActive || (Networked && (_loadout.IsEquipping ||
                    (TeamDeathmatch.Instance == null || TeamDeathmatch.Instance.State.Value != MatchState.Playing)))
                || Busy || IsReloading || IsSprinting || Time.time < _sprintLockUntil || Time.time < _nextFireTime)
                return;

            bool shoot;
            switch (_stats.fireMode)
            {
                case FireMode.Semi:
                    // Semi fires once per press.
                    shoot = held && _triggerReleased;
                    break;
                case FireMode.Burst:
                    // A new burst starts only after the previous one has ended and on a fresh
                    // press. Once started, it keeps firing even if the trigger is released.
                    if (_burstRemaining <= 0 && held && _triggerReleased) _burstRemaining = Mathf.Max(1, _stats.burstCount);
                    shoot = _burstRemaining > 0;
                    break;
                default:
                    // Automatic fire continues for as long as the trigger is held.
                    shoot = held;
                    break;
            }
            if (!shoot) return;

            // Remembered so that the dry-fire click plays once per press, not every frame.
            bool fresh = _triggerReleased;
            _triggerReleased = false;

            // An empty magazine cancels the burst, then either starts a reload or clicks when no
            // reserve is left.
            if (AmmoInMagazine <= 0)
            {
                _burstRemaining = 0;
                if (ReserveAmmo > 0)
                {
                    StartReload();
                }
                else if (fresh)
                {
                    _audio.PlayOneShot(ProceduralAudio.DryFire);
                }
                return;
            }

            Shoot();

            // Konstante RPM (kein gammeliger Anlauf bei Dauerfeuer); pro Frame
            // höchstens ein Schuss, damit Spitzen die Magazingrenze nicht sprengen.
            float interval = _stats.FireInterval;
            // Example: with an interval of 0.1, if _nextFireTime is 1.00 and the shot lands at
            // 1.016, the next shot is allowed at 1.10, not 1.116. After a pause longer than one
            // interval, the schedule restarts from now, so no shots are banked.
            if (Time.time - _nextFireTime > interval) _nextFireTime = Time.time;
            _nextFireTime += interval;
            // After the last shot of a burst, two extra intervals are added: with a 0.08 s
            // interval, the next burst waits 0.24 s.
            if (_stats.fireMode == FireMode.Burst && --_burstRemaining == 0) _nextFireTime += interval * 2f;
        }

        private void Shoot()
        {
            // Only local ammo is decremented here.
            if (!Networked) AmmoInMagazine--;
            if (AmmoChanged != null) AmmoChanged();

            // Rays start at the camera, while tracers are drawn from the muzzle to where the ray
            // ended.
            Transform cam = _cam.transform;
            Vector3 origin = cam.position;

            int pellets = Mathf.Max(1, _stats.pellets);
            for (int i = 0; i < pellets; i++)
            {
                // With several pellets, pelletSpread widens each pellet's cone on top of the
                // current spread.
                float cone = pellets > 1 ? CurrentSpread + _stats.pelletSpread : CurrentSpread;
                Vector3 dir = SpreadDirection(cam, cone);
                // End defaults to full range, so a miss still gets a tracer.
                var shot = new ShotReport { Origin = origin, End = origin + dir * _stats.range, Pellet = i };

                RaycastHit hit;
                if (RaycastIgnoringOwner(origin, dir, out hit))
                {
                    shot.End = hit.point;
                    shot.Normal = hit.normal;
                    shot.HitSurface = true;
                    // A decal stays only on a surface with no valid player target and no rigidbody.
                    bool persistent = !ResolveHit(hit, dir, ref shot) && hit.rigidbody == null;
                    WeaponEffects.Impact(hit.point, hit.normal, impactMaterial, sparkMaterial, persistent);
                }

                // With several pellets, only the even-indexed ones draw tracers: 8 pellets give 4
                // tracers.
                if (muzzle && (pellets == 1 || i % 2 == 0))
                    WeaponEffects.Tracer(muzzle.position, shot.End, tracerMaterial);

                // A reporter takes precedence. Damage is applied locally only when there is no
                // reporter and a target was hit.
                if (_reporter != null) _reporter.ReportShot(shot);
                else if (shot.Target != null) ApplyDamageLocally(shot, dir);
            }

            if (muzzleFlash)
            {
                muzzleFlash.SetActive(true);
                muzzleFlash.transform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
                _flashOffTime = Time.time + 0.035f;
            }

            // The random pitch is set on the shared AudioSource, so it also applies to other
            // one-shots played on it later.
            _audio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            _audio.PlayOneShot(ProceduralAudio.Gunshot, 0.8f);

            float aim = NfMath.Smooth(AimProgress);
            // Recoil scales from full at hip toward recoilAdsMultiplier at full aim.
            float recoilScale = Mathf.Lerp(1f, _stats.recoilAdsMultiplier, aim);
            _look.AddRecoil(_stats.recoilVertical * recoilScale,
                UnityEngine.Random.Range(-1f, 1f) * _stats.recoilHorizontal * recoilScale, 0.12f);

            // Bloom grows by spreadPerShot with each shot and never passes maxSpread.
            _bloom = Mathf.Min(_bloom + _stats.spreadPerShot, _stats.maxSpread);
            // Aiming down sights cuts the visual kick to 45 %.
            float feel = Mathf.Lerp(1f, 0.45f, aim);
            _kickPos += new Vector3(UnityEngine.Random.Range(-0.003f, 0.003f), 0.004f, -0.035f) * feel;
            _kickRot += new Vector3(-_stats.viewKick, UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-1.5f, 1.5f)) * feel;
            // Caps the accumulated kick so that fast fire cannot throw the viewmodel too far.
            _kickPos = Vector3.ClampMagnitude(_kickPos, 0.06f);
            _kickRot = Vector3.ClampMagnitude(_kickRot, 6f);

            if (Fired != null) Fired();
        }

        /// <summary>
        /// Nächster Treffer entlang des Strahls; Collider des eigenen Spielers
        /// werden übersprungen.
        /// </summary>
        private bool RaycastIgnoringOwner(Vector3 origin, Vector3 direction, out RaycastHit closest)
        {
            // Trigger colliders are ignored. Because the hits come back unsorted, the loop looks
            // for the nearest hit that does not belong to the owner.
            int count = Physics.RaycastNonAlloc(origin, direction, _hitBuffer, _stats.range,
                hitMask.value, QueryTriggerInteraction.Ignore);
            closest = default(RaycastHit);
            float distance = Mathf.Infinity;

            for (int index = 0; index < count; index++)
            {
                var candidate = _hitBuffer[index];
                if (candidate.distance < distance && !IsOwn(candidate.collider.transform))
                {
                    distance = candidate.distance;
                    closest = candidate;
                }
            }
            // Returns true only if a hit outside the owner's hierarchy was found.
            return distance < Mathf.Infinity;
        }

        private bool IsOwn(Transform t)
        {
            // With no owner, nothing counts as the shooter's own.
            return _owner != null && (t == _owner || t.IsChildOf(_owner));
        }

        /// <summary>Trägt den getroffenen Spieler samt Zone in den Schuss ein; false, wenn keiner getroffen wurde.</summary>
        private bool ResolveHit(RaycastHit hit, Vector3 direction, ref ShotReport shot)
        {
            // Physics impulses are applied only when damage is handled locally.
            if (_reporter == null && hit.rigidbody != null && !hit.rigidbody.isKinematic)
                hit.rigidbody.AddForceAtPosition(direction * 3f, hit.point, ForceMode.Impulse);

            HitZone zone = HitZone.Body;
            Health target;
            Hitbox hitbox;
            // A Hitbox provides both the zone and the owner. Without one, the nearest parent
            // Health is hit in the Body zone.
            if (hit.collider.TryGetComponent(out hitbox))
            {
                zone = hitbox.Zone;
                target = hitbox.Owner;
            }
            else
                target = hit.collider.GetComponentInParent<Health>();

            // A missing, dead or own target makes the shot count as a surface hit.
            if (target == null || target.IsDead || IsOwn(target.transform))
                return false;
            shot.Target = target;
            shot.Zone = zone;
            return true;
        }

        private void ApplyDamageLocally(ShotReport shot, Vector3 direction)
        {
            // The distance to the hit point drives damage falloff.
            float distance = Vector3.Distance(shot.Origin, shot.End);
            float damage = ComputeDamage(_stats, distance, shot.Zone);
            shot.Target.TakeDamage(new DamageInfo
            {
                Amount = damage,
                Point = shot.End,
                Direction = direction,
                Zone = shot.Zone,
                Instigator = _motor ? _motor.gameObject : gameObject,
                Source = DisplayName
            });

            ConfirmHit(new HitResult
            {
                Point = shot.End,
                Zone = shot.Zone,
                Damage = damage,
                Killed = shot.Target.IsDead,
                Target = shot.Target.gameObject
            });
        }

        /// <summary>
        /// Public, so hit results reported from elsewhere can also play the marker sound and raise
        /// HitConfirmed.
        /// </summary>
        public void ConfirmHit(HitResult result)
        {
            _audio.PlayOneShot(result.Killed ? ProceduralAudio.Killmarker : ProceduralAudio.Hitmarker);
            if (HitConfirmed != null) HitConfirmed(result);
        }

        public static float ComputeDamage(WeaponStats stats, float distance, HitZone zone)
        {
            // InverseLerp clamps, so damage is full before falloffStart and minimum after
            // falloffEnd. Example: with falloff 20–50, damage 30, minimum 18 and a distance of 35,
            // t is 0.5 and damage is 24, or 48 with a head multiplier of 2.
            float t = Mathf.InverseLerp(stats.falloffStart, stats.falloffEnd, distance);
            float damage = Mathf.Lerp(stats.damage, stats.minDamage, t);
            switch (zone)
            {
                case HitZone.Head: return damage * stats.headMultiplier;
                case HitZone.Limb: return damage * stats.limbMultiplier;
                default: return damage;
            }
        }

        private static Vector3 SpreadDirection(Transform cam, float spreadDegrees)
        {
            // A spread this small shoots straight ahead.
            if (spreadDegrees <= 0.001f) return cam.forward;
            // A point in a disc of radius tan(angle), one unit ahead, keeps the deviation within
            // spreadDegrees: 2° gives a radius of about 0.035.
            Vector2 disc = UnityEngine.Random.insideUnitCircle * Mathf.Tan(spreadDegrees * Mathf.Deg2Rad);
            return (cam.forward + cam.right * disc.x + cam.up * disc.y).normalized;
        }

        private void StartReload()
        {
            if (IsReloading) return;

            if (Networked)
            {
                // A networked reload is only requested, and local reload state and sounds are left
                // alone.
                _loadout.RequestReload();
                return;
            }

            IsReloading = true;
            _burstRemaining = 0;
            // An empty magazine uses the longer emptyReloadTime.
            _reloadDuration = AmmoInMagazine == 0 ? _stats.emptyReloadTime : _stats.reloadTime;
            _reloadEndTime = Time.time + _reloadDuration;
            _audio.PlayOneShot(ProceduralAudio.ReloadStart);
            if (ReloadStarted != null) ReloadStarted();
        }

        private void FinishReload()
        {
            // With a 30-round magazine, 12 loaded and 10 in reserve, 18 are needed, 10 are loaded,
            // and the result is 22 loaded and 0 in reserve.
            int needed = _stats.magazineSize - AmmoInMagazine;
            int loaded = Mathf.Min(needed, ReserveAmmo);
            AmmoInMagazine += loaded;
            ReserveAmmo -= loaded;
            IsReloading = false;
            _audio.PlayOneShot(ProceduralAudio.ReloadEnd);
            if (AmmoChanged != null) AmmoChanged();
        }

        private void UpdateSpread(float dt, float aim)
        {
            // Bloom decays linearly at spreadRecovery per second.
            _bloom = Mathf.MoveTowards(_bloom, 0f, _stats.spreadRecovery * dt);
            float baseSpread = Mathf.Lerp(_stats.hipSpread, _stats.adsSpread, aim);
            // The movement share is clamped, so walking speed or faster counts as full movement
            // spread.
            float move = Mathf.Clamp01(_motor.HorizontalSpeed / Mathf.Max(0.1f, _motor.WalkSpeed));
            float moveSpread = _stats.moveSpread * move * Mathf.Lerp(1f, 0.2f, aim);
            float airSpread = _motor.IsGrounded ? 0f : _stats.airSpread;
            // At full aim, movement spread drops to 20 % and bloom to 25 %.
            float bloom = _bloom * Mathf.Lerp(1f, 0.25f, aim);
            // The total spread from every source is capped at maxSpread.
            CurrentSpread = Mathf.Min(_stats.maxSpread, baseSpread + moveSpread + airSpread + bloom);
        }

        private void UpdateViewmodel(float dt, float aim, bool sprinting)
        {
            // Kick springs back toward zero each frame, with position returning faster than
            // rotation.
            _kickPos = Vector3.Lerp(_kickPos, Vector3.zero, NfMath.Damp(16f, dt));
            _kickRot = Vector3.Lerp(_kickRot, Vector3.zero, NfMath.Damp(12f, dt));

            // Blending into or out of the sprint pose takes 1/6 s.
            _sprintBlend = Mathf.MoveTowards(_sprintBlend, sprinting ? 1f : 0f, dt * 6f);
            float sprintAmount = NfMath.Smooth(_sprintBlend);

            Vector3 pos = Vector3.Lerp(hipPosition, adsPosition, aim);
            pos = Vector3.Lerp(pos, sprintPosition, sprintAmount);
            Quaternion rot = Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(sprintRotation), sprintAmount);

            // Nachlade-Animation
            float reload = IsReloading ? Mathf.Sin(ReloadProgress * Mathf.PI) : 0f;
            rot *= Quaternion.Euler(reload * 14f, reload * -12f, reload * -22f);
            pos += new Vector3(-0.03f, -0.035f, 0f) * reload;

            // Granate/Nahkampf: Waffe rutscht nach unten aus dem Bild.
            _busyBlend = Mathf.MoveTowards(_busyBlend, Busy ? 1f : 0f, dt * 8f);
            float busy = NfMath.Smooth(_busyBlend);
            pos += new Vector3(0.04f, -0.22f, -0.05f) * busy;
            rot *= Quaternion.Euler(busy * 35f, busy * -12f, 0f);

            // Waffenwechsel: Waffe wird während des Equips abgesenkt.
            if (Networked)
            {
                // While equipping, the weapon is lowered and pitched down in proportion to the
                // loadout's EquipRemaining.
                pos.y -= 0.25f * _loadout.EquipRemaining;
                rot *= Quaternion.Euler(25f * _loadout.EquipRemaining, 0f, 0f);
            }

            // Kick is added on top of the blended pose, so recoil shows in every stance.
            transform.localPosition = pos + _kickPos;
            transform.localRotation = rot * Quaternion.Euler(_kickRot);
        }
    }
}
