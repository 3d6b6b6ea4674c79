/*
 * Exercises the EINSTELLUNGEN tab: general options, key bindings, and the account and privacy
 * page. Changes are made through the menu, and ReopenSettings then restarts to the menu. Every
 * assertion after that reads values loaded back from storage rather than ones held in memory. The
 * account tests also check the export file written under DataDir, and how a deleted or newly
 * created account behaves across a restart.
 */
using System.IO;
using Nightfall.Accounts;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Menu
{
    // EINSTELLUNGEN: general settings, key bindings, account and privacy.
    public class SettingsTests : GameTest
    {
        /// <summary>
        /// Restarts straight to the main menu and opens EINSTELLUNGEN again, so the following
        /// checks see only what was stored.
        /// </summary>
        private void ReopenSettings()
        {
            RestartToMenu();
            Do("click EINSTELLUNGEN");
        }

        [Fact]
        public void SettingsChangeAndResetAreKept()
        {
            StartAsGuest();
            Do("click EINSTELLUNGEN");
            Do("click Trajectory next");
            Do("click VSync next");
            Do("slide sichtfeld 90");
            Assert.False(GameSettings.ShowTrajectory);
            // The VSync switch takes effect at once on Unity's vSyncCount, before any restart.
            Assert.Equal(0, QualitySettings.vSyncCount);

            ReopenSettings();
            Assert.False(GameSettings.VSync);
            Assert.Equal(0, QualitySettings.vSyncCount);
            // Setting rows render as label, line break, value; the field of view keeps the 90 set
            // with the slider.
            Assert.Contains("Wurfbahn anzeigen\nAUS", Screen());
            Assert.Contains("Sichtfeld (FOV)\n90°", Screen());

            Do("click STANDARD WIEDERHERSTELLEN");
            Assert.Contains("Wurfbahn anzeigen\nAN", Screen());
            // The reset is checked again after a restart: the trajectory display is on and
            // vSyncCount is back to 1.
            ReopenSettings();
            Assert.True(GameSettings.ShowTrajectory);
            Assert.Equal(1, QualitySettings.vSyncCount);
        }

        [Fact]
        public void KeyRebindConflictAndReset()
        {
            StartAsGuest();
            Do("click EINSTELLUNGEN");
            Do("click TASTENBELEGUNG");
            Do("click Springen");
            // W is refused because Vorwärts already uses it, and the message names that action.
            Do("key w");
            Assert.Contains("Bereits belegt: Vorwärts.", Screen());
            Do("click Springen");
            Do("key j");
            Assert.Contains("Springen: J gespeichert.", Screen());

            ReopenSettings();
            Do("click TASTENBELEGUNG");
            Assert.Contains("Springen\nJ", Screen());
            Do("click TASTEN ZURÜCKSETZEN");
            Assert.Contains("Standardbelegung wiederhergestellt.", Screen());
            // The reset also restores the jump key to SPACE.
            Assert.Contains("Springen\nSPACE", Screen());
        }

        [Fact]
        public void ChangeNameExportAndDeleteAccount()
        {
            StartAsGuest();
            Do("click EINSTELLUNGEN");
            Do("click KONTO & DATENSCHUTZ");
            // zu kurz has seven characters but contains a space, so it fails the rule of 3–20
            // characters without spaces.
            Do("type DisplayName \"zu kurz\"");
            Do("click NAME ÄNDERN");
            WaitFor("Der Anzeigename braucht 3–20 Zeichen ohne Leerzeichen.");
            Do("type DisplayName Nachtfalke");
            Do("click NAME ÄNDERN");
            Assert.Contains("NACHTFALKE", WaitFor("Anzeigename ist jetzt Nachtfalke."));

            Do("click DATEN EXPORTIEREN");
            WaitFor("Export gespeichert:");
            // The export lands in DataDir with the Nightfall_Datenexport_ prefix; exactly one such
            // file must exist, and it must hold the current display name.
            string[] exports = Directory.GetFiles(DataDir, "Nightfall_Datenexport_*.json");
            Assert.Single(exports);
            Assert.Contains("\"anzeigename\": \"Nachtfalke\"", File.ReadAllText(exports[0]));

            Do("click KONTO LÖSCHEN");
            Do("click ENDGÜLTIG LÖSCHEN");
            string account = WaitFor("ALS GAST SPIELEN");
            // After deletion the account screen comes back without the FREUNDE sidebar.
            Assert.DoesNotContain("FREUNDE", account);

            // Nothing is left to resume at the next start.
            RestartGame();
            Wait(1f);
            Do("key space");
            WaitFor("ALS GAST SPIELEN");
            Assert.False(AccountService.IsSignedIn);
        }

        [Fact]
        public void GuestCreatesAnAccountAndKeepsItsProgress()
        {
            StartAsGuest();
            // 1000 XP is enough to show LEVEL 2 after signing in below, and the wait comes before
            // the sign-up and restart.
            Progression.AddXp(1000);
            Wait(4f);
            string id = AccountService.PlayerId;
            Do("click KONTO");
            Do("type Benutzername ab");
            Do("type Passwort Geheim#123");
            Do("click KONTO ANLEGEN");
            // A two-letter user name fails the 3–20 character rule, and no account is created.
            WaitFor("Benutzername: 3–20 Zeichen");
            Do("type Benutzername eule");
            Do("click KONTO ANLEGEN");
            Assert.Contains("EULE", WaitFor("Konto eule angelegt"));
            Do("click ABMELDEN");

            RestartGame();
            Wait(1f);
            Do("key space");
            Do("type User eule");
            Do("type Passwort Geheim#123");
            Do("click ANMELDEN");
            Assert.Contains("LEVEL 2", WaitFor("PRE-ALPHA 0.3"));
            // The new account keeps the guest's player id, and the LEVEL 2 above shows that the
            // guest's progress came with it.
            Assert.Equal(id, AccountService.PlayerId);
        }
    }
}
