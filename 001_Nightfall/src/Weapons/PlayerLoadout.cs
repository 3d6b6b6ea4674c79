/*
 * Keeps each player's two-slot loadout, a chosen primary in slot 0 and the catalog pistol in slot
 * 1, on the server and mirrors the active slot's ammo, reload and equip timing to clients through
 * network variables. The owning client reads input in Update and sends switch, reload and gadget
 * requests as server RPCs, and the server checks the sender, match state and timers before
 * changing anything. Per-slot ammo lives in private arrays and is copied to Magazine and Reserve
 * by PublishAmmo. Value-change callbacks re-run ApplyWeapon so the held weapon and third-person
 * models follow the selected weapon, kit and perks on every peer.
 */
using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Game;
using Nightfall.Networking;
using Nightfall.Player;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Server-owned selected weapon. Clients request switches, but every fire, reload and equip
    /// window is authored by the server.
    /// </summary>
    public partial class PlayerLoadout : NetworkBehaviour
    {
        [SerializeField] private WeaponCatalog catalog;
        [SerializeField] private Weapon weapon;
        [SerializeField] private GameObject[] thirdPersonModels;
        /// <summary>
        /// Staged selection values; ResetInventory copies them into the matching network variables.
        /// </summary>
        private int _pendingPrimary;
        private ulong _pendingPrimaryKit;
        private ulong _pendingSecondaryKit;
        /// <summary>
        /// These two feed CanSwapClassNow and are reset together in ResetInventory.
        /// </summary>
        private double _spawnedAt;
        private bool _firedSinceSpawn;
        private bool _initialSelection;
        private uint _pendingPerks = Game.Perks.Default;
        private FieldGadget _pendingGadget = FieldGadget.HeartbeatSensor;
        /// <summary>
        /// Seconds after a reset during which the class may still change, e.g. reset at server time
        /// 100 allows swaps until 106 unless a shot is fired first.
        /// </summary>
        public const float SwapWindow = 6f;
        public readonly NetworkVariable<int> Primary = new(0);
        public readonly NetworkVariable<ulong> PrimaryKit = new(0);
        public readonly NetworkVariable<ulong> SecondaryKit = new(0);
        public readonly NetworkVariable<uint> Perks = new(0);
        public readonly NetworkVariable<FieldGadget> Gadget = new();
        public readonly NetworkVariable<double> GadgetReadyAt = new();
        public bool SensorActive { get; private set; }
        public float SensorCharge { get; private set; } = 100f;
        /// <summary>
        /// With a positive cooldown this is the elapsed fraction, e.g. cooldown 30, ready at 115,
        /// now 100 gives 1 - 0.5 = 0.5; a zero-cooldown gadget shows the sensor charge instead.
        /// </summary>
        public float GadgetCooldownProgress => !IsSpawned ? 1
            : FieldGadgets.Cooldown(Gadget.Value) > 0 ? 1 - Mathf.Clamp01((float)(GadgetReadyAt.Value - Now) / FieldGadgets.Cooldown(Gadget.Value))
            : SensorCharge / 100f;
        /// <summary>
        /// The heartbeat sensor depends on local charge above 5; other gadgets depend on server
        /// time reaching GadgetReadyAt.
        /// </summary>
        public bool GadgetReady => IsSpawned && (Gadget.Value == FieldGadget.HeartbeatSensor ? SensorCharge > 5f : Now >= GadgetReadyAt.Value);
        public readonly NetworkVariable<int> Slot = new(0);
        public readonly NetworkVariable<int> Magazine = new();
        public readonly NetworkVariable<int> Reserve = new();
        public readonly NetworkVariable<double> ReloadEnd = new();
        public readonly NetworkVariable<double> EquipEnd = new();
        /// <summary>
        /// Indexed by slot, 0 primary and 1 pistol; only the server updates them, so clients see
        /// just the active slot through Magazine and Reserve.
        /// </summary>
        private readonly int[] _magazines = new int[2], _reserves = new int[2];
        public int WeaponId => Slot.Value == 0 ? Primary.Value : WeaponCatalog.PistolId;
        public WeaponData Current => catalog.Get(WeaponId);
        public ulong CurrentKit => Slot.Value == 0 ? PrimaryKit.Value : SecondaryKit.Value;
        /// <summary>
        /// Attachments modify the base stats first, then perks are applied on top of that result.
        /// </summary>
        public WeaponStats CurrentStats => Game.Perks.Apply(Attachments.Apply(Current.stats, CurrentKit), Perks.Value);
        /// <summary>
        /// Allowed at any time during warmup; otherwise &amp;&amp; binds tighter than ||, so the
        /// time window and the no-shot-yet condition must both hold.
        /// </summary>
        public bool CanSwapClassNow => IsSpawned && !_health.IsDead &&
            ((TeamDeathmatch.Instance != null && TeamDeathmatch.Instance.State.Value == MatchState.Warmup)
            || Now - _spawnedAt < SwapWindow && !_firedSinceSpawn);
        /// <summary>
        /// Server time is used on both server and clients so deadlines stored in network variables
        /// compare the same way everywhere.
        /// </summary>
        private double Now => NetworkManager.ServerTime.Time;
        public readonly NetworkVariable<float> ReloadDuration = new();
        /// <summary>
        /// A ReloadEnd of 0 means idle; Update finishes the reload and resets it to 0 once the
        /// deadline passes.
        /// </summary>
        public bool IsReloading => IsSpawned && ReloadEnd.Value > 0;
        public bool IsEquipping => IsSpawned && Now < EquipEnd.Value;
        /// <summary>
        /// 0.45 matches the equip delay set in SwitchRpc and ResetInventory, so this falls from 1
        /// to 0 over the equip.
        /// </summary>
        public float EquipRemaining => IsSpawned ? Mathf.Clamp01((float)(EquipEnd.Value - Now) / 0.45f) : 0;
        /// <summary>
        /// Max(0.01) keeps the division finite if ReloadDuration is still 0.
        /// </summary>
        public float ReloadProgress => IsReloading
            ? 1f - Mathf.Clamp01((float)(ReloadEnd.Value - Now) / Mathf.Max(0.01f, ReloadDuration.Value)) : 0;
        private Health _health;
        private PlayerInputReader _input;
        private double _nextShot;

        private void Awake() { _health = GetComponent<Health>(); _input = GetComponent<PlayerInputReader>(); }
        public override void OnNetworkSpawn()
        {
            // These subscriptions run on every peer and are removed in OnNetworkDespawn.
            Primary.OnValueChanged += OnWeaponChanged; Slot.OnValueChanged += OnWeaponChanged;
            PrimaryKit.OnValueChanged += OnKitChanged; SecondaryKit.OnValueChanged += OnKitChanged;
            Perks.OnValueChanged += OnPerksChanged;
            ReloadEnd.OnValueChanged += OnReload;
            // The server starts with primary 0 and full ammo; the owner then requests its
            // preferred selection right away.
            if (IsServer) { _pendingPrimary = 0; ResetInventory(); }
            ApplyWeapon();
            if (IsOwner) SelectPrimaryRpc(WeaponCatalog.PreferredPrimary, ClassLoadouts.PreferredPrimaryKit,
                ClassLoadouts.PreferredSecondaryKit, ClassLoadouts.PreferredPerks, ClassLoadouts.PreferredGadget);
        }
        public override void OnNetworkDespawn()
        {
            Primary.OnValueChanged -= OnWeaponChanged; Slot.OnValueChanged -= OnWeaponChanged;
            PrimaryKit.OnValueChanged -= OnKitChanged; SecondaryKit.OnValueChanged -= OnKitChanged;
            Perks.OnValueChanged -= OnPerksChanged;
            ReloadEnd.OnValueChanged -= OnReload;
        }
        private void OnWeaponChanged(int oldValue, int value) => ApplyWeapon();
        private void OnKitChanged(ulong oldValue, ulong value) => ApplyWeapon();
        private void OnPerksChanged(uint oldValue, uint value) => ApplyWeapon();
        /// <summary>
        /// thirdPersonModels is indexed by weapon id: only the entry equal to WeaponId stays active
        /// and receives attachment visuals.
        /// </summary>
        private void ApplyWeapon()
        {
            if (weapon != null && Current != null) weapon.Equip(Current, CurrentKit, Perks.Value);
            if (thirdPersonModels == null) return;
            for (int i = 0; i < thirdPersonModels.Length; i++)
                if (thirdPersonModels[i] != null)
                {
                    thirdPersonModels[i].SetActive(i == WeaponId);
                    if (i == WeaponId) AttachmentVisuals.Apply(thirdPersonModels[i].transform, Current, CurrentKit, !IsOwner, false);
                }
        }
        /// <summary>
        /// Sounds follow ReloadEnd transitions: 0 to positive plays the start sound and positive
        /// back to 0 plays the end sound unless dead, which also happens when a switch cancels a
        /// reload.
        /// </summary>
        private void OnReload(double previous, double current)
        {
            Vector3 pos = transform.position + Vector3.up * 1.3f;
            if (current > 0 && previous <= 0) AudioLibrary.PlayAt(ProceduralAudio.ReloadStart, pos, IsOwner ? 0.7f : 0.55f, 0.05f, 25f);
            else if (current <= 0 && previous > 0 && !_health.IsDead) AudioLibrary.PlayAt(ProceduralAudio.ReloadEnd, pos, IsOwner ? 0.8f : 0.6f, 0.05f, 25f);
        }
        private bool Playing => TeamDeathmatch.Instance != null && TeamDeathmatch.Instance.State.Value == MatchState.Playing;
        private void Update()
        {
            if (!IsSpawned) return;
            // Death cancels any reload on the server every frame.
            if (IsServer && _health.IsDead) ReloadEnd.Value = 0;
            if (IsServer && IsReloading && Now >= ReloadEnd.Value)
            {
                // Uses stats at completion time, e.g. magazine size 30, magazine 12, reserve 10
                // gives min(18, 10) = 10 moved, leaving 22 and 0.
                int moved = Mathf.Min(CurrentStats.magazineSize - _magazines[Slot.Value], _reserves[Slot.Value]);
                _magazines[Slot.Value] += moved; _reserves[Slot.Value] -= moved;
                ReloadEnd.Value = 0; PublishAmmo();
            }
            // Sensor state and charge are owner-local, not networked, and update even outside
            // active gameplay.
            if (IsOwner) UpdateSensor();
            if (!IsOwner || _health.IsDead || !_input.GameplayActive || !Playing) return;
            if (_input.FieldPressed) UseGadget();
            // Primary wins over secondary, which wins over the toggle; 1 - Slot flips between 0
            // and 1.
            if (_input.PrimaryPressed) SwitchRpc(0);
            else if (_input.SecondaryPressed) SwitchRpc(1);
            else if (_input.SwitchPressed) SwitchRpc(1 - Slot.Value);
        }
        public void SelectPrimary(int id, ulong primaryKit, ulong secondaryKit, uint perks, FieldGadget gadget)
        {
            if (IsOwner) SelectPrimaryRpc(id, primaryKit, secondaryKit, perks, gadget);
        }
        [Rpc(SendTo.Server)]
        private void SwitchRpc(int slot, RpcParams rpc = default)
        {
            // A switch cancels any reload without moving ammo and starts a 0.45 second equip
            // during which shots and reloads are refused.
            if (rpc.Receive.SenderClientId != OwnerClientId || slot < 0 || slot > 1 || slot == Slot.Value
                || _health.IsDead || !Playing || IsEquipping) return;
            ReloadEnd.Value = 0; EquipEnd.Value = Now + 0.45; Slot.Value = slot; PublishAmmo();
        }
        /// <summary>
        /// Client-side pre-check only; ReloadRpc repeats these checks on the server.
        /// </summary>
        public void RequestReload() { if (IsOwner && !IsReloading && !IsEquipping) ReloadRpc(); }
        [Rpc(SendTo.Server)]
        private void ReloadRpc(RpcParams rpc = default)
        {
            // Refused when the magazine is already full or there is no reserve to draw from.
            if (rpc.Receive.SenderClientId != OwnerClientId || _health.IsDead || !Playing || IsReloading
                || IsEquipping || Magazine.Value >= CurrentStats.magazineSize || Reserve.Value <= 0) return;
            WeaponStats stats = CurrentStats;
            // An empty magazine uses the longer empty-reload time.
            ReloadDuration.Value = Magazine.Value == 0 ? stats.emptyReloadTime : stats.reloadTime;
            ReloadEnd.Value = Now + ReloadDuration.Value;
        }
        /// <summary>
        /// Server gate for each shot: returns true and removes one round only when the weapon id
        /// matches the active one and no equip, reload or fire-rate wait blocks it.
        /// </summary>
        public bool ConsumeShot(int weaponId)
        {
            if (!IsServer || !IsSpawned || _health.IsDead || !Playing || weaponId != WeaponId || IsEquipping
                || IsReloading || _magazines[Slot.Value] <= 0 || Now < _nextShot) return false;
            // Accepts the next shot after three quarters of the fire interval, e.g. an interval of
            // 0.1 allows another shot 0.075 seconds later.
            _nextShot = Now + CurrentStats.FireInterval * 0.75;
            // Firing closes the class-swap window for this life.
            _firedSinceSpawn = true;
            _magazines[Slot.Value]--; PublishAmmo(); return true;
        }

        /// <summary>
        /// The sensor toggles locally: pressing while active turns it off, and turning it on needs
        /// charge above 5; other gadgets ask the server, which rechecks readiness.
        /// </summary>
        private void UseGadget()
        { if (Gadget.Value == FieldGadget.HeartbeatSensor) SensorActive = !SensorActive && SensorCharge > 5f; else if (GadgetReady) UseGadgetRpc(); }

        private void UpdateSensor()
        {
            if (_health.IsDead || Gadget.Value != FieldGadget.HeartbeatSensor) SensorActive = false;
            // Drains 8 per second while active and recovers 4 per second otherwise, so a full
            // charge lasts 12.5 seconds and refilling from 0 takes 25.
            SensorCharge = Mathf.Clamp(SensorCharge + (SensorActive ? -8f : 4f) * Time.deltaTime, 0, 100);
            if (SensorCharge <= 0) SensorActive = false;
        }
        [Rpc(SendTo.Server)]
        private void UseGadgetRpc(RpcParams rpc = default)
        {
            // The heartbeat sensor reaches the default case and returns without starting a
            // cooldown.
            if (rpc.Receive.SenderClientId != OwnerClientId || _health.IsDead || !Playing || Now < GadgetReadyAt.Value) return;
            switch (Gadget.Value)
            {
                case FieldGadget.AmmoBox:
                    PlayerNetwork self = GetComponent<PlayerNetwork>();
                    // The ammo box refills the user and living teammates within 8 units.
                    foreach (PlayerNetwork ally in PlayerNetwork.All)
                        if (ally != null && ally.IsSpawned && !ally.Health.IsDead && (ally == self
                            || self != null && ally.Team.Value == self.Team.Value) && Vector3.Distance(ally.transform.position, transform.position) <= 8)
                            ally.GetComponent<PlayerLoadout>()?.ServerRefillReserve();
                    break;
                case FieldGadget.Stim: _health.ServerHealFull(); break;
                default: return;
            }
            // The cooldown starts only after a gadget has taken effect.
            GadgetReadyAt.Value = Now + FieldGadgets.Cooldown(Gadget.Value);
            GadgetUsedRpc(Gadget.Value);
        }

        /// <summary>
        /// Raises each slot's reserve to its stat maximum but never lowers it, e.g. 40 becomes 90
        /// while 120 stays 120; magazines are untouched.
        /// </summary>
        public void ServerRefillReserve()
        {
            if (!IsServer) return;
            for (int i = 0; i < 2; i++)
            {
                WeaponStats stats = Game.Perks.Apply(Attachments.Apply(catalog.Get(
                    i == 0 ? Primary.Value : WeaponCatalog.PistolId).stats, i == 0 ? PrimaryKit.Value : SecondaryKit.Value), Perks.Value);
                _reserves[i] = Mathf.Max(_reserves[i], stats.reserveAmmo);
            }
            PublishAmmo();
        }
        /// <summary>
        /// Must follow any change to the arrays or to Slot, or clients keep stale counts.
        /// </summary>
        private void PublishAmmo() { Magazine.Value = _magazines[Slot.Value]; Reserve.Value = _reserves[Slot.Value]; }
        /// <summary>
        /// Server-only respawn reset: applies the staged selection, returns to slot 0 with an equip
        /// delay, makes the gadget ready at once and restarts the swap window. The network
        /// variables are set before the loop because it reads Primary, the kits and Perks to size
        /// both slots' full magazines and reserves.
        /// </summary>
        public void ResetInventory()
        {
            if (!IsServer) return;
            ReloadEnd.Value = 0; EquipEnd.Value = Now + 0.45; Primary.Value = _pendingPrimary;
            Slot.Value = 0;
            PrimaryKit.Value = _pendingPrimaryKit; SecondaryKit.Value = _pendingSecondaryKit; Perks.Value = _pendingPerks;
            Gadget.Value = _pendingGadget; GadgetReadyAt.Value = Now;
            _spawnedAt = Now; _firedSinceSpawn = false;
            for (int i = 0; i < 2; i++)
            {
                WeaponStats stats = Game.Perks.Apply(Attachments.Apply(catalog.Get(
                    i == 0 ? Primary.Value : WeaponCatalog.PistolId).stats, i == 0 ? PrimaryKit.Value : SecondaryKit.Value), Perks.Value);
                _magazines[i] = stats.magazineSize; _reserves[i] = stats.reserveAmmo;
            }
            PublishAmmo(); ApplyWeapon();
        }
    }
}
