/*
 * Counts the local player's kills, assists, headshots, melee kills, deaths and medal XP for each
 * match and sends that tally to the server when a match ends or is left. A hidden,
 * scene-persistent object listens to local player events. Medals update both the local stats
 * display and a MatchTally, and the local Health's Died event adds deaths. Each frame, Update
 * watches TeamDeathmatch.Instance to find match boundaries. When a match is left or swapped, it
 * reports the unfinished tally; when the match state reaches Ended, it reports once with
 * completion and win flags.
 */
using Nightfall.Combat;
using Nightfall.Game;
using Nightfall.Networking;
using Nightfall.Weapons;
using UnityEngine;

namespace Nightfall.Accounts
{
    /// <summary>
    /// Zählt die Leistung des lokalen Spielers und meldet beim Matchende
    /// EINMAL alles dem Server.
    /// </summary>
    public class ProgressTracker : MonoBehaviour
    {
        /// <summary>
        /// Runs after the first scene loads; HideAndDontSave plus DontDestroyOnLoad keep one
        /// tracker alive across scene changes without showing it in the hierarchy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var go = new GameObject("[ProgressTracker]");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<ProgressTracker>();
        }

        void OnEnable()
        {
            PlayerNetwork.LocalMedal += OnMedal;
            PlayerNetwork.LocalSpawned += OnLocalSpawned;
            PlayerNetwork.LocalDespawned += OnLocalDespawned;
            // If the local player spawned before this component was enabled, LocalSpawned has
            // already fired, so its Health is hooked up here directly.
            if (PlayerNetwork.Local != null)
                OnLocalSpawned(PlayerNetwork.Local);
        }

        void OnDisable()
        {
            PlayerNetwork.LocalMedal -= OnMedal;
            PlayerNetwork.LocalSpawned -= OnLocalSpawned;
            PlayerNetwork.LocalDespawned -= OnLocalDespawned;
            // Unhooks Died from the current Health so a disabled tracker keeps no subscription.
            OnLocalDespawned(null);
        }

        /// <summary>Tod des lokalen Spielers — zählt für die Matchstatistik.</summary>
        Health _health;

        void OnLocalSpawned(PlayerNetwork local)
        {
            // Detaches from the previous Health first, so a respawn never leaves two Died handlers
            // that would double-count deaths.
            OnLocalDespawned(null);
            _health = local.Health;
            if (_health != null)
                _health.Died += OnDied;
        }

        void OnLocalDespawned(PlayerNetwork local)
        {
            if (_health != null)
                _health.Died -= OnDied;
            _health = null;
        }

        void OnMedal(KillMedal medal, string victim)
        {
            // Lokale Anzeige sofort; der Server zählt in der Matchkennung mit und
            // schreibt beim Matchende einmal den gemeldeten Gesamtstand weg.
            Progression.RecordStats(s =>
            {
                // An assist medal counts only as an assist; otherwise it is a kill, and the
                // headshot and melee flags can each add to their counter on top of it.
                if ((medal & KillMedal.Assist) != 0)
                    s.assists++;
                else
                {
                    s.kills++;
                    if ((medal & KillMedal.Headshot) != 0)
                        s.headshots++;
                    if ((medal & KillMedal.Melee) != 0)
                        s.meleeKills++;
                }
            });

            MatchTally tally = _tally;
            if ((medal & KillMedal.Assist) != 0)
                tally.assists++;
            else
            {
                tally.kills++;
                if ((medal & KillMedal.Headshot) != 0)
                    tally.headshots++;
                if ((medal & KillMedal.Melee) != 0)
                    tally.meleeKills++;
            }
            // The same medal XP goes into the running match tally and into local progression.
            var xp = Progression.MedalXp(medal);
            tally.medalXp += xp;
            Progression.AddXp(xp);

            // Waffen-XP nur für direkte Feuerwaffen-Abschüsse — Melee/Sprengstoff/
            // Wurfgerät zählen nicht für die aktive Schusswaffe.
            if ((medal & (KillMedal.Melee | KillMedal.Explosive | KillMedal.Thrown)) == 0)
            {
                // Weapon XP goes to the weapon the loadout currently reports; for example, a kill
                // with weapon id 7 adds its medal XP to entry 7, and a missing entry starts from 0
                // via TryGetValue.
                var loadout = PlayerNetwork.Local != null
                    ? PlayerNetwork.Local.GetComponent<PlayerLoadout>() : null;
                if (loadout != null)
                {
                    WeaponProgress.AddXp(loadout.WeaponId, xp);
                    tally.weaponXp.TryGetValue(loadout.WeaponId, out var prev);
                    tally.weaponXp[loadout.WeaponId] = prev + xp;
                }
            }
            _tally = tally;
        }

        async void Submit(bool completed, bool won)
        {
            // A fresh tally is swapped in before awaiting, so events recorded while the submit
            // runs land in the next tally and are not sent twice.
            var tally = _tally;
            _tally = new MatchTally();
            await ServerProgress.SubmitAsync(tally, completed, won);
        }

        void OnDied(DamageInfo info)
        {
            _tally.deaths++;
            Progression.RecordStats(s => s.deaths++);
        }

        MatchTally _tally = new MatchTally();
        TeamDeathmatch _match;
        bool _matchCounted;

        bool _inMatch;

        void Update()
        {
            // Match-Grenze: Betreten oder Wechsel des Matches beginnt eine frische
            // Zählung; wer ein Match vor dem Ende verlässt, meldet den Zwischenstand.
            var match = TeamDeathmatch.Instance;
            bool inMatch = match != null;
            // A boundary is a switch between being in and out of a match, or a different
            // TeamDeathmatch instance.
            if (inMatch != _inMatch || (inMatch && match != _match))
            {
                // Leaving or switching before the Ended report submits any non-empty tally as not
                // completed and not won.
                if (_inMatch && !_matchCounted && !_tally.Empty)
                    Submit(false, false);              // verlassen oder gewechselt
                if (inMatch)
                    _tally = new MatchTally();         // frische Kennung
                _inMatch = inMatch;
                _match = match;
                _matchCounted = false;
            }

            if (match == null || !match.IsSpawned)
                return;
            if (match.State.Value != MatchState.Ended)
            {
                // Any state other than Ended clears the flag, so the same match instance reporting
                // Ended again will submit again.
                _matchCounted = false;
                return;
            }
            // Pro Match nur einmal melden.
            if (_matchCounted || PlayerNetwork.Local == null)
                return;
            _matchCounted = true;

            // A Winner value of -1 never counts as a win, even if the local team value is also -1.
            bool won = match.Winner.Value != -1 && match.Winner.Value == PlayerNetwork.Local.Team.Value;
            Progression.RecordStats(s =>
            {
                s.matches++;
                if (won)
                    s.wins++;
            });
            Progression.AddXp(Progression.MatchCompleteXp + (won ? Progression.MatchWinXp : 0));
            Submit(true, won);
        }
    }
}
