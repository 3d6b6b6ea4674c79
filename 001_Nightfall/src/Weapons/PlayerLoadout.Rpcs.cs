using Nightfall.Equipment;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Weapons
{
    public partial class PlayerLoadout
    {
        /// <summary>
        /// Server: stores the owner's class pick for the next spawn. The first pick after spawning,
        /// and any pick while a class swap is still allowed, is applied at once.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void SelectPrimaryRpc(int id, ulong primaryKit, ulong secondaryKit, uint perks, FieldGadget gadget,
            RpcParams rpc = default)
        {
            if (rpc.Receive.SenderClientId != OwnerClientId || catalog == null || !catalog.IsPrimary(id)) return;
            // Unlock levels are the owner's business; the server keeps only what fits at all.
            _pendingPrimary = id;
            _pendingPrimaryKit = Attachments.Sanitize(catalog.Get(id), primaryKit);
            _pendingSecondaryKit = Attachments.Sanitize(catalog.Get(WeaponCatalog.PistolId), secondaryKit);
            _pendingPerks = Game.Perks.Sanitize(perks);
            _pendingGadget = FieldGadgets.IsValid((byte)gadget) ? gadget : FieldGadget.HeartbeatSensor;

            bool apply = !_initialSelection || CanSwapClassNow;
            _initialSelection = true;
            if (apply) ResetInventory();
        }

        /// <summary>Everyone: the sound of a gadget being used at this player.</summary>
        [Rpc(SendTo.Everyone)]
        private void GadgetUsedRpc(FieldGadget gadget)
        {
            AudioClip clip = gadget == FieldGadget.AmmoBox ? ProceduralAudio.ReloadEnd : ProceduralAudio.ReloadStart;
            AudioLibrary.PlayAt(clip, transform.position + Vector3.up * 1.2f, IsOwner ? 0.8f : 0.6f, 0.05f, 25f);
        }
    }
}
