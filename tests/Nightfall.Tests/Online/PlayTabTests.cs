/*
 * Runs the play tab's online actions from the menu: creating an online lobby, joining by code,
 * matchmaking with its timer and cancel, and joining a local host that is absent. Each test checks
 * the menu text against SessionManager and the Netcode NetworkManager singleton. The failure cases
 * confirm that nothing stays listening and that the buttons accept a new action afterwards.
 */
using System;
using Nightfall.Networking;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using Xunit;

namespace Nightfall.Tests.Online
{
    // The play tab's online jobs through the menu, on the session stand-ins.
    public class PlayTabTests : GameTest
    {
        [Fact]
        public void OnlineLobbyShowsItsCodePlayersAndVoteOnAListeningHost()
        {
            StartAsGuest();
            Do("click ONLINE-LOBBY ERSTELLEN");
            string screen = WaitFor("ABSTIMMUNG: NÄCHSTE KARTE");

            string code = SessionManager.SessionCode;
            // A session code is six upper-case letters or digits, and the lobby shows it after
            // CODE and two spaces.
            Assert.Matches("^[A-Z0-9]{6}$", code);
            Assert.Contains("CODE  " + code, screen);
            Assert.True(NetworkManager.Singleton.IsListening);
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.Contains(Accounts.AccountService.DisplayName + "  HOST", screen);
            // The host is the only player, out of two places.
            Assert.Contains("1 / 2 SPIELER", screen);

            Do("click Vote1");
            Assert.Equal(1, LobbyState.Instance.LocalVote);
            // Vote1 records the local vote for option 1 and counts it once.
            Assert.Equal(1, LobbyState.Instance.Votes(1));
            Assert.Contains("●", Screen());
        }

        [Fact]
        public void JoiningByCodeRefusesShortCodesAndReportsUnknownOnes()
        {
            StartAsGuest();
            Do("type CodeField AB");
            Do("click BEITRETEN");
            // AB is refused before any join is tried, with a prompt to enter the code first.
            Assert.Contains("Bitte zuerst den Code eingeben.", Screen());

            Do("type CodeField zzz999");
            Do("click BEITRETEN");
            string screen = WaitFor("Beitritt fehlgeschlagen.");
            // The entered code appears upper-cased in the failure message.
            Assert.Contains("'ZZZ999'", screen);
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.Null(SessionManager.Session);

            // The buttons work again: hosting now succeeds.
            Do("click ONLINE-LOBBY ERSTELLEN");
            WaitFor("CODE  " + SessionManager.SessionCode);
        }

        [Fact]
        public void MatchmakingShowsItsTimerCancelsAndEndsInALobby()
        {
            // SearchTime is static and shared with later tests, so its old value is saved here and
            // put back in finally.
            TimeSpan searchTime = MultiplayerService.SearchTime;
            try
            {
                StartAsGuest();
                Do("click MATCHMAKING");
                Wait(1.2f);
                // After 1.2 seconds of searching, the timer reads 0:01.
                Assert.Contains("SUCHE SPIELER …  0:01", Screen());
                Do("click SUCHE ABBRECHEN");
                WaitForReal(() => Screen().Contains("Suche abgebrochen."));
                Assert.Contains("MATCHMAKING", Screen());
                Assert.Null(SessionManager.Session);

                // With a 200 ms search, matchmaking ends quickly in a lobby that this game hosts.
                MultiplayerService.SearchTime = TimeSpan.FromMilliseconds(200);
                Do("click MATCHMAKING");
                WaitForReal(() => Screen().Contains("ABSTIMMUNG: NÄCHSTE KARTE"));
                Assert.Contains("CODE  " + SessionManager.SessionCode, Screen());
                Assert.True(NetworkManager.Singleton.IsHost);
            }
            finally
            {
                MultiplayerService.SearchTime = searchTime;
            }
        }

        [Fact]
        public void LocalJoinWithNoHostFailsAndFreesTheButtons()
        {
            StartAsGuest();
            Do("click LOKAL BEITRETEN");
            string screen = WaitFor("Verbindung fehlgeschlagen");
            Assert.False(NetworkManager.Singleton.IsListening);
            // After the failed connection, the button no longer shows VERBINDE, and LOKAL HOSTEN
            // works again.
            Assert.DoesNotContain("VERBINDE", screen);

            Do("click LOKAL HOSTEN");
            WaitFor("LOKALES SPIEL");
            Assert.True(NetworkManager.Singleton.IsHost);
        }
    }
}
