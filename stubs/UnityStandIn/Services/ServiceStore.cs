// Stand-in for Unity Gaming Services' back end (not the real services): the files under
// Application.persistentDataPath/UnityServices that hold accounts, player data, friends and
// sessions, so a sign-up, a restart of the program and a sign-in find the same account and data,
// and the games of this machine share them. Writes are locked against the other games too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Unity.Services.StandIn
{
    // accounts.json: every player of this machine and the session token of each profile.
    internal sealed class AccountBook
    {
        public Dictionary<string, AccountRecord> players = new Dictionary<string, AccountRecord>();
        // profile -> player id (the stored session token)
        public Dictionary<string, string> sessions = new Dictionary<string, string>();
    }

    internal sealed class AccountRecord
    {
        public string username;
        public string salt;
        public string hash;
        public string name;
        public string tag;

        [System.Text.Json.Serialization.JsonIgnore]
        public string FullName => name == null ? null : name + "#" + tag;
    }

    // players/<id>.json: Cloud Save items as raw JSON text, per access class.
    internal sealed class PlayerDataRecord
    {
        public Dictionary<string, string> data = new Dictionary<string, string>();
        public Dictionary<string, string> protectedData = new Dictionary<string, string>();
    }

    // social.json: friend requests, friendships, presence and undelivered messages.
    internal sealed class SocialBook
    {
        public List<RelationRecord> relations = new List<RelationRecord>();
        public Dictionary<string, string> presence = new Dictionary<string, string>();
        public List<MessageRecord> messages = new List<MessageRecord>();
    }

    internal sealed class RelationRecord
    {
        public string id;
        public string from;
        public string to;
        public bool friends;
    }

    internal sealed class MessageRecord
    {
        public string from;
        public string to;
        public string json;
    }

    // sessions.json: the Multiplayer sessions of this machine, their members and properties.
    internal sealed class SessionBook
    {
        public List<SessionRecord> sessions = new List<SessionRecord>();
    }

    internal sealed class SessionRecord
    {
        public string id;
        public string code;
        public string name;
        public string host;
        public int maxPlayers;
        public bool network;
        public List<Unity.Services.Multiplayer.SessionMember> players = new List<Unity.Services.Multiplayer.SessionMember>();
        public Dictionary<string, Unity.Services.Multiplayer.SessionProperty> properties =
            new Dictionary<string, Unity.Services.Multiplayer.SessionProperty>();
    }

    internal static class ServiceStore
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            // Readable files and raw JSON: quotes stay quotes.
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        static readonly object Gate = new object();

        // Resolved at each use: tests may move persistentDataPath between runs.
        internal static string Root => Path.Combine(UnityEngine.Application.persistentDataPath, "UnityServices");

        static string AccountsFile => Path.Combine(Root, "accounts.json");
        static string SocialFile => Path.Combine(Root, "social.json");
        static string SessionsFile => Path.Combine(Root, "sessions.json");
        static string PlayerFile(string playerId) => Path.Combine(Root, "players", playerId + ".json");

        internal static T Read<T>(string path) where T : new()
        {
            if (!File.Exists(path))
                return new T();
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
                return new T();
            return JsonSerializer.Deserialize<T>(text, Json) ?? new T();
        }

        // Writes beside the file and moves over it, so a reader never sees half a file.
        internal static void Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }

        internal static AccountBook ReadAccounts()
        {
            lock (Gate) return Read<AccountBook>(AccountsFile);
        }

        // Reads, changes and writes the accounts in one step; returns what change returns.
        internal static T UpdateAccounts<T>(Func<AccountBook, T> change) => Update(AccountsFile, change);

        internal static PlayerDataRecord ReadPlayerData(string playerId)
        {
            lock (Gate) return Read<PlayerDataRecord>(PlayerFile(playerId));
        }

        internal static void UpdatePlayerData(string playerId, Action<PlayerDataRecord> change) =>
            Update<PlayerDataRecord, bool>(PlayerFile(playerId), record => { change(record); return true; });

        internal static void DeletePlayerData(string playerId)
        {
            lock (Gate)
            {
                if (File.Exists(PlayerFile(playerId)))
                    File.Delete(PlayerFile(playerId));
            }
        }

        internal static SocialBook ReadSocial()
        {
            lock (Gate) return Read<SocialBook>(SocialFile);
        }

        internal static T UpdateSocial<T>(Func<SocialBook, T> change) => Update(SocialFile, change);

        internal static SessionBook ReadSessions()
        {
            lock (Gate) return Read<SessionBook>(SessionsFile);
        }

        internal static T UpdateSessions<T>(Func<SessionBook, T> change) => Update(SessionsFile, change);

        // One locked read, change and write of a store file, also against the other games of
        // this machine.
        static T Update<TBook, T>(string file, Func<TBook, T> change) where TBook : new()
        {
            lock (Gate)
            {
                using var held = LockFile(file);
                var book = Read<TBook>(file);
                var result = change(book);
                Write(file, JsonSerializer.SerializeToUtf8Bytes(book, Json));
                return result;
            }
        }

        // "<file>.lock", opened without sharing: held by one process at a time, retried for 5 s.
        internal static FileStream LockFile(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            for (int tries = 0; ; tries++)
            {
                try { return new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 500) { System.Threading.Thread.Sleep(10); }
            }
        }

        // Random text from the given characters (player ids, join codes, salts).
        internal static string RandomText(int length, string alphabet)
        {
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
                sb.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
            return sb.ToString();
        }

        internal const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        internal static string NewId() => RandomText(28, Alphanumeric);

        internal static string HashPassword(string salt, string password)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(salt + password));
            return Convert.ToHexString(bytes);
        }

        // A completed task carrying the result, or the exception as a faulted task (as an async
        // service call would report it).
        internal static Task<T> Done<T>(Func<T> work)
        {
            try { return Task.FromResult(work()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }

        internal static Task Done(Action work)
        {
            try { work(); return Task.CompletedTask; }
            catch (Exception e) { return Task.FromException(e); }
        }
    }
}
