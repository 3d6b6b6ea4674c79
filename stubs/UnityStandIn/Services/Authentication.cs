// Stand-in for Unity Gaming Services Authentication (not the real service): anonymous sign-in
// that resumes the session token stored for the profile, username/password accounts, player names
// "Name#1234", sign-out and account deletion. Accounts live in accounts.json on this machine.
using System;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.StandIn;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// Imitates the Authentication SDK against a local account book: the player id lives only in
    /// memory on the one service instance, while accounts, session tokens and password hashes are
    /// read and written through ServiceStore, so a Reset signs out but keeps the stored session of
    /// the profile.
    /// </summary>
    public static class AuthenticationExtensions
    {
        /// <summary>
        /// Stores any profile string, unlike the SDK, which rejects profile names longer than 30
        /// characters or with characters other than letters, digits, - and _.
        /// </summary>
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            options.Profile = profile;
            return options;
        }
    }

    /// <summary>
    /// Carries only the id and username, unlike the SDK's PlayerInfo, which also reports the
    /// creation time and the linked identities.
    /// </summary>
    public class PlayerInfo
    {
        public string Id { get; }
        public string Username { get; }

        internal PlayerInfo(string id, string username)
        {
            Id = id;
            Username = username;
        }
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Declares none of the SDK's SignedIn, SignedOut, SignInFailed or Expired events, so code that
    /// subscribes to them has nothing to hook here.
    /// </summary>
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        bool SessionTokenExists { get; }
        string PlayerId { get; }
        string PlayerName { get; }
        Task SignInAnonymouslyAsync();
        Task SignUpWithUsernamePasswordAsync(string username, string password);
        Task SignInWithUsernamePasswordAsync(string username, string password);
        Task AddUsernamePasswordAsync(string username, string password);
        Task<PlayerInfo> GetPlayerInfoAsync();
        Task<string> GetPlayerNameAsync(bool autoGenerate = true);
        Task<string> UpdatePlayerNameAsync(string playerName);
        void SignOut(bool clearCredentials = false);
        Task DeleteAccountAsync();
    }

    public static class AuthenticationService
    {
        static readonly AuthenticationServiceInstance Service = new AuthenticationServiceInstance();

        // As in the real SDK, the service can only be used once Unity Services are initialised.
        public static IAuthenticationService Instance
        {
            get
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    throw new InvalidOperationException(
                        "Unity Services are not initialized: call UnityServices.InitializeAsync first.");
                return Service;
            }
        }

        // The signed-in player for the other service stand-ins (null when signed out).
        internal static string CurrentPlayerId => Service.PlayerId;

        internal static void ResetState() => Service.Reset();
    }

    internal sealed class AuthenticationServiceInstance : IAuthenticationService
    {
        string _playerId;

        public bool IsSignedIn => _playerId != null;

        public string PlayerId => _playerId;

        public bool SessionTokenExists
        {
            get
            {
                var book = ServiceStore.ReadAccounts();
                return book.sessions.TryGetValue(UnityServices.Profile, out var id) && book.players.ContainsKey(id);
            }
        }

        public string PlayerName
        {
            get
            {
                if (_playerId == null)
                    return null;
                return ServiceStore.ReadAccounts().players.TryGetValue(_playerId, out var record) ? record.FullName : null;
            }
        }

        internal void Reset() => _playerId = null;

        public Task SignInAnonymouslyAsync() => ServiceStore.Done(() =>
        {
            RequireSignedOut();
            // A stored session token (of any account kind) resumes that player; otherwise a new
            // anonymous player is made.
            _playerId = ServiceStore.UpdateAccounts(book =>
            {
                if (book.sessions.TryGetValue(UnityServices.Profile, out var id) && book.players.ContainsKey(id))
                    return id;
                id = NewPlayer(book, null, null);
                book.sessions[UnityServices.Profile] = id;
                return id;
            });
        });

        public Task SignUpWithUsernamePasswordAsync(string username, string password) => ServiceStore.Done(() =>
        {
            RequireSignedOut();
            CheckCredentials(username, password);
            _playerId = ServiceStore.UpdateAccounts(book =>
            {
                RequireFreeUsername(book, username);
                var id = NewPlayer(book, username, password);
                book.sessions[UnityServices.Profile] = id;
                return id;
            });
        });

        public Task SignInWithUsernamePasswordAsync(string username, string password) => ServiceStore.Done(() =>
        {
            RequireSignedOut();
            _playerId = ServiceStore.UpdateAccounts(book =>
            {
                var found = book.players.FirstOrDefault(p =>
                    string.Equals(p.Value.username, username, StringComparison.OrdinalIgnoreCase));
                // The salted hash is compared on this machine, where the SDK sends the credentials
                // to the service.
                if (found.Value == null || password == null
                    || ServiceStore.HashPassword(found.Value.salt, password) != found.Value.hash)
                    throw new AuthenticationException("WRONG_USERNAME_PASSWORD: Invalid username or password.");
                book.sessions[UnityServices.Profile] = found.Key;
                return found.Key;
            });
        });

        public Task AddUsernamePasswordAsync(string username, string password) => ServiceStore.Done(() =>
        {
            RequireSignedIn();
            CheckCredentials(username, password);
            // The player keeps its id (and so its data): only the credentials are attached.
            ServiceStore.UpdateAccounts(book =>
            {
                var record = book.players[_playerId];
                if (record.username != null)
                    throw new AuthenticationException("Invalid state for this operation. The player already has a username and password.");
                RequireFreeUsername(book, username);
                SetPassword(record, username, password);
                return record;
            });
        });

        public Task<PlayerInfo> GetPlayerInfoAsync() => ServiceStore.Done(() =>
        {
            RequireSignedIn();
            return new PlayerInfo(_playerId, ServiceStore.ReadAccounts().players[_playerId].username);
        });

        public Task<string> GetPlayerNameAsync(bool autoGenerate = true) => ServiceStore.Done(() =>
        {
            RequireSignedIn();
            return ServiceStore.UpdateAccounts(book =>
            {
                var record = book.players[_playerId];
                if (record.name == null && autoGenerate)
                    SetName(book, record, "Player");
                return record.FullName;
            });
        });

        public Task<string> UpdatePlayerNameAsync(string playerName) => ServiceStore.Done(() =>
        {
            RequireSignedIn();
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 50 || playerName.Any(char.IsWhiteSpace))
                throw new AuthenticationException("Invalid player name: it must have 1 to 50 characters and no whitespace.");
            return ServiceStore.UpdateAccounts(book =>
            {
                var record = book.players[_playerId];
                SetName(book, record, playerName);
                return record.FullName;
            });
        });

        public void SignOut(bool clearCredentials = false)
        {
            if (_playerId == null)
                return;
            Unity.Services.Friends.FriendsService.OnSignedOut(_playerId);
            _playerId = null;
            if (clearCredentials)
                ServiceStore.UpdateAccounts(book => book.sessions.Remove(UnityServices.Profile));
        }

        public Task DeleteAccountAsync() => ServiceStore.Done(() =>
        {
            RequireSignedIn();
            var id = _playerId;
            ServiceStore.UpdateAccounts(book =>
            {
                book.players.Remove(id);
                foreach (var profile in book.sessions.Where(s => s.Value == id).Select(s => s.Key).ToList())
                    book.sessions.Remove(profile);
                return id;
            });
            ServiceStore.DeletePlayerData(id);
            Unity.Services.Friends.FriendsService.OnAccountDeleted(id);
            _playerId = null;
        });

        void RequireSignedIn()
        {
            if (_playerId == null)
                throw new AuthenticationException("Invalid state for this operation. The player is not signed in.");
        }

        void RequireSignedOut()
        {
            if (_playerId != null)
                throw new AuthenticationException("Invalid state for this operation. The player is already signed in.");
        }

        // Rules as the game states them: user 3-20 of letters, digits and .-@_; password 8-30
        // with upper, lower, digit and symbol.
        static void CheckCredentials(string username, string password)
        {
            if (username == null || username.Length < 3 || username.Length > 20
                || !username.All(c => char.IsAsciiLetterOrDigit(c) || c == '.' || c == '-' || c == '@' || c == '_'))
                throw new AuthenticationException("Invalid username: it must have 3 to 20 characters, only letters, digits and . - @ _");
            if (password == null || password.Length < 8 || password.Length > 30
                || !password.Any(char.IsUpper) || !password.Any(char.IsLower)
                || !password.Any(char.IsDigit) || password.All(char.IsLetterOrDigit))
                throw new AuthenticationException("Invalid password: it must have 8 to 30 characters with at least one uppercase letter, "
                    + "one lowercase letter, one digit and one symbol.");
        }

        static void RequireFreeUsername(AccountBook book, string username)
        {
            if (book.players.Values.Any(p => string.Equals(p.username, username, StringComparison.OrdinalIgnoreCase)))
                throw new AuthenticationException("Username already exists.");
        }

        static string NewPlayer(AccountBook book, string username, string password)
        {
            var id = ServiceStore.NewId();
            var record = new AccountRecord { tag = NewTag() };
            if (username != null)
                SetPassword(record, username, password);
            book.players[id] = record;
            return id;
        }

        static void SetPassword(AccountRecord record, string username, string password)
        {
            record.username = username;
            record.salt = ServiceStore.RandomText(16, ServiceStore.Alphanumeric);
            record.hash = ServiceStore.HashPassword(record.salt, password);
        }

        // The 4-digit tag is kept per player; it only changes when another player already has
        // the same "Name#tag".
        static void SetName(AccountBook book, AccountRecord record, string name)
        {
            record.name = name;
            for (int i = 0; i < 100 && book.players.Values.Any(p => p != record
                     && string.Equals(p.FullName, record.FullName, StringComparison.OrdinalIgnoreCase)); i++)
                record.tag = NewTag();
        }

        static string NewTag() => ServiceStore.RandomText(4, "0123456789");
    }
}
