/*
 * Tests the social sidebar's friends and party pages with two accounts, rabe and luchs, made on
 * this machine and switched by signing out and in. RabeThenLuchs leaves luchs signed in and
 * returns rabe's full tagged name. BefriendRabe works through FriendsHub directly and leaves rabe
 * signed in, so the tests that call it go on as rabe. EnterAccount, SignUp, SignIn and SignOut
 * drive the account panel and wait for each step to finish before the next command. Results are
 * read from the screen, FriendsHub and PartyService.
 */
using System.Linq;
using Nightfall.Accounts;
using Nightfall.Networking;
using Xunit;

namespace Nightfall.Tests.Online
{
    // The social sidebar with two accounts of this machine, switched by signing out and in.
    public class SocialSidebarTests : GameTest
    {
        [Fact]
        public void FriendRequestIsOutgoingThenIncomingAndAcceptingMakesBothFriends()
        {
            string rabe = RabeThenLuchs();

            Do("click FREUNDE");
            Do("type AddName " + rabe);
            Do("click HINZUFÜGEN");
            // luchs's own list shows the pending request under rabe's short name.
            Assert.Contains("rabe · Anfrage ausstehend", WaitFor("Anfrage an " + rabe + " gesendet."));

            SignOut();
            SignIn("rabe");
            Do("click FREUNDE");
            // rabe sees one incoming request from luchs, and the FREUNDE header counts it.
            Assert.Contains("FREUNDE  1", WaitFor("luchs möchte befreundet sein"));
            Do("click ✓");
            WaitFor("Freund hinzugefügt.");
            Assert.Contains("luchs  Offline", Screen());

            SignOut();
            SignIn("luchs");
            Do("click FREUNDE");
            WaitFor("rabe  Offline");
            // Back as luchs, the accepted request has become exactly one friend, rabe, and no
            // outgoing request remains.
            Assert.Equal("rabe", FriendsHub.ShortName(Assert.Single(FriendsHub.Friends).Member));
            Assert.Empty(FriendsHub.Outgoing);
        }

        [Fact]
        public void RequestsCanBeCancelledAndDeclinedAndFriendsRemoved()
        {
            string rabe = RabeThenLuchs();
            Do("click FREUNDE");
            Do("type AddName " + rabe);
            Do("click HINZUFÜGEN");
            WaitFor("Anfrage ausstehend");
            // The ✕ on a pending outgoing request cancels it.
            Do("click ✕");
            WaitFor("Noch keine Freunde.");
            Assert.Empty(FriendsHub.Outgoing);

            Do("type AddName " + rabe);
            Do("click HINZUFÜGEN");
            WaitFor("Anfrage ausstehend");
            SignOut();
            SignIn("rabe");
            Do("click FREUNDE");
            WaitFor("luchs möchte befreundet sein");
            // On an incoming request the same ✕ declines it.
            Do("click ✕");
            WaitFor("Noch keine Freunde.");
            Assert.Empty(FriendsHub.Incoming);

            // A friendship made through the services, removed through the sidebar.
            SignOut();
            SignIn("luchs");
            BefriendRabe(rabe);
            Do("click FREUNDE");
            // BefriendRabe ended with rabe signed in, so the friend listed is luchs, and ✕ removes
            // that friendship.
            WaitFor("luchs  Offline");
            Do("click ✕");
            WaitFor("luchs entfernt.");
            Assert.Empty(FriendsHub.Friends);
        }

        [Fact]
        public void PartyInviteReachesTheFriendWhoJoinsAndLeaves()
        {
            string rabe = RabeThenLuchs();
            // The full name is read while luchs is still signed in, because BefriendRabe then
            // leaves rabe signed in.
            string luchs = AccountService.FullPlayerName;
            BefriendRabe(rabe);

            // rabe invites through a free slot of the party page.
            Do("click Einladen");
            Do("type InviteName " + luchs);
            Do("click SENDEN");
            WaitFor("Einladung an " + luchs + " gesendet.");
            // Sending the invite makes rabe the leader of a party.
            Assert.True(PartyService.IsLeader);

            // rabe's game ends and the party stays with the service; this game then signs in luchs.
            RestartToMenu();
            // The restart resumes rabe's session before this game switches to luchs.
            Assert.Contains("Angemeldet als rabe", Screen());
            SignOut();
            SignIn("luchs");
            Assert.Contains("GRUPPE  ●", WaitFor("rabe lädt dich ein"));
            Do("click ✓");
            WaitFor("Gruppe beigetreten.");

            var members = PartyService.Members.ToList();
            // The party holds exactly two members, rabe and luchs, each with the flag pair the
            // assertions expect, and the star marks rabe.
            Assert.Equal(2, members.Count);
            Assert.Contains(("rabe", true, false), members);
            Assert.Contains(("luchs", false, true), members);
            Assert.Contains("rabe  ★", Screen());
            // Accepting the invite removes it from the list.
            Assert.Empty(FriendsHub.Invites);

            Do("click GRUPPE VERLASSEN");
            WaitForGone("rabe  ★");
            Assert.False(PartyService.InParty);
        }

        [Fact]
        public void SidebarCollapsesSwitchesTabsAndAsksForTheFullName()
        {
            StartAsGuest();
            Do("click FREUNDE");
            Do("type AddName rabe");
            Do("click HINZUFÜGEN");
            // A name without its # tag is refused locally and sends no request.
            Assert.Contains("Bitte den vollen Namen mit Kürzel eingeben, z.B. Nova#1234.", Screen());
            Assert.Empty(FriendsHub.Outgoing);

            Do("click ▲");
            string collapsed = Screen();
            // When collapsed, the sidebar shows neither the add field nor the party tab.
            Assert.DoesNotContain("HINZUFÜGEN", collapsed);
            Assert.DoesNotContain("GRUPPE", collapsed);
            Do("click ▼");
            Do("click GRUPPE");
            string party = Screen();
            Assert.Contains("Einladen", party);
            Assert.DoesNotContain("HINZUFÜGEN", party);
        }

        // Two accounts of this machine: rabe signs up and out, then luchs is signed in; returns rabe's Name#1234.
        private string RabeThenLuchs()
        {
            StartGame();
            Do("key space");
            // Both sign-ups happen in the same game run.
            string rabe = SignUp("rabe");
            SignOut();
            SignUp("luchs");
            return rabe;
        }

        // luchs, signed in, asks rabe through the services and rabe accepts: rabe is signed in after.
        private void BefriendRabe(string rabe)
        {
            // As luchs, sends the request by full name; as rabe, then accepts the single incoming
            // request.
            Await(FriendsHub.AddByNameAsync(rabe));
            SignOut();
            SignIn("rabe");
            Await(FriendsHub.AcceptAsync(FriendsHub.Incoming.Single().Member.Id));
        }

        // The account panel: sign-up with the test password; returns the new player's Name#1234.
        private string SignUp(string user)
        {
            EnterAccount(user, "REGISTRIEREN");
            // The full name carries the tag the service adds, which the add and invite fields
            // require.
            return AccountService.FullPlayerName;
        }

        private void SignIn(string user) => EnterAccount(user, "ANMELDEN");

        private void EnterAccount(string user, string button)
        {
            WaitFor("REGISTRIEREN");
            Do("type User " + user);
            Do("type Password Geheim#123");
            Do("click " + button);
            // Waits for the menu to confirm the user before any further command.
            WaitFor("Angemeldet als " + user);
            // The message of the day shows only on the first sign-in of a game run, so it is
            // closed only when it is present.
            if (Screen().Contains("NACHRICHT DES TAGES")) Do("click close");
        }

        private void SignOut()
        {
            Do("click ABMELDEN");
            WaitFor("REGISTRIEREN");
            Assert.False(AccountService.IsSignedIn);
        }

        private static void WaitForGone(string text)
        {
            // Polls up to 50 times with 0.1 s waits, about five seconds in all, then asserts that
            // the text is gone.
            for (int i = 0; i < 50 && Screen().Contains(text); i++) Wait(0.1f);
            Assert.DoesNotContain(text, Screen());
        }
    }
}
