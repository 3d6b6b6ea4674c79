/*
 * Drives the main menu's LOADOUT and OPERATOR pages through text commands and checks both the
 * screen text and the stored data, including after a restart. Each test starts as a guest and
 * raises progression where a choice would otherwise be locked. It then clicks and types with Do
 * and reads results through Screen and the loadout or operator stores. Clicks that are expected to
 * fail go through ConsoleFrontEnd.Execute so that their error reply can be asserted.
 */
using Nightfall.Accounts;
using Nightfall.Equipment;
using Nightfall.Game;
using Nightfall.Menu;
using Nightfall.Operators;
using Nightfall.Weapons;
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Menu
{
    // The LOADOUT and OPERATOR pages.
    public class PageTests : GameTest
    {
        [Fact]
        public void LoadoutEditIsSavedAndFoundAfterRestart()
        {
            StartAsGuest();
            // Test setup: a seasoned player with every weapon at its top level.
            Progression.AddXp(200000);
            // Covers weapon ids 0 through 8; the AK-74 and its Holo-7 optic picked below need this
            // progress.
            for (int id = 0; id < 9; id++) WeaponProgress.AddXp(id, 100000);

            Do("click LOADOUT");
            Do("click VORSTOSS");
            Do("click PRIMÄRWAFFE");
            Do("click AK-74");
            Do("click AUFSÄTZE");
            Do("click Holo-7");
            Do("click PERK 1");
            Do("click Plünderer");
            Do("click LETAL");
            Do("click Semtex");
            Do("click TAKTISCH");
            Do("click Blendgranate");
            Do("click FELDAUSRÜSTUNG");
            Do("click Stim");
            Do("type ClassNameField Bravo");
            Do("click UMBENENNEN");
            // SPEICHERN commits the whole edit, and the name typed as Bravo is stored and shown
            // upper-cased.
            Do("click SPEICHERN");
            Assert.Contains("BRAVO gespeichert.", Screen());
            // In these tests a four-second wait comes before each restart that must find stored
            // data.
            Wait(4f);

            RestartToMenu();
            Do("click LOADOUT");
            Do("click BRAVO");
            // After the restart the class page counts one attachment, the Holo-7 chosen before.
            Assert.Contains("AUFSÄTZE 1 / 8", Screen());
            // The edited class is read back from index 1, and each field is mapped back to its
            // display name through its catalog.
            ClassLoadout saved = ClassLoadouts.Get(1);
            Assert.Equal("BRAVO", saved.name);
            Assert.Equal("AK-74", WeaponCatalog.Load().Get(saved.primary).displayName);
            Assert.Equal("Holo-7", Attachments.GetIn(saved.primaryKit, AttachmentSlot.Optic).Name);
            Assert.Equal("Plünderer", Perks.GetIn(saved.perks, 0).Name);
            Assert.Equal("Semtex", EquipmentCatalog.Get(saved.lethal).Name);
            Assert.Equal("Blendgranate", EquipmentCatalog.Get(saved.tactical).Name);
            Assert.Equal(FieldGadget.Stim, saved.gadget);
        }

        [Fact]
        public void LoadoutLocksShortNamesAndUnsavedEdits()
        {
            StartAsGuest();
            Do("click LOADOUT");
            // Level 1: later weapons and class slots cannot be chosen.
            Do("click PRIMÄRWAFFE");
            // Execute is used instead of Do because these clicks must answer with an error: at
            // level 1 the AK-74 and the UNTERSTÜTZUNG class slot stay locked.
            Assert.StartsWith("error", ConsoleFrontEnd.Execute("click AK-74"));
            Assert.StartsWith("error", ConsoleFrontEnd.Execute("click UNTERSTÜTZUNG"));

            Do("type ClassNameField X");
            Do("click UMBENENNEN");
            // A one-letter name is refused, because the minimum is two characters.
            Assert.Contains("Der Name braucht mindestens 2 Zeichen.", Screen());

            // An edit without SPEICHERN is gone once the page is left.
            Do("click FELDAUSRÜSTUNG");
            Do("click Keine");
            Assert.Contains("Nicht gespeicherte Änderungen.", Screen());
            Do("key escape");
            Do("click LOADOUT");
            Assert.Contains("Herzschlagsensor", Screen());
            // Class 0 still holds the heartbeat sensor, so escape dropped the unsaved edit from
            // the store as well as from the screen.
            Assert.Equal(FieldGadget.HeartbeatSensor, ClassLoadouts.Get(0).gadget);
        }

        [Fact]
        public void OperatorChoiceIsKeptAfterRestart()
        {
            StartAsGuest();
            Progression.AddXp(19250); // level 12
            Do("click OPERATOR");
            Do("click WOLF");
            Do("click OBSIDIAN");
            Do("click ONYX");
            // Glut opens at level 20.
            Assert.StartsWith("error", ConsoleFrontEnd.Execute("click Glut"));
            Do("click BASALT");
            Do("click Asche");
            Assert.Contains("BASALT  ·  ASCHE", Screen());
            OperatorAppearance figure = Object.FindFirstObjectByType<MenuOperatorIdle>()
                .GetComponentInChildren<OperatorAppearance>(true);
            // While OBSIDIAN is open, the preview figure shows exactly the definition that
            // OperatorSelection resolves for faction index 1, the one just set to Asche.
            Assert.Same(OperatorSelection.Resolve(1), figure.Definition);
            Assert.Contains("Asche", figure.Definition.name);
            Wait(4f);

            RestartToMenu();
            // The menu figure wears the first faction's choice.
            figure = Object.FindFirstObjectByType<MenuOperatorIdle>().GetComponentInChildren<OperatorAppearance>(true);
            // WOLF is the first faction's pick, so the idle figure follows index 0 and not the
            // faction edited last.
            Assert.Equal("WOLF", figure.Definition.displayName);
            Do("click OPERATOR");
            Assert.Contains("WOLF  ·  STANDARD", Screen());
            Do("click OBSIDIAN");
            // Each faction keeps its own choice, so OBSIDIAN still shows BASALT with Asche.
            Assert.Contains("BASALT  ·  ASCHE", Screen());
        }
    }
}
