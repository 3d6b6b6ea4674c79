/*
 * Checks rules that need no scene: version comparison and when an update is mandatory, damage
 * falloff by distance and hit zone, packing and cleaning of attachment kits and perks with their
 * stat changes, and how a domination point changes hands. Each test calls the static rule methods
 * directly with hand-made values and compares exact results.
 */
using Nightfall.Combat;
using Nightfall.Game;
using Nightfall.Updates;
using Nightfall.Weapons;
using Xunit;

namespace Nightfall.Tests.Rules
{
    // Rules the game's own classes rest on, that need no scene.
    public class GameRulesTests : EngineTest
    {
        [Fact]
        public void VersionsCompareByNumberAndOnlyNewerManifestsCanBeMandatory()
        {
            // Versions compare part by part as numbers, and 4 is less than 10, so 1.4 is older
            // than 1.10.
            Assert.True(UpdateService.IsOlder("1.4", "1.10"));
            // A trailing .0 does not make 3.0 newer than 3, and an unreadable version is not
            // treated as newer.
            Assert.False(UpdateService.IsOlder("3", "3.0"));
            Assert.False(UpdateService.IsOlder("0.3", "kaputt"));

            Assert.False(UpdateService.IsMandatory(new UpdateManifest { version = "0.4" }));
            Assert.True(UpdateService.IsMandatory(new UpdateManifest { version = "0.4", mandatory = true }));
            Assert.True(UpdateService.IsMandatory(new UpdateManifest { version = "0.5", minVersion = "0.4" }));
            // The mandatory flag counts only when the manifest is newer than the running 0.3; a
            // minVersion above 0.3 makes a newer version mandatory even without the flag.
            Assert.False(UpdateService.IsMandatory(new UpdateManifest { version = "0.3", mandatory = true }));
        }

        [Fact]
        public void DamageFallsOffWithDistanceAndScalesByZone()
        {
            var stats = new WeaponStats { damage = 30f, minDamage = 18f, falloffStart = 20f, falloffEnd = 50f, headMultiplier = 2f, limbMultiplier = 0.5f };

            // Before falloffStart 20 the full 30 applies; at 35, halfway from 20 to 50, the damage
            // is 24, halfway from 30 to 18; beyond falloffEnd 50 it stays at minDamage 18.
            Assert.Equal(30f, Weapon.ComputeDamage(stats, 10f, HitZone.Body), 3);
            Assert.Equal(24f, Weapon.ComputeDamage(stats, 35f, HitZone.Body), 3);
            Assert.Equal(18f, Weapon.ComputeDamage(stats, 80f, HitZone.Body), 3);
            // Zone multipliers apply to the falloff result: 24 × 2 = 48 for the head and 24 × 0.5
            // = 12 for a limb.
            Assert.Equal(48f, Weapon.ComputeDamage(stats, 35f, HitZone.Head), 3);
            Assert.Equal(12f, Weapon.ComputeDamage(stats, 35f, HitZone.Limb), 3);
        }

        [Fact]
        public void AttachmentKitPacksOneIdPerSlotAndSanitizeKeepsOnlyFittingUnlocked()
        {
            // A kit is a ulong with one id per slot; With replaces the slot's id, so optic 2
            // overwrites optic 1.
            ulong kit = Attachments.With(Attachments.Empty, AttachmentSlot.Optic, 1);
            kit = Attachments.With(kit, AttachmentSlot.Magazine, 40);
            kit = Attachments.With(kit, AttachmentSlot.Optic, 2);
            Assert.Equal(2, Attachments.GetId(kit, AttachmentSlot.Optic));
            Assert.Equal(40, Attachments.GetId(kit, AttachmentSlot.Magazine));
            Assert.Equal(2, Attachments.Count(kit));
            // Setting both slots to id 0 empties them, so the kit counts no attachments.
            Assert.Equal(0, Attachments.Count(Attachments.With(Attachments.With(kit, AttachmentSlot.Optic, 0), AttachmentSlot.Magazine, 0)));

            var rifle = UnityEngine.ScriptableObject.CreateInstance<WeaponData>();
            rifle.weaponClass = WeaponClass.AssaultRifle;
            ulong wrongSlot = Attachments.With(Attachments.Empty, AttachmentSlot.Muzzle, 40);
            // Id 40 fits the magazine slot of a rifle but not its muzzle slot, so cleaning removes
            // it there.
            Assert.Equal(Attachments.Empty, Attachments.Sanitize(rifle, wrongSlot));
            // With the extra argument 2, only one of the optic and magazine ids survives; without
            // it both stay, and a null weapon gives an empty kit.
            Assert.Equal(1, Attachments.Count(Attachments.Sanitize(rifle, Attachments.With(kit, AttachmentSlot.Optic, 1), 2)));
            Assert.Equal(2, Attachments.Count(Attachments.Sanitize(rifle, kit)));
            Assert.Equal(Attachments.Empty, Attachments.Sanitize(null, kit));
        }

        [Fact]
        public void AttachmentsApplyTheirModifiersToTheStats()
        {
            var stats = new WeaponStats { magazineSize = 30, reserveAmmo = 120, reloadTime = 2f, adsFov = 60f };
            ulong kit = Attachments.With(Attachments.Empty, AttachmentSlot.Magazine, 40);

            WeaponStats s = Attachments.Apply(stats, kit);

            // Id 40 in the magazine slot raises the magazine from 30 to 45 and the reserve from
            // 120 to 150, and lengthens the reload from 2 to 2.2 seconds.
            Assert.Equal(45, s.magazineSize);
            Assert.Equal(150, s.reserveAmmo);
            Assert.Equal(2.2f, s.reloadTime, 3);
            // Adding optic 1 divides the aiming field of view by 1.1.
            Assert.Equal(60f / 1.1f, Attachments.Apply(stats, Attachments.With(kit, AttachmentSlot.Optic, 1)).adsFov, 3);
        }

        [Fact]
        public void PerksPackThreeSlotsAndSanitizeByLevelAndSlot()
        {
            // Encode gives one byte to each slot, slot 0 lowest, so 1, 4, 7 become 0x070401.
            Assert.Equal(0x070401u, Perks.Encode(1, 4, 7));
            // Default holds 4 in slot 1 and 7 in slot 2; With puts id 3, which carries the
            // Scavenger effect, into slot 0.
            uint perks = Perks.With(Perks.Default, 0, 3);
            Assert.Equal(3, Perks.GetId(perks, 0));
            Assert.Equal(4, Perks.GetId(perks, 1));
            Assert.True(Perks.Has(perks, PerkEffect.Scavenger));

            // At level 13, id 3 is removed from slot 0 while 4 and 7 stay; at level 14 all three
            // are kept.
            Assert.Equal(Perks.Encode(0, 4, 7), Perks.Sanitize(perks, 13));
            Assert.Equal(perks, Perks.Sanitize(perks, 14));
            // Id 4 sits in slot 1 by default; in slot 0 it is cleared, so the result is 0.
            Assert.Equal(0u, Perks.Sanitize(Perks.Encode(4, 0, 0)));

            var s = Perks.Apply(new WeaponStats { reserveAmmo = 90, hipSpread = 4f }, perks);
            // Together these perks raise the reserve from 90 to 135 and lower the hip spread from
            // 4 to 3.
            Assert.Equal(135, s.reserveAmmo);
            Assert.Equal(3f, s.hipSpread, 3);
        }

        [Fact]
        public void DominationPointIsNeutralisedThenTakenAndContestedFreezes()
        {
            CaptureState point = CaptureState.Neutral;
            // One team-0 player for two steps of 3 seconds, 6 seconds in all, takes the neutral
            // point.
            point = MatchRules.Advance(MatchRules.Advance(point, 1, 0, 3f), 1, 0, 3f);
            Assert.Equal(0, point.Owner);

            point = MatchRules.Advance(point, 0, 1, 3f);
            Assert.Equal(1, point.Attacker);
            // One team-1 player for 3 seconds brings the attack halfway, to 0.5.
            Assert.Equal(0.5f, point.Progress, 3);
            var contested = MatchRules.Advance(point, 1, 1, 3f);
            Assert.True(contested.Contested);
            // With players of both teams present, the progress stays at 0.5.
            Assert.Equal(0.5f, contested.Progress, 3);

            point = MatchRules.Advance(point, 0, 2, 3f);
            // Two attackers for 3 seconds, starting from 0.5, first make the point neutral, with
            // owner -1.
            Assert.Equal(-1, point.Owner);
            point = MatchRules.Advance(MatchRules.Advance(point, 0, 1, 6f), 0, 0, 1f);
            Assert.Equal(1, point.Owner);
            // One attacker for 6 seconds takes the neutral point for team 1, and one more second
            // with nobody on it leaves the progress at 0.
            Assert.Equal(0f, point.Progress);
        }
    }
}
