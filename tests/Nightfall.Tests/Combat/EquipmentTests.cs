/*
 * Exercises lethal and tactical equipment in the practice range through the same input commands a
 * player would use. Each test enters the range through the base class, stands the avatar at a set
 * spot and angle, throws or places an item, then runs frames until it detonates. After that it
 * checks health, item counts, local status effects and the HUD's status images. Later steps of a
 * test keep the same avatar and change its class with EditClass, waiting briefly for the swap to
 * take effect.
 */
using System.Collections.Generic;
using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Networking;
using Nightfall.Player;
using Nightfall.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Nightfall.Tests.Combat
{
    public class EquipmentTests : CombatTest
    {
        // The first live projectile of a type, or null.
        static ThrowableProjectile Thrown(EquipmentType type) =>
            ThrowableProjectile.Active.Find(p => p.Type.Value == type && !p.Detonated);

        // Runs frame by frame until the projectile detonates; its position then and the seconds it took.
        static (Vector3 point, float seconds) UntilDetonation(ThrowableProjectile p, float max = 5f)
        {
            // Each step advances the engine by 1/60 s and stops at max (300 frames for 5 s), so
            // the returned time is exact only to one frame; 84 frames, for example, reports 1.4 s.
            float t = 0f;
            while (!p.Detonated && t < max) { EngineLoop.Step(1f / 60f); t += 1f / 60f; }
            Assert.True(p.Detonated, "never detonated");
            return (p.transform.position, t);
        }

        /// <summary>
        /// Inactive children are searched too, so an image that is currently hidden is still found.
        /// The result is null when no image has that name.
        /// </summary>
        static Image StatusImage(string name) =>
            System.Array.Find(Object.FindFirstObjectByType<EquipmentHud>().GetComponentsInChildren<Image>(true), i => i.name == name);

        // A cooked frag keeps only the rest of its fuse and hurts everyone in its radius by distance; the tactical key throws the smoke.
        [Fact]
        public void CookedFragHurtsWithinItsRadiusAndSmokeIsThrown()
        {
            EnterRange();
            var eq = Me.GetComponent<PlayerEquipment>();
            Assert.Equal(EquipmentType.Frag, eq.Lethal.Value);
            Stand(new Vector3(0f, 0f, -42f), 0f, -5f);
            var targets = new List<Health> { Me.Health };
            foreach (var d in Object.FindObjectsByType<TargetDummy>(FindObjectsSortMode.None)) targets.Add(d.GetComponent<Health>());

            Do("hold g");
            // Holding g for 1.45 s cooks the frag. The HUD countdown is expected to read 1.5s, and
            // once released the frag should detonate 1.3 to 1.6 s later.
            Wait(1.45f);
            Assert.True(eq.IsPriming);
            Assert.Contains("KOCHEN  1.5s", Screen());
            Do("release g");
            var frag = Thrown(EquipmentType.Frag);
            Assert.NotNull(frag);
            Assert.Equal(1, eq.LethalCount.Value);
            var (point, seconds) = UntilDetonation(frag);
            Assert.InRange(seconds, 1.3f, 1.6f);
            // One more frame runs after the detonation before any health is read.
            EngineLoop.Step(1f / 60f);

            int hurt = 0;
            foreach (Health target in targets)
            {
                // Distance runs from 0.15 m above the blast point to 1 m above each target's
                // origin. At 4.5 m, for example, the expected damage is 130·2.5/5 = 65, so a dummy
                // should have 35 health left; the thrower takes 35.75 instead.
                float dist = Vector3.Distance(point + Vector3.up * 0.15f, target.transform.position + Vector3.up);
                // 130 within 2 m, down to nothing at 7 m; the default blast shield perk leaves the thrower 55 %.
                float expected = Mathf.Clamp(130f * (7f - dist) / 5f, 0f, 130f) * (target == Me.Health ? 0.55f : 1f);
                Assert.True(System.Math.Abs(100f - expected - target.Current) < 0.5f, $"{target.name} at {dist}: {target.Current} expected {100f - expected}");
                if (expected > 0f) hurt++;
            }
            // At least two targets, the thrower counted, must be within 7 m of the blast.
            Assert.True(hurt >= 2, "frag hurt " + hurt);

            Stand(new Vector3(-20f, 0f, -42f), 0f, -10f);
            Do("key q");
            var smoke = Thrown(EquipmentType.Smoke);
            Assert.NotNull(smoke);
            UntilDetonation(smoke);
            Assert.Equal(0, eq.TacticalCount.Value);
        }

        // A flash at the feet whites out the screen; a stun slows moving and turning, with its blue wash.
        [Fact]
        public void FlashAndStunHitTheLocalPlayer()
        {
            // Level 12, with the first class's tactical slot set to a flash.
            EnterRange(12, c => c.tactical = EquipmentType.Flash);
            var eq = Me.GetComponent<PlayerEquipment>();
            Assert.Equal(EquipmentType.Flash, eq.Tactical.Value);
            // A pitch of 60 degrees looks steeply down, so the flash lands at the avatar's own
            // feet.
            Stand(new Vector3(0f, 0f, -42f), 0f, 60f);
            Do("key q");
            UntilDetonation(Thrown(EquipmentType.Flash));
            Wait(0.1f);
            Assert.True(LocalStatusEffects.FlashAmount > 0.85f, "flash " + LocalStatusEffects.FlashAmount);
            Assert.True(StatusImage("Flash").color.a > 0.85f);

            EditClass(c => c.tactical = EquipmentType.Stun);
            // The short wait lets the class change reach the equipment before the tactical slot is
            // checked.
            Wait(0.2f);
            Assert.Equal(EquipmentType.Stun, eq.Tactical.Value);
            Stand(new Vector3(0f, 0f, -42f), 0f, 60f);
            Do("key q");
            UntilDetonation(Thrown(EquipmentType.Stun));
            Wait(0.1f);
            Assert.True(LocalStatusEffects.StunAmount > 0.8f);
            Assert.True(StatusImage("Stun").color.a > 0.25f);
            Stand(new Vector3(0f, 0f, -42f), 0f);
            Do("hold w");
            Wait(0.5f);
            Assert.True(Motor.HorizontalSpeed < Motor.WalkSpeed * 0.6f, "stunned speed " + Motor.HorizontalSpeed);
            Do("release w");
            float yaw = Me.transform.eulerAngles.y;
            Do("look 200 0");
            // A 200-unit look turns the stunned avatar only 2 to 8 degrees.
            Assert.InRange(Mathf.DeltaAngle(yaw, Me.transform.eulerAngles.y), 2f, 8f);
            Wait(4f);
            // Four seconds later both effects have worn off completely.
            Assert.Equal(0f, LocalStatusEffects.FlashAmount + LocalStatusEffects.StunAmount);
            Assert.Equal(0f, StatusImage("Flash").color.a);
        }

        // A claymore lies armed in front; a knife thrown at a dummy and a knife stab each do their damage.
        [Fact]
        public void ClaymoreKnifeAndMelee()
        {
            EnterRange(30, c => c.lethal = EquipmentType.Claymore);
            var eq = Me.GetComponent<PlayerEquipment>();
            Stand(new Vector3(-20f, 0f, -42f), 0f);
            Do("key g");
            var claymore = Thrown(EquipmentType.Claymore);
            Assert.NotNull(claymore);
            // The claymore is expected to lie 0.8 m ahead of the avatar's feet.
            Assert.True(Vector3.Distance(claymore.transform.position, new Vector3(-20f, 0f, -41.2f)) < 0.2f);
            Assert.False(claymore.Armed.Value);
            // Right after placement it is not yet armed; it must be armed after 1.6 s.
            Wait(1.6f);
            Assert.True(claymore.Armed.Value);
            Assert.Equal(0, eq.LethalCount.Value);
            // An enemy stepping in front sets it off.
            PlayerNetwork enemy = ConnectRemotePlayer();
            enemy.GetComponent<PlayerMotor>().Teleport(new Vector3(-20f, 0f, -40f), Quaternion.identity);
            Wait(0.1f);
            Assert.True(claymore.Detonated);
            // Full damage this close, cut by the default blast shield perk.
            Assert.Equal(100f - 150f * 0.55f, enemy.Health.Current, 1);

            EditClass(c => c.lethal = EquipmentType.ThrowingKnife);
            Wait(0.2f);
            // Switching to throwing knives gives the slot two of them.
            Assert.Equal(2, eq.LethalCount.Value);
            Health dummy = DummyAt(new Vector3(0f, 0f, -32f));
            // The dummy stands 8 m ahead at z = -32. PitchTo(1.2, 8) tilts the eye down by about 3
            // degrees onto its 1.2 m height.
            Stand(new Vector3(0f, 0f, -40f), 0f, PitchTo(1.2f, 8f));
            Do("key g");
            Wait(0.5f);
            Assert.True(dummy.IsDead, "knife left " + dummy.Current);
            Assert.Equal(1, eq.LethalCount.Value);

            Health other = DummyAt(new Vector3(4f, 0f, -32f));
            // The second dummy is 1.5 m away, which takes about 15.6 degrees of downward pitch for
            // the stab.
            Stand(new Vector3(4f, 0f, -33.5f), 0f, PitchTo(1.2f, 1.5f));
            Do("key v");
            Wait(0.2f);
            Assert.True(other.IsDead, "stab left " + other.Current);
        }
    }
}
