/*
 * Plays the match flow from the main menu through the console front-end: hosting a local lobby,
 * voting on one of the drawn map-and-mode options, loading through the loading scene, warmup,
 * play, the end by limit or by time, and the return to the lobby, plus the practice range and
 * version checks on joining clients. The helpers build on each other: HostLocal signs in as a
 * guest and opens the lobby, and EnterMatch adds an optional vote and waits for the map scene.
 * Remote players are fake clients connected on the host, and kills are dealt straight through
 * Health.TakeDamage rather than by shooting. Match settings such as the kill limit and the
 * duration are overwritten with Serialized.Set to keep rounds short.
 */
using System.Linq;
using System.Text;
using Nightfall.Accounts;
using Nightfall.Combat;
using Nightfall.Game;
using Nightfall.Networking;
using Nightfall.Player;
using Nightfall.Start;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Nightfall.Tests.Match
{
    // The match from the play tab: local lobby, vote, map, warmup, play, end, back to the lobby.
    public class MatchTests : GameTest
    {
        static string ActiveScene => SceneManager.GetActiveScene().name;
        static TeamDeathmatch Match => TeamDeathmatch.Instance;
        /// <summary>
        /// The local player's team, read from its networked Team value.
        /// </summary>
        static int MyTeam => PlayerNetwork.Local.Team.Value;

        // LOKAL HOSTEN from the main menu: the lobby of a local session.
        void HostLocal()
        {
            StartAsGuest();
            Do("click LOKAL HOSTEN");
            WaitFor("LOKALES SPIEL");
        }

        // Votes for the first option with the mode (when given) and lets the countdown load the map.
        void EnterMatch(GameMode? mode = null)
        {
            HostLocal();
            // Options are drawn at random; a new lobby draws them again.
            for (int tries = 0; mode != null && !Offers(mode.Value); tries++)
            {
                // Gives up after 20 lobbies, since each leave and re-host draws a new set of
                // options.
                Assert.True(tries < 20, "no lobby offered " + mode);
                Do("click LOBBY VERLASSEN");
                WaitFor("LOKAL HOSTEN");
                Do("click LOKAL HOSTEN");
                WaitFor("LOKALES SPIEL");
            }
            // Votes for the first of the three options offering the mode; without a mode nothing
            // is voted and the leading option decides the map.
            if (mode != null) Vote(Enumerable.Range(0, 3).First(i => LobbyState.Instance.OptionMode(i) == mode));
            WaitForScene(LobbyState.Instance.OptionMap(LobbyState.Instance.LeadingOption).sceneName);
            Wait(0.5f);
        }

        // Lets the game run until the scene is the active one (at most the given seconds).
        static void WaitForScene(string scene, float seconds = 15f)
        {
            // Polls in 0.05 s steps and fails once the time passes the limit.
            for (float t = 0f; ActiveScene != scene; t += 0.05f)
            {
                Assert.True(t < seconds, scene + " never loaded");
                Wait(0.05f);
            }
        }

        /// <summary>
        /// Moves the player through its motor and keeps its current rotation.
        /// </summary>
        static void Teleport(PlayerNetwork player, Vector3 position) =>
            player.GetComponent<PlayerMotor>().Teleport(position, player.transform.rotation);

        /// <summary>
        /// A player counts as on a spawn when it is within 1 m of a SpawnPoint of its own team.
        /// </summary>
        static bool OnTeamSpawn(PlayerNetwork player) =>
            Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None).Any(s =>
                s.team == player.Team.Value && Vector3.Distance(s.transform.position, player.transform.position) < 1f);

        static bool Offers(GameMode mode) =>
            Enumerable.Range(0, LobbyState.Instance.OptionTotal).Any(i => LobbyState.Instance.OptionMode(i) == mode);

        static void Vote(int option)
        {
            LobbyState lobby = LobbyState.Instance;
            // The clicked label is the map's display name, a space, and the mode's rule name.
            Do("click " + lobby.OptionMap(option).displayName + " " + MatchRules.Name(lobby.OptionMode(option)));
        }

        // A kill as the server deals it after a validated shot of the local player.
        static void Kill(PlayerNetwork victim, GameObject by)
        {
            // 500 damage to the head is always lethal here; a null instigator makes it a death
            // without a killing player, and three frames let the server act on it.
            victim.Health.TakeDamage(new DamageInfo { Amount = 500f, Zone = HitZone.Head, Instigator = by, Source = "AR-15" });
            EngineLoop.RunFrames(3);
        }

        [Fact]
        public void LocalLobbyVotesAndStartsTheVotedMapThroughTheLoadingScreen()
        {
            HostLocal();
            LobbyState lobby = LobbyState.Instance;
            string screen = Screen();
            // A local lobby lists only the host and shows no join code.
            Assert.Contains("LOBBY  1/1  ·  LOKAL", screen);
            Assert.Contains(SessionManager.LocalPlayerName + "  HOST", screen);
            Assert.DoesNotContain("CODE", screen);
            Assert.Equal(3, lobby.OptionTotal);
            Assert.Contains("MATCH STARTET IN", screen);

            Vote(2);
            Assert.Equal(2, lobby.LeadingOption);
            Assert.Equal(1, lobby.Votes(2));
            // A single vote makes option 2 the leader, and the screen marks it with a dot.
            Assert.Contains("● " + lobby.OptionMap(2).displayName, Screen());
            Nightfall.Content.MapDefinition voted = lobby.OptionMap(2);
            string map = voted.sceneName;
            GameMode mode = lobby.OptionMode(2);

            var scenes = new System.Collections.Generic.List<string>();
            SceneManager.sceneLoaded += (scene, _) => scenes.Add(scene.name);
            WaitForScene(map);
            // The loads must be exactly the loading scene, then the voted map.
            Assert.Equal(new[] { SceneNames.Loading, map }, scenes);
            // The loading screen names the map, then fades out over it.
            Assert.Contains(voted.description + "\nBEREIT", Screen());
            Wait(0.5f);
            Assert.Equal(mode, Match.Mode.Value);
            Assert.NotNull(PlayerNetwork.Local);
        }

        [Fact]
        public void AMapLoadThatFailsStartsTheCountdownAgain()
        {
            HostLocal();
            // A scene event that never ends: the lobby's map load is refused.
            NetworkManager.Singleton.SceneManager.LoadScene("Nirgendwo", LoadSceneMode.Additive);
            // The refused load leaves the host in the main menu, with the lobby countdown started
            // again and between 5 and 8 seconds.
            Wait(9f);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.InRange(LobbyState.Instance.Countdown, 5f, 8f);
            Assert.Contains("MATCH STARTET IN", Screen());
        }

        [Fact]
        public void PlayerSpawnsOnATeamSpawnAndWarmupLeadsIntoPlay()
        {
            EnterMatch();
            Assert.Equal(MatchState.Warmup, Match.State.Value);
            Assert.True(OnTeamSpawn(PlayerNetwork.Local), "not on a spawn of the team");
            Assert.Contains("MATCH BEGINNT IN", Screen());
            float warmup = Match.WarmupRemaining;
            Do("hold w");
            Wait(2f);
            Do("release w");
            Assert.True(Match.WarmupRemaining < warmup - 1.5f, "warmup does not count down");
            // During warmup the countdown runs, but holding w for 2 s does not move the player off
            // its spawn.
            Assert.True(OnTeamSpawn(PlayerNetwork.Local), "walked during warmup");

            // Play begins with everyone on a fresh spawn of the team.
            Teleport(PlayerNetwork.Local, Vector3.zero);
            Wait(0.2f);
            Assert.False(OnTeamSpawn(PlayerNetwork.Local));
            // Moved to the origin, the player is off the spawn until play begins and puts it back
            // on one.
            Wait(warmup);
            Assert.Equal(MatchState.Playing, Match.State.Value);
            Assert.True(OnTeamSpawn(PlayerNetwork.Local), "not respawned on a spawn of the team");
            string screen = Screen();
            Assert.DoesNotContain("MATCH BEGINNT IN", screen);
            Assert.Contains(Match.ModeName + "   " + Match.ScoreLimit, screen);
            // The timer reads 9:5x or 10:00, followed by both team scores at 0; a match lasts at
            // most 600 s.
            Assert.Matches(@"\n(9:5\d|10:00)\n0\n0\n", screen);
            Assert.True(Match.TimeRemaining > 590f && Match.TimeRemaining <= 600f);

            // Esc in a real match only frees the cursor; the range alone leaves on it.
            Do("key escape");
            Wait(1f);
            Assert.NotNull(Match);
            // After Esc the match object still exists and the host keeps listening.
            Assert.True(NetworkManager.Singleton.IsListening);
        }

        [Fact]
        public void MatchEndsOnItsLimitWithAWinnerAndReturnsToTheLobby()
        {
            EnterMatch(GameMode.TeamDeathmatch);
            // A kill limit of 1 makes the first enemy kill end the match.
            Serialized.Set(Match, "killLimit", 1);
            Wait(Match.WarmupRemaining + 0.5f);
            PlayerNetwork enemy = ConnectRemotePlayer();
            // Close by, a headshot kill without the longshot bonus: 150 XP.
            Teleport(enemy, PlayerNetwork.Local.transform.position + Vector3.forward * 2f);
            Kill(enemy, PlayerNetwork.Local.gameObject);

            Assert.Equal(MatchState.Ended, Match.State.Value);
            Assert.Equal(MyTeam, Match.Winner.Value);
            Assert.Contains("SIEG", WaitFor(Teams.Name(MyTeam) + " gewinnt"));
            WaitFor("LOKALES SPIEL", 15f);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.True(NetworkManager.Singleton.IsListening);
            // After the end screen the host is back in the listening lobby with a new countdown.
            Assert.Contains("MATCH STARTET IN", WaitFor(SessionManager.LocalPlayerName + "  HOST"));

            // The lobby runs the next round: a fresh match with the player in it.
            string map = LobbyState.Instance.OptionMap(LobbyState.Instance.LeadingOption).sceneName;
            // The next round loads the leading map into warmup with both scores reset.
            WaitFor("MATCH BEGINNT IN", 15f);
            Assert.Equal(map, ActiveScene);
            Assert.Equal(MatchState.Warmup, Match.State.Value);
            Assert.Equal(0, Match.Score(0) + Match.Score(1));
            Assert.NotNull(PlayerNetwork.Local);

            // The won match counts after a restart too.
            RestartToMenu();
            Do("click FORTSCHRITT");
            string page = Screen();
            // 150 for the kill, 250 for the finished match and 500 for the win.
            Assert.Contains("900 XP gesamt", page);
            // The progress page counts one match and one win.
            Assert.Contains("\n1\nMATCHES\n1\nSIEGE", page);
        }

        [Fact]
        public void MatchEndsOnTimeAsADrawWhenScoresAreLevel()
        {
            EnterMatch(GameMode.TeamDeathmatch);
            Serialized.Set(Match, "matchDuration", 3f);
            // With a 3 s duration, play is still running 2 s after warmup and has ended 1.5 s
            // later.
            Wait(Match.WarmupRemaining + 2f);
            Assert.Equal(MatchState.Playing, Match.State.Value);
            Wait(1.5f);
            Assert.Equal(MatchState.Ended, Match.State.Value);
            Assert.Equal(Teams.None, Match.Winner.Value);
            Assert.Contains("UNENTSCHIEDEN", Screen());
            // A draw gives only the 250 XP for finishing and no win.
            Assert.Equal((250, 0), (Progression.Profile.totalXp, Progression.Stats.wins));
        }

        [Fact]
        public void EnemyKillScoresFeedsAndCountsButTeamAndWarmupKillsDoNot()
        {
            EnterMatch(GameMode.TeamDeathmatch);
            PlayerNetwork me = PlayerNetwork.Local;
            PlayerNetwork enemy = ConnectRemotePlayer();
            Assert.NotEqual(MyTeam, enemy.Team.Value);
            // The joiner is put on the other team and starts on one of that team's spawns.
            Assert.True(OnTeamSpawn(enemy), "the joiner is not on a spawn of its team");

            // Warmup kills count for nobody.
            Kill(enemy, me.gameObject);
            Assert.Equal(0, me.Kills.Value);
            Wait(Match.WarmupRemaining + 0.5f);
            // The warmup kill scores nothing, and the enemy is alive once play starts.
            Assert.False(enemy.Health.IsDead);

            Kill(enemy, me.gameObject);
            Assert.Equal(1, Match.Score(MyTeam));
            Assert.Equal(0, Match.Score(enemy.Team.Value));
            Assert.Equal(1, me.Kills.Value);
            Assert.Equal(1, enemy.Deaths.Value);
            // The feed row: killer, then the victim with the headshot mark.
            Assert.Contains("\n" + me.DisplayName + "\n✦ Spieler 1", Screen());

            // A death without a killing player (hazard) is the victim's own: no score, no kill.
            Kill(me, null);
            // The local player's own death counts once, and neither team's score changes.
            Assert.Equal(1, me.Deaths.Value);
            Assert.Equal(0, Match.Score(enemy.Team.Value));
            Assert.Equal(1, Match.Score(MyTeam));

            // A teammate's kill scores nothing, but the victim's death counts.
            enemy.Team.Value = MyTeam;
            Wait(6f);
            Kill(enemy, me.gameObject);
            Assert.Equal(1, Match.Score(MyTeam));
            Assert.Equal(1, me.Kills.Value);
            // The teammate kill leaves the score and the kill count unchanged, but adds a death
            // for the victim.
            Assert.Equal(2, enemy.Deaths.Value);
        }

        [Fact]
        public void StandingInADominationPointCapturesItAndScores()
        {
            EnterMatch(GameMode.Domination);
            Wait(Match.WarmupRemaining + 0.5f);
            // Domination places three capture points; the player is put on the one with index 1.
            Assert.Equal(3, Match.CapturePoints.Count);
            DominationPoint point = Object.FindObjectsByType<DominationPoint>(FindObjectsSortMode.None).First(p => p.index == 1);
            Teleport(PlayerNetwork.Local, point.transform.position);

            Wait(15f);
            Assert.Equal(MyTeam, Match.CapturePoints[1].Owner);
            Assert.Equal(Teams.None, Match.CapturePoints[0].Owner);
            int score = Match.Score(MyTeam);
            Assert.True(score > 0, "a held point scores");
            Wait(3f);
            // After 15 s on it the point belongs to the player's team while point 0 stays neutral,
            // and three more seconds add 2 to 4 points, with none for the other team.
            Assert.InRange(Match.Score(MyTeam) - score, 2, 4);
            Assert.Equal(0, Match.Score(1 - MyTeam));

            // An enemy on the point contests it; alone there, the enemy neutralises it.
            PlayerNetwork enemy = ConnectRemotePlayer();
            Teleport(enemy, point.transform.position);
            Wait(1f);
            // With players of both teams on it the point is contested; once the local player is
            // moved 20 m away, the enemy alone turns it neutral within 7 s.
            Assert.True(Match.CapturePoints[1].Contested);
            Teleport(PlayerNetwork.Local, new Vector3(0f, 0f, -20f));
            Wait(7f);
            Assert.False(Match.CapturePoints[1].Contested);
            Assert.Equal(Teams.None, Match.CapturePoints[1].Owner);
        }

        [Fact]
        public void ANewLobbyStartsWithoutTheOldVote()
        {
            HostLocal();
            Vote(0);
            Assert.Contains("●", Screen());
            // Leaving ends the session.
            Do("click LOBBY VERLASSEN");
            Assert.Contains("LOKAL HOSTEN", WaitFor("Lobby verlassen."));
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.DoesNotContain("LOKALES SPIEL", Screen());
            Do("click LOKAL HOSTEN");
            Assert.DoesNotContain("●", WaitFor("LOKALES SPIEL"));
            // After leaving, the host no longer listens, and the new lobby shows no vote mark and
            // a LocalVote of -1.
            Assert.Equal(-1, LobbyState.Instance.LocalVote);
        }

        [Fact]
        public void PracticeRangeStartsWithDummiesAndEscReturnsToTheMenu()
        {
            StartAsGuest();
            Do("click SCHIESSSTAND");
            WaitForScene(SceneNames.TestRange, 10f);
            Wait(1f);
            Assert.True(Match.Practice.Value);
            Assert.Equal(MatchState.Playing, Match.State.Value);
            Assert.Equal(0, Match.ScoreLimit);
            TargetDummy[] dummies = Object.FindObjectsByType<TargetDummy>(FindObjectsSortMode.None);
            // The range runs as practice in the Playing state with no score limit, and has at
            // least six dummies, all alive.
            Assert.True(dummies.Length >= 6);
            Assert.All(dummies, d => Assert.False(d.GetComponent<Health>().IsDead));
            Assert.Contains("ESC · ZURÜCK ZUM MENÜ", Screen());

            Do("key escape");
            WaitFor("LOKAL HOSTEN");
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.False(NetworkManager.Singleton.IsListening);
            // Esc from the range returns to the main menu, stops the network and clears the
            // practice flag, so hosting works again.
            Assert.False(MatchRules.Practice);
            // The session is free again for a lobby.
            Do("click LOKAL HOSTEN");
            WaitFor("LOKALES SPIEL");
        }

        [Fact]
        public void ClientOfAnotherVersionIsRefusedWithTheVersionMessage()
        {
            HostLocal();
            NetworkManager net = NetworkManager.Singleton;
            net.ConnectFakeClient(Encoding.UTF8.GetBytes("0.2"), out string reason);
            // A client reporting 0.2 is refused with a message naming both versions, and an empty
            // payload is named as unknown.
            Assert.Equal("Falsche Spielversion (Host 0.3, du 0.2). Bitte aktualisieren.", reason);
            net.ConnectFakeClient(new byte[0], out reason);
            Assert.Equal("Falsche Spielversion (Host 0.3, du unbekannt). Bitte aktualisieren.", reason);
            // After both refusals, only the host itself is connected.
            Assert.Single(net.ConnectedClientsIds);

            // The same version gets in and appears in the lobby.
            net.ConnectFakeClient(Encoding.UTF8.GetBytes("0.3"), out reason);
            Assert.Null(reason);
            // The lobby shows "LOBBY  2/1" once the accepted player "Spieler 3" appears.
            Assert.Contains("LOBBY  2/1", WaitFor("Spieler 3"));
        }
    }
}
