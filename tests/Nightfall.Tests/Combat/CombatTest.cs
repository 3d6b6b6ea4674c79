using Nightfall.Accounts;
using Nightfall.Combat;
using Nightfall.Networking;
using Nightfall.Player;
using Nightfall.Weapons;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Combat
{
    // The practice range started from the menu, with the local avatar the game spawned.
    public abstract class CombatTest : GameTest
    {
        protected PlayerNetwork Me;
        protected PlayerMotor Motor => Me.GetComponent<PlayerMotor>();
        protected PlayerLoadout Loadout => Me.GetComponent<PlayerLoadout>();

        // Guest sign-in (at a level, with the first class edited), SCHIESSSTAND, then the frames
        // until the avatar stands in the range.
        protected PlayerNetwork EnterRange(int level = 1, System.Action<ClassLoadout> edit = null)
        {
            StartAsGuest();
            Progression.Profile.level = level;
            if (edit != null) EditClass(edit);
            Do("click SCHIESSSTAND");
            for (int i = 0; i < 100 && (PlayerNetwork.Local == null || !PlayerNetwork.Local.IsSpawned); i++) Wait(0.1f);
            Me = PlayerNetwork.Local;
            Assert.NotNull(Me);
            Wait(1f);
            return Me;
        }

        // The active class changed as on the loadout page: applied at once while a swap is allowed.
        protected static void EditClass(System.Action<ClassLoadout> edit)
        {
            ClassLoadout c = ClassLoadouts.Get(0).Clone();
            edit(c);
            ClassLoadouts.Save(0, c);
        }

        // Stands the avatar at a spot facing yaw (degrees), looking down by pitch, recoil cleared.
        protected void Stand(Vector3 position, float yaw, float pitch = 0f)
        {
            Motor.Teleport(position, Quaternion.Euler(0f, yaw, 0f));
            Me.GetComponent<PlayerLook>().SetRotation(yaw, pitch);
            Wait(0.1f);
        }

        // The range's target dummy standing nearest to the point.
        protected static Health DummyAt(Vector3 point)
        {
            Health best = null;
            foreach (var d in Object.FindObjectsByType<TargetDummy>(FindObjectsSortMode.None))
                if (best == null || Vector3.Distance(d.transform.position, point) < Vector3.Distance(best.transform.position, point))
                    best = d.GetComponent<Health>();
            return best;
        }

        // Pitch (down) that puts the eye's ray on a height of a target at a distance.
        protected static float PitchTo(float height, float distance) =>
            Mathf.Atan2(1.62f - height, distance) * Mathf.Rad2Deg;
    }
}
