using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Game;
using UnityEngine;

namespace Nightfall.Networking
{
    /// <summary>
    /// Vergibt am Server Medaillen für Kills und Assists. Kills an Teamkameraden
    /// und an sich selbst zählen nicht; Kopfschuss, Nahkampf, Wurfmesser,
    /// Sprengstoff und große Distanz ergeben Zusatzmedaillen.
    /// </summary>
    public static class KillAwards
    {
        /// <summary>Schadensquelle eines Nahkampfangriffs.</summary>
        public const string MeleeSource = "Messer";
        /// <summary>Longshot ab dieser Distanz (40 m).</summary>
        private const float LongshotDistance = 40f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Register()
        {
            // Removing first prevents a double subscription if Register runs again.
            Health.ServerKilled -= OnKilled;
            Health.ServerKilled += OnKilled;
        }

        static void OnKilled(Health victim, DamageInfo info, System.Collections.Generic.List<GameObject> assisters)
        {
            var vicPlayer = victim.GetComponent<PlayerNetwork>();
            // Only player deaths award medals.
            if (vicPlayer == null) return;
            string victimName = vicPlayer.DisplayName;
            var killer = info.Instigator != null ? info.Instigator.GetComponent<PlayerNetwork>() : null;

            // Kill-Medaille mit ihren Zusätzen
            if (killer != null && killer.gameObject != victim.gameObject && !SameTeam(killer, vicPlayer))
            {
                KillMedal mask = KillMedal.Kill;
                if (info.Zone == HitZone.Head) mask |= KillMedal.Headshot;
                // Melee, thrown and explosive are mutually exclusive and each excludes Longshot,
                // which needs a ranged kill.
                if (info.Source == MeleeSource) mask |= KillMedal.Melee;
                else if (info.Source == EquipmentCatalog.Get(EquipmentType.ThrowingKnife).Name) mask |= KillMedal.Thrown;
                else if (IsExplosive(info.Source)) mask |= KillMedal.Explosive;
                else if (Vector3.Distance(killer.transform.position, victim.transform.position) >= LongshotDistance)
                    mask |= KillMedal.Longshot;
                killer.ServerAward(mask, victimName);
            }

            // Assists: weder der Schütze noch das Opfer noch Teamkameraden des Opfers
            foreach (var assister in assisters)
            {
                var assist = assister != null ? assister.GetComponent<PlayerNetwork>() : null;
                // The killer never gets an assist on top of the kill, nor does the victim.
                if (assist == null || assist == killer || assist.gameObject == victim.gameObject) continue;
                if (SameTeam(assist, vicPlayer)) continue;
                assist.ServerAward(KillMedal.Assist, victimName);
            }
        }

        /// <summary>Gleiches Team, sofern beide einem Team angehören.</summary>
        internal static bool SameTeam(PlayerNetwork first, PlayerNetwork second) =>
            first != null && second != null && first.Team.Value != Teams.None && first.Team.Value == second.Team.Value;

        /// <summary>Explosivquelle: alle Katalog-Wurfgeräte mit Wirkradius und Schaden.</summary>
        public static bool IsExplosive(string source)
        {
            foreach (var t in Nightfall.Equipment.EquipmentCatalog.Lethals)
            {
                var info = Nightfall.Equipment.EquipmentCatalog.Get(t);
                // Items need both a radius and damage to count; matching is by display name.
                if (info.Radius > 0f && info.MaxDamage > 0f && info.Name == source) return true;
            }
            return false;
        }
    }
}
