/*
 * Runs the practice range end to end through the menu, keys and mouse, checking game state and the
 * on-screen text after timed waits. Each test enters the range at a level through EnterRange,
 * places the avatar with Stand and then reads health, ammo, equipment or progression. The asserts
 * depend on how long each Wait lets play run, so changing a wait or moving a step can change what
 * holds at the next assert.
 */
using Nightfall.Accounts;
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Player;
using Nightfall.Weapons;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Combat
{
    public class GadgetAndLifeTests : CombatTest
    {
        static readonly Vector3 Hazard = new Vector3(-28f, 0f, -30f);

        // Stim heals after the damage zone; the ammo box tops the reserve up and then cools down.
        [Fact]
        public void StimHealsAndAmmoBoxRefills()
        {
            EnterRange(12, c => c.gadget = FieldGadget.Stim);
            Assert.Contains("STIM", Screen());
            // The test expects health between 70 and 80 after the one-second wait in the zone plus
            // the two 0.1 s waits in Stand. The second spot is 6 units further toward -z.
            Stand(Hazard, 0f);
            Wait(1f);
            Stand(Hazard + new Vector3(0f, 0f, -6f), 0f);
            Assert.InRange(Me.Health.Current, 70f, 80f);
            Assert.Contains("GEFAHRENZONE", Screen());
            // With the Stim gadget, F must restore full health and leave the gadget not ready.
            Do("key f");
            Assert.Equal(100f, Me.Health.Current);
            Assert.False(Loadout.GadgetReady);

            // The class is edited while the avatar is alive. The 0.6 s wait must be long enough
            // for the HUD to show the new gadget.
            EditClass(c => c.gadget = FieldGadget.AmmoBox);
            Wait(0.6f);
            Assert.Contains("MUNITIONSKISTE", Screen());
            // Firing for 0.5 s, then reloading and waiting 3 s, leaves the reserve below 120.
            // After F refills it, the HUD reads a full magazine of 30 over a reserve of 120.
            Do("hold mouse.left");
            Wait(0.5f);
            Do("release mouse.left");
            Do("key r");
            Wait(3f);
            Assert.True(Loadout.Reserve.Value < 120);
            Do("key f");
            Assert.Equal(120, Loadout.Reserve.Value);
            Assert.Contains("30 / 120", Screen());
            Assert.False(Loadout.GadgetReady);
        }

        // The damage zone kills; between lives B picks another class; the respawn comes after the delay, fully stocked.
        [Fact]
        public void DeathInTheZoneRespawnAndClassChangeOnB()
        {
            EnterRange(12);
            var eq = Me.GetComponent<PlayerEquipment>();
            Do("hold mouse.left");
            Wait(0.3f);
            Do("release mouse.left");
            Do("key g");
            // One lethal is counted here. The respawn checks below expect this count again.
            Assert.Equal(1, eq.LethalCount.Value);

            Stand(Hazard, 0f);
            // Together with Stand's 0.1 s, about 4.3 s in the zone must be enough to die.
            Wait(4.2f);
            Assert.True(Me.Health.IsDead);
            Assert.Contains("ELIMINIERT", Screen());
            Assert.Contains("KLASSE: STURM", Screen());
            Do("key b");
            Assert.Contains("Wechsel gilt ab dem nächsten Einsatz", Screen());
            // The pick takes effect at the next life: the weapon stays AR-15 until the respawn.
            Do("key 2");
            Assert.Contains("VORSTOSS", Screen());
            Assert.Contains("BEIM NÄCHSTEN EINSATZ", Screen());
            Assert.Equal("AR-15", Me.Weapon.DisplayName);

            // Still dead 3.3 s after the pick and alive 1.5 s later, so the respawn delay must end
            // between those two points.
            Wait(3.3f);
            Assert.True(Me.Health.IsDead);
            Wait(1.5f);
            Assert.False(Me.Health.IsDead);
            Assert.Equal(100f, Me.Health.Current);
            Assert.DoesNotContain("GEFAHRENZONE", Screen());
            // The respawn spot must lie beyond z = -40, away from the zone at z = -30.
            Assert.True(Me.transform.position.z < -40f, "respawned at " + Me.transform.position);
            Assert.Equal("MPK-5", Me.Weapon.DisplayName);
            Assert.Equal(Me.Weapon.Stats.magazineSize, Me.Weapon.AmmoInMagazine);
            Assert.Equal(Me.Weapon.Stats.reserveAmmo, Me.Weapon.ReserveAmmo);
            Assert.Equal(EquipmentType.Semtex, eq.Lethal.Value);
            Assert.Equal(EquipmentType.Stun, eq.Tactical.Value);
            Assert.Equal(1, eq.LethalCount.Value);
            Assert.Equal(2, eq.TacticalCount.Value);
            Assert.DoesNotContain("ELIMINIERT", Screen());
        }

        // An enemy of the other team shows on the heartbeat sensor; killing it gives the medal, XP and the level-up toast.
        [Fact]
        public void KillingAnEnemyGivesMedalXpAndUnlockToast()
        {
            EnterRange(2);
            // With the level-up threshold 100 XP away, the 150 XP for the kill gives level 3 with
            // 50 XP over: (XpToNext(2) - 100) + 150 = XpToNext(2) + 50.
            Progression.Profile.xp = Progression.XpToNext(2) - 100;
            PlayerNetwork enemy = ConnectRemotePlayer();
            PlayerNetwork mate = ConnectRemotePlayer();
            // The first remote player must join team 1 and the second team 0, the local player's
            // team.
            Assert.Equal(1, enemy.Team.Value);
            Assert.Equal(0, mate.Team.Value);

            // A teammate in the line of fire takes nothing.
            Do("hold mouse.right");
            Stand(new Vector3(20f, 0f, -42f), 0f);
            // The mate stands 6 units ahead, on the line of the aimed shot. Its health must stay
            // at 100.
            mate.GetComponent<PlayerMotor>().Teleport(new Vector3(20f, 0f, -36f), Quaternion.Euler(0f, 180f, 0f));
            Wait(0.4f);
            Do("key mouse.left");
            Wait(0.3f);
            Assert.Equal(100f, mate.Health.Current);
            // The mate is then moved 10 units to the side, out of the later shots.
            mate.GetComponent<PlayerMotor>().Teleport(new Vector3(30f, 0f, -42f), Quaternion.identity);

            // The enemy stands 10 units ahead, facing the local player. F is pressed, and after
            // 1.6 s the HUD must count one contact. F is pressed again before shooting.
            enemy.GetComponent<PlayerMotor>().Teleport(new Vector3(20f, 0f, -32f), Quaternion.Euler(0f, 180f, 0f));
            Do("release mouse.right");
            Do("key f");
            Wait(1.6f);
            Assert.Contains("1 KONTAKT", Screen());
            Do("key f");

            Do("hold mouse.right");
            Wait(0.4f);
            // Up to three aimed shots. Each Stand faces the enemy again with recoil cleared, and
            // the loop stops once the enemy is dead.
            for (int i = 0; i < 3 && !enemy.Health.IsDead; i++)
            {
                Stand(new Vector3(20f, 0f, -42f), 0f);
                Do("key mouse.left");
                Wait(0.2f);
            }
            Assert.True(enemy.Health.IsDead);
            Assert.Equal(1, Me.Kills.Value);
            string screen = Screen();
            Assert.Contains("ABSCHUSS", screen);
            Assert.Contains("KOPFSCHUSS", screen);
            Assert.Contains("150 XP", screen);
            Assert.Equal(3, Progression.Level);
            Assert.Equal(50, Progression.Xp);
            Assert.Contains("LEVEL 3", screen);
            Assert.Contains("MPK-5", screen);
        }
    }
}
