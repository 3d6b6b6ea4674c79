/*
 * Covers the path from the start screen to the main menu: the any-key prompt, guest play, sign-up
 * and sign-in with their errors, sign-out, and resuming a session after a restart. It also covers
 * tab switching by click and by Q and E, the message of the day, and the quit button. Most tests
 * call StartGame, press a key to reach the account screen, and wait for menu text such as
 * PRE-ALPHA 0.3 before asserting. The message of the day appears once per game run and is read at
 * each start from a remote-config file in DataDir.
 */
using Nightfall.Accounts;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Menu
{
    // The start, accounts, tabs, identity, popups and quitting, from the start screen on.
    public class StartTests : GameTest
    {
        [Fact]
        public void GuestReachesTheMainMenu()
        {
            StartGame();
            Assert.Contains("DRÜCKE EINE BELIEBIGE TASTE", Screen());
            Wait(1f);
            Do("key space");
            Assert.Contains("ALS GAST SPIELEN", WaitFor("ANMELDEN"));
            Do("click ALS GAST SPIELEN");
            WaitFor("PRE-ALPHA 0.3");
            string screen = Screen();
            Assert.Contains("REKRUT I  ·  LEVEL 1", screen);
            Assert.Contains("LOKAL HOSTEN", screen);
            // The guest's generated display name appears upper-cased in the menu header.
            Assert.Contains(AccountService.DisplayName.ToUpperInvariant(), screen);
        }

        [Fact]
        public void SignUpSignInErrorsSignOutAndResume()
        {
            StartGame();
            Wait(1f);
            Do("key space");
            Do("type User ab");
            Do("type Password Secret123!");
            Do("click REGISTRIEREN");
            // ab is shorter than the three-character minimum, so registration is refused with the
            // rule for both fields.
            Assert.Contains("Benutzername (mind. 3 Zeichen) und Passwort (mind. 8 Zeichen) eingeben.", Screen());

            Do("type User alice");
            Do("click REGISTRIEREN");
            Assert.Contains("Angemeldet als alice", WaitFor("PRE-ALPHA 0.3"));
            // Closes the message of the day that opens on reaching the menu, so later clicks reach
            // the sidebar.
            Do("click close");

            // The sidebar's own sign-out leads back to the account screen, without the sidebar.
            Do("click ABMELDEN SocialSidebar");
            string account = WaitFor("ALS GAST SPIELEN");
            Assert.DoesNotContain("FREUNDE", account);
            Assert.False(AccountService.IsSignedIn);

            Do("type Password Secret123!");
            Do("click REGISTRIEREN");
            // Registering alice a second time is refused because the name is taken.
            WaitFor("Dieser Benutzername ist schon vergeben.");
            Do("type Password Wrong1234!");
            Do("click ANMELDEN");
            // A wrong password gives the combined error, which does not say which of the two
            // fields was wrong.
            WaitFor("Benutzername oder Passwort ist falsch.");
            Do("type Password Secret123!");
            Do("click ANMELDEN");
            string menu = WaitFor("Angemeldet als alice");
            Assert.Contains("ALICE", menu);
            Assert.Contains("FREUNDE", menu);
            Progression.AddXp(1200);
            Wait(4f);

            // The next start resumes the session, with its progress: any key leads straight to the menu.
            RestartToMenu();
            Assert.Contains("Angemeldet als alice", Screen());
            Assert.DoesNotContain("ALS GAST SPIELEN", Screen());
            // Xp reads 200 after 1200 were added, which fits a count of XP within the current
            // level, since 1000 XP already reach level 2.
            Assert.Equal(200, Progression.Xp);
        }

        [Fact]
        public void TabsByClickAndQE_EscapeBackToPlay()
        {
            StartAsGuest();
            Do("click LOADOUT");
            Assert.Contains("PRIMÄRWAFFE", Screen());
            Do("key e");
            // E moves one tab to the right: from LOADOUT to the TARNUNG tab, then to the
            // ELIMINIERUNGEN tab.
            Assert.Contains("TARNUNG", Screen());
            Do("key e");
            Assert.Contains("ELIMINIERUNGEN", Screen());
            Do("key escape");
            // Escape returns to the play tab, recognisable by LOKAL HOSTEN.
            Assert.Contains("LOKAL HOSTEN", Screen());
            Do("key q");
            // Q on the play tab wraps round to the settings tab, and E there wraps back to play.
            Assert.Contains("STANDARD WIEDERHERSTELLEN", Screen());
            Do("key e");
            Assert.Contains("LOKAL HOSTEN", Screen());
            Assert.DoesNotContain("STANDARD WIEDERHERSTELLEN", Screen());
        }

        [Fact]
        public void MotdOncePerSession()
        {
            StartGame();
            Wait(1f);
            Do("key space");
            Do("click ALS GAST SPIELEN");
            WaitFor("NACHRICHT DES TAGES");
            Do("click close");
            Assert.DoesNotContain("NACHRICHT DES TAGES", Screen());

            // Signing out and playing as a guest again in the same run shows no message; the
            // five-second wait gives it time to appear if it would.
            Do("click ABMELDEN");
            WaitFor("ALS GAST SPIELEN");
            Do("click ALS GAST SPIELEN");
            WaitFor("PRE-ALPHA 0.3");
            Wait(5f);
            Assert.DoesNotContain("NACHRICHT DES TAGES", Screen());

            RestartGame();
            Wait(1f);
            Do("key space");
            // A fresh start of the game shows the message again.
            WaitFor("NACHRICHT DES TAGES");
        }

        [Fact]
        public void MotdIsTheRemoteConfigValueOfEachStart()
        {
            // The remote config is read from DataDir/UnityServices/remote-config.json, so the test
            // writes the motd title and text there before the game starts.
            string file = System.IO.Path.Combine(DataDir, "UnityServices", "remote-config.json");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            System.IO.File.WriteAllText(file, "{\"motd\": {\"title\": \"WARTUNG\", \"text\": \"Server offline 02–04 Uhr\"}}");
            StartGame();
            Wait(1f);
            Do("key space");
            Do("click ALS GAST SPIELEN");
            Assert.Contains("Server offline 02–04 Uhr", WaitFor("WARTUNG"));

            // The file is rewritten before the restart and the new start shows the new text, so
            // the value is read again on every start.
            System.IO.File.WriteAllText(file, "{\"motd\": {\"title\": \"NEUE SAISON\", \"text\": \"Rabenfeld bei Nacht\"}}");
            RestartGame();
            Wait(1f);
            Do("key space");
            Assert.Contains("Rabenfeld bei Nacht", WaitFor("NEUE SAISON"));
        }

        [Fact]
        public void QuitButtonEndsTheProgram()
        {
            StartAsGuest();
            Assert.False(EngineLoop.QuitRequested);
            Do("click BEENDEN");
            // The quit button only sets EngineLoop.QuitRequested, which the test can read
            // afterwards.
            Assert.True(EngineLoop.QuitRequested);
        }
    }
}
