/*
 * Exercises the player's weapons: aimed shots whose damage is checked against Weapon.ComputeDamage
 * by hit zone and distance, the hitmarker fading, a dummy falling and standing up, muzzle mount
 * placement on a bare model, shotgun pellets sharing one round, and full auto, reload and weapon
 * switching as the HUD shows them. Hits are collected by subscribing a list to HitConfirmed, so
 * later checks read the newest one with hits[^1]. In the first test the near dummy keeps its
 * health across shots, so each expected value includes the damage of earlier shots.
 */
using System.Collections.Generic;
using Nightfall.Combat;
using Nightfall.UI;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Nightfall.Tests.Combat
{
    public class WeaponTests : CombatTest
    {
        // Aimed shots at the dummies: damage by zone and distance, the hitmarker, the dummy falls and stands up again.
        [Fact]
        public void ShotsHitTheDummyByZoneAndDistanceAndItStandsUpAgain()
        {
            EnterRange();
            Weapon weapon = Me.Weapon;
            var hits = new List<HitResult>();
            weapon.HitConfirmed += hits.Add;
            Camera cam = Me.GetComponentInChildren<Camera>();
            float hipFov = cam.fieldOfView;
            WeaponStats stats = weapon.Stats;

            Do("hold mouse.right");
            Wait(0.5f);
            // Half a second of holding right mouse must bring aim progress to 1 and narrow the
            // field of view by more than 5 degrees.
            Assert.Equal(1f, weapon.AimProgress);
            Assert.True(cam.fieldOfView < hipFov - 5f, "aimed fov " + cam.fieldOfView);

            // 10 m from the dummy behind the lane: head, then legs.
            Health near = DummyAt(new Vector3(0f, 0f, -7f));
            Quaternion upright = near.transform.rotation;
            // Standing at z 3 and turned 180 degrees, the player faces -z toward the dummy at z
            // -7, which is 10 m away.
            Stand(new Vector3(0f, 0f, 3f), 180f);
            Do("key mouse.left");
            // The HUD hitmarker is the Image named Hit0; it shows right after the shot and is
            // faded to zero alpha half a second later.
            Image mark = System.Array.Find(Object.FindFirstObjectByType<PlayerHud>().GetComponentsInChildren<Image>(), i => i.name == "Hit0");
            Assert.True(mark.color.a > 0f, "hitmarker hidden");
            // The dummy starts at 100, so its health is 100 minus the head shot's damage at 10 m,
            // compared to 2 decimal places.
            Assert.Equal(100f - Weapon.ComputeDamage(stats, 10f, HitZone.Head), near.Current, 2);
            Assert.Equal(HitZone.Head, Assert.Single(hits).Zone);
            Wait(0.5f);
            Assert.Equal(0f, mark.color.a);

            Stand(new Vector3(0f, 0f, 3f), 180f, PitchTo(0.45f, 10f));
            Do("key mouse.left");
            Wait(0.2f);
            Assert.Equal(HitZone.Limb, hits[^1].Zone);
            // Health after both shots: 100 minus the head shot's 42 and the limb shot's 28 scaled
            // by limbMultiplier.
            Assert.Equal(100f - 42f - 28f * stats.limbMultiplier, near.Current, 2);

            // 40 m: past the falloff start the body shot does less.
            Health far = DummyAt(new Vector3(4f, 0f, -22f));
            // The player at z 18 and the dummy at z -22 are 40 m apart along the lane.
            Stand(new Vector3(4f, 0f, 18f), 180f, PitchTo(1.2f, 40f));
            Do("key mouse.left");
            Wait(0.2f);
            Assert.Equal(HitZone.Body, hits[^1].Zone);
            float expected = Weapon.ComputeDamage(stats, 39.85f, HitZone.Body);
            // Damage computed for 39.85 m must be more than 3 below the base damage, so the shot
            // lies past the falloff start; the health check then compares to whole units.
            Assert.True(expected < stats.damage - 3f);
            Assert.Equal(100f - expected, far.Current, 0);

            // One more head shot fells the near dummy; it stands up again after its delay.
            Stand(new Vector3(0f, 0f, 3f), 180f);
            Do("key mouse.left");
            Wait(0.5f);
            Assert.True(near.IsDead);
            Assert.True(hits[^1].Killed);
            // The dead dummy must be turned more than 60 degrees from its upright rotation; three
            // seconds later it is back at full health and within 1 degree of upright.
            Assert.True(Quaternion.Angle(upright, near.transform.rotation) > 60f, "dummy did not fall");
            Wait(3f);
            Assert.False(near.IsDead);
            Assert.Equal(near.Max, near.Current);
            Assert.True(Quaternion.Angle(upright, near.transform.rotation) < 1f, "dummy still lies");
        }

        // A model without a MuzzlePoint: the muzzle mount sits at the tip of its barrel mesh.
        [Fact]
        public void MuzzleMountSitsAtTheBarrelTip()
        {
            Transform model = new GameObject("Model_Test").transform;
            GameObject barrel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            barrel.name = "Barrel";
            barrel.transform.SetParent(model, false);
            barrel.transform.localPosition = new Vector3(0f, 0.02f, 0.3f);
            barrel.transform.localScale = new Vector3(0.03f, 0.03f, 0.4f);
            WeaponMounts.Ensure(model, false);
            // The unit cube centred at z 0.3 and scaled 0.4 along z reaches 0.3 + 0.2 = 0.5, so
            // the mount's z must fall between 0.5 and 0.51.
            Assert.InRange(WeaponMounts.Get(model, WeaponMounts.Muzzle).localPosition.z, 0.5f, 0.51f);
        }

        // A shotgun shot spends one round; its pellets each hit on their own.
        [Fact]
        public void ShotgunPelletsRideOnOneRound()
        {
            // The configured primary 5 is the weapon the next line expects to be the R-870.
            EnterRange(13, c => c.primary = 5);
            Weapon weapon = Me.Weapon;
            Assert.Equal("R-870", weapon.DisplayName);
            var hits = new List<HitResult>();
            weapon.HitConfirmed += hits.Add;
            Health dummy = DummyAt(new Vector3(0f, 0f, -7f));
            Do("hold mouse.right");
            // At z -3 the player stands 4 m from the dummy at z -7.
            Stand(new Vector3(0f, 0f, -3f), 180f, PitchTo(1.2f, 4f));
            Wait(0.4f);
            Do("key mouse.left");
            Wait(0.2f);
            Assert.Equal(weapon.Stats.magazineSize - 1, weapon.AmmoInMagazine);
            Assert.True(hits.Count >= 3, "pellets hit " + hits.Count);
            float dealt = 0f;
            foreach (var h in hits) dealt += h.Damage;
            // Summed pellet damage must match the health lost to one decimal; the sum is capped at
            // 100 because that is all the dummy can lose.
            Assert.Equal(System.Math.Min(100f, dealt), 100f - dummy.Current, 1);
        }

        // Full auto empties rounds while held, reload refills (HUD counts), the pistol fires once a press, and back.
        [Fact]
        public void FireModesReloadAndPistolSwitch()
        {
            EnterRange();
            Weapon weapon = Me.Weapon;
            Assert.Equal("AR-15", weapon.DisplayName);
            Do("hold mouse.left");
            Wait(0.5f);
            Do("release mouse.left");
            int left = weapon.AmmoInMagazine;
            // Half a second of full auto must leave 22 to 26 rounds, and the HUD shows them
            // against a reserve of 120.
            Assert.InRange(left, 22, 26);
            Assert.Contains($"{left} / 120", Screen());

            Do("key r");
            Assert.True(weapon.IsReloading);
            Wait(weapon.Stats.reloadTime + 0.2f);
            Assert.False(weapon.IsReloading);
            // Reload takes 30 minus the rounds left from the reserve; for example, 24 left gives
            // "30 / 114".
            Assert.Contains($"30 / {120 - (30 - left)}", Screen());

            Do("key 2");
            Wait(0.6f);
            Assert.Equal("P-17", weapon.DisplayName);
            Assert.Contains("P-17", Screen());
            Do("hold mouse.left");
            Wait(0.5f);
            Do("release mouse.left");
            // The pistol spends only one round for a held trigger; a second press spends one more.
            Assert.Equal(weapon.Stats.magazineSize - 1, weapon.AmmoInMagazine);
            Do("key mouse.left");
            Wait(0.3f);
            Assert.Equal(weapon.Stats.magazineSize - 2, weapon.AmmoInMagazine);

            Do("key 1");
            Wait(0.6f);
            Assert.Equal("AR-15", weapon.DisplayName);
            // Switching back to the rifle keeps its reloaded magazine of 30.
            Assert.Equal(30, weapon.AmmoInMagazine);
        }
    }
}
