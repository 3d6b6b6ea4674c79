/*
 * Drives account flows through AccountService and checks what they produce. Rejected sign-ups must
 * yield readable German messages and leave no one signed in. A guest who fails a sign-in, resumes
 * and then signs up must keep the same player ID and earned XP. Each test calls Boot before
 * touching the services.
 */
using System;
using Nightfall.Accounts;
using Xunit;

namespace Nightfall.Tests.Services
{
    // Sign-in and player data through the game's own services on the service stand-ins.
    public class AccountTests : EngineTest
    {
        [Fact]
        public void FailedSignUpsAreDescribedInGerman()
        {
            Boot();
            // "kurz" has 4 characters and "ab" has 2, both below the length floors the expected
            // messages name.
            Assert.StartsWith("Passwort: 8–30 Zeichen", Describe(AccountService.SignUpAsync("adler", "kurz")));
            Assert.StartsWith("Benutzername: 3–20 Zeichen", Describe(AccountService.SignUpAsync("ab", "Geheim#123")));
            Assert.False(AccountService.IsSignedIn);
        }

        [Fact]
        public void GuestKeepsPlayerIdAndDataWhenSigningUp()
        {
            Boot();
            Await(AccountService.SignInGuestAsync());
            Assert.Equal(AccountService.AccountState.Guest, AccountService.State);
            string guest = AccountService.PlayerId;
            Progression.AddXp(300);
            UnityEngine.EngineLoop.RunFor(4f);

            // A wrong password signs the guest out but keeps it to resume.
            Describe(AccountService.SignInAsync("eule", "Falsch#123"));
            Assert.False(AccountService.IsSignedIn);
            Await(AccountService.TryResumeAsync());
            Assert.Equal(AccountService.AccountState.Guest, AccountService.State);

            Await(AccountService.SignUpAsync("eule", "Geheim#123"));

            Assert.Equal(AccountService.AccountState.SignedIn, AccountService.State);
            Assert.Equal(guest, AccountService.PlayerId);
            Assert.Equal(300, Progression.Xp);
        }

        /// <summary>
        /// Awaits a task that must fail and returns its exception as user-facing text through
        /// AccountService.Describe; a task that succeeds fails the test instead.
        /// </summary>
        private static string Describe(System.Threading.Tasks.Task task)
        {
            var e = Assert.ThrowsAny<Exception>(() => Await(task));
            return AccountService.Describe(e);
        }
    }
}
