using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Equipment
{
    public partial class PlayerEquipment
    {
        /// <summary>
        /// Server: stores the owner's lethal and tactical pick for the next spawn. The first pick
        /// after spawning, and any pick while a class swap is still allowed, refills the slots at once.
        /// </summary>
        [Rpc(SendTo.Server)]
        void SelectRpc(EquipmentType lethal, EquipmentType tactical, RpcParams rpc = default)
        {
            if (rpc.Receive.SenderClientId != OwnerClientId
                || !EquipmentCatalog.IsAllowed(lethal, EquipmentSlot.Lethal)
                || !EquipmentCatalog.IsAllowed(tactical, EquipmentSlot.Tactical)) return;
            _pendingLethal = lethal;
            _pendingTactical = tactical;

            var loadout = GetComponent<Weapons.PlayerLoadout>();
            bool apply = !_initialSelection || (loadout != null && loadout.CanSwapClassNow);
            _initialSelection = true;
            if (apply) ResetInventory();
        }

        /// <summary>
        /// Server: throws one item from the slot along the owner's view. A cooked grenade keeps only
        /// what is left of its fuse.
        /// </summary>
        [Rpc(SendTo.Server)]
        void ThrowRpc(EquipmentSlot slot, Vector3 origin, Vector3 direction, float cook, RpcParams rpc = default)
        {
            if (!ServerCanAct(rpc.Receive.SenderClientId) || !PlausibleOrigin(origin) || !Finite(direction)) return;

            var count = slot == EquipmentSlot.Lethal ? LethalCount : TacticalCount;
            var type = slot == EquipmentSlot.Lethal ? Lethal.Value : Tactical.Value;
            var info = EquipmentCatalog.Get(type);
            // Placed items go through PlaceRpc.
            if (count.Value <= 0 || type == EquipmentType.None || info.Placed) return;

            direction.Normalize();
            float fuse = info.Cookable ? info.Fuse - Mathf.Clamp(cook, 0f, info.Fuse) : info.Fuse;
            var start = EquipmentCatalog.ThrowOrigin(origin, direction);
            // Facing a wall up close, the item leaves in front of the wall, not behind it.
            if (Physics.Linecast(origin, start, out var wall, NfLayers.WorldMask, QueryTriggerInteraction.Ignore))
                start = wall.point + wall.normal * 0.1f;

            count.Value--;
            Spawn(type, start, Quaternion.LookRotation(direction), EquipmentCatalog.ThrowVelocity(direction, info.ThrowSpeed), fuse);
            ThrowVisualRpc();
        }
    }
}
