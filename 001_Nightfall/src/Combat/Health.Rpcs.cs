using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Nightfall.Combat
{
    public partial class Health
    {
        /// <summary>Raises Damaged on every machine, the server included.</summary>
        [Rpc(SendTo.Everyone)]
        private void DamagedRpc(float amount, Vector3 point, Vector3 direction, HitZone zone,
            NetworkObjectReference instigator, FixedString64Bytes source)
        {
            Damaged?.Invoke(Build(amount, point, direction, zone, instigator, source));
        }

        /// <summary>Raises Died on every machine; on the server this starts the respawn, the dummy's
        /// revive and the player death event.</summary>
        [Rpc(SendTo.Everyone)]
        private void DiedRpc(float amount, Vector3 point, Vector3 direction, HitZone zone,
            NetworkObjectReference instigator, FixedString64Bytes source)
        {
            Died?.Invoke(Build(amount, point, direction, zone, instigator, source));
        }
    }
}
