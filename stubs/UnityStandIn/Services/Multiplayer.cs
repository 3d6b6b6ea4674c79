// Stand-in for Unity Gaming Services Multiplayer sessions (not the real service): sessions live in
// sessions.json, found by id or by a 6-character join code, so the games of this machine share
// them. Each game polls the file every half second and raises Changed / SessionPropertiesChanged
// for changes made elsewhere. A session made with WithRelayNetwork starts the Netcode host when it
// is created (and a client when it is joined, which fails in another process), as the real
// service does. Matchmaking finds nobody else searching and hosts a fresh session.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.StandIn;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// Every change goes through ServiceStore.UpdateSessions as one locked read, change and write
    /// of sessions.json, and each SessionHandle keeps in Seen the record as this game last read it.
    /// PollNow compares Seen with the file by serialized JSON text and raises Deleted or
    /// RemovedFromSession, ending that handle, or else SessionPropertiesChanged and Changed. Join,
    /// Leave and SavePropertiesAsync call PollNow at once, so this game's own changes reach its
    /// handles without waiting for the next half-second poll.
    /// </summary>
    public enum VisibilityPropertyOptions
    {
        Public,
        Member,
        Private,
    }

    public class SessionProperty
    {
        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }

        public SessionProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Public)
        {
            Value = value;
            Visibility = visibility;
        }
    }

    public class PlayerProperty
    {
        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }

        public PlayerProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Public)
        {
            Value = value;
            Visibility = visibility;
        }
    }

    public enum SessionError
    {
        Unknown,
        MatchmakerCancelled,
    }

    public class SessionException : Exception
    {
        public SessionError Error { get; }

        public SessionException(string message, SessionError error) : base(message)
        {
            Error = error;
        }
    }

    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public Dictionary<string, PlayerProperty> PlayerProperties { get; set; }

        // Set by WithRelayNetwork: the session carries a Netcode network.
        internal bool Network;
    }

    public class JoinSessionOptions
    {
        public string Type { get; set; }
        public Dictionary<string, PlayerProperty> PlayerProperties { get; set; }
    }

    public class MatchmakerOptions
    {
        public string QueueName { get; set; }
    }

    public static class SessionOptionsExtensions
    {
        public static SessionOptions WithRelayNetwork(this SessionOptions options)
        {
            options.Network = true;
            return options;
        }
    }

    public interface IReadOnlyPlayer
    {
        string Id { get; }
        IReadOnlyDictionary<string, PlayerProperty> Properties { get; }
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        string Name { get; }
        string Host { get; }
        bool IsHost { get; }
        IReadOnlyList<IReadOnlyPlayer> Players { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
        event Action Changed;
        event Action SessionPropertiesChanged;
        event Action RemovedFromSession;
        event Action Deleted;
        Task LeaveAsync();
        IHostSession AsHost();
    }

    public interface IHostSession : ISession
    {
        void SetProperty(string key, SessionProperty property);
        Task SavePropertiesAsync();
    }

    public interface IMultiplayerService
    {
        Task<ISession> CreateSessionAsync(SessionOptions sessionOptions, CancellationToken cancellationToken = default);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = null,
            CancellationToken cancellationToken = default);
        Task<ISession> CreateOrJoinSessionAsync(string sessionId, SessionOptions sessionOptions,
            CancellationToken cancellationToken = default);
        Task<ISession> MatchmakeSessionAsync(MatchmakerOptions matchOptions, SessionOptions sessionOptions,
            CancellationToken cancellationToken = default);
    }

    public static class MultiplayerService
    {
        static readonly MultiplayerServiceInstance Service = new MultiplayerServiceInstance();

        public static IMultiplayerService Instance => Service;

        // How long a matchmaking search runs before it hosts a fresh session.
        internal static TimeSpan SearchTime = TimeSpan.FromSeconds(2.5);

        internal static void Poll() => Service.PollIfDue();

        internal static void ResetState() => Service.Reset();
    }

    internal sealed class SessionMember : IReadOnlyPlayer
    {
        public string Id { get; set; }
        public Dictionary<string, PlayerProperty> Values = new Dictionary<string, PlayerProperty>();
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyDictionary<string, PlayerProperty> Properties => Values;
    }

    // One member's view of a session: the record as this game last read it from sessions.json.
    internal sealed class SessionHandle : IHostSession
    {
        readonly MultiplayerServiceInstance _service;
        readonly Dictionary<string, SessionProperty> _pending = new Dictionary<string, SessionProperty>();
        internal readonly string PlayerId;
        internal SessionRecord Seen;
        internal bool Left;

        public SessionHandle(MultiplayerServiceInstance service, SessionRecord seen, string playerId)
        {
            _service = service;
            Seen = seen;
            PlayerId = playerId;
        }

        public string Id => Seen.id;
        public string Code => Seen.code;
        public string Name => Seen.name;
        public string Host => Seen.host;
        public bool IsHost => !Left && Seen.host == PlayerId;
        public IReadOnlyList<IReadOnlyPlayer> Players => Seen.players.Cast<IReadOnlyPlayer>().ToList();
        /// <summary>
        /// Every session property is returned whatever its Visibility, Private ones included, and
        /// player properties are likewise never filtered; the Unity service instead keeps Private
        /// properties from members other than their owner.
        /// </summary>
        public IReadOnlyDictionary<string, SessionProperty> Properties =>
            new Dictionary<string, SessionProperty>(Seen.properties);

        public event Action Changed;
        public event Action SessionPropertiesChanged;
        public event Action RemovedFromSession;
        public event Action Deleted;

        internal Action ChangedHandlers => Changed;
        internal Action PropertiesHandlers => SessionPropertiesChanged;
        internal Action RemovedHandlers => RemovedFromSession;
        internal Action DeletedHandlers => Deleted;

        public Task LeaveAsync() => ServiceStore.Done(() => _service.Leave(this));

        public IHostSession AsHost()
        {
            if (!IsHost)
                throw new SessionException("Only the host of the session can change it.", SessionError.Unknown);
            return this;
        }

        public void SetProperty(string key, SessionProperty property) => _pending[key] = property;

        // Publishes the properties set since the last save to every member of the session.
        public Task SavePropertiesAsync() => ServiceStore.Done(() =>
        {
            AsHost();
            ServiceStore.UpdateSessions(book =>
            {
                var room = book.sessions.FirstOrDefault(r => r.id == Id);
                if (room != null)
                    foreach (var kv in _pending)
                        room.properties[kv.Key] = kv.Value;
                return room;
            });
            _pending.Clear();
            _service.PollNow();
        });
    }

    internal sealed class MultiplayerServiceInstance : IMultiplayerService
    {
        const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        const long PollIntervalMs = 500;

        readonly Stopwatch _clock = Stopwatch.StartNew();
        long _nextPoll;
        // The sessions this game is in.
        readonly List<SessionHandle> _handles = new List<SessionHandle>();

        internal void Reset() => _handles.Clear();

        static string SignedInPlayer() => Unity.Services.Authentication.AuthenticationService.CurrentPlayerId
            ?? throw new SessionException("The player is not signed in.", SessionError.Unknown);

        public Task<ISession> CreateSessionAsync(SessionOptions sessionOptions, CancellationToken cancellationToken = default) =>
            ServiceStore.Done(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Create(sessionOptions, null);
            });

        public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = null,
            CancellationToken cancellationToken = default) =>
            ServiceStore.Done(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var me = SignedInPlayer();
                var room = ServiceStore.ReadSessions().sessions.FirstOrDefault(r => r.code == sessionCode);
                if (room == null)
                    throw new SessionException($"No session with the join code '{sessionCode}' was found.", SessionError.Unknown);
                return Join(room.id, me, sessionOptions?.PlayerProperties);
            });

        public Task<ISession> CreateOrJoinSessionAsync(string sessionId, SessionOptions sessionOptions,
            CancellationToken cancellationToken = default) =>
            ServiceStore.Done(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Create(sessionOptions, sessionId);
            });

        // Nobody else searches on this machine: after a short search a fresh session is hosted.
        public async Task<ISession> MatchmakeSessionAsync(MatchmakerOptions matchOptions, SessionOptions sessionOptions,
            CancellationToken cancellationToken = default)
        {
            SignedInPlayer();
            try
            {
                await Task.Delay(MultiplayerService.SearchTime, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw new SessionException("Matchmaking was cancelled.", SessionError.MatchmakerCancelled);
            }
            return Create(sessionOptions, null);
        }

        // A new session with this player as host; a session with the given id already there is joined.
        ISession Create(SessionOptions options, string id)
        {
            var me = SignedInPlayer();
            var room = new SessionRecord
            {
                id = id ?? Guid.NewGuid().ToString(),
                name = options.Name ?? "",
                host = me,
                maxPlayers = options.MaxPlayers,
                network = options.Network,
            };
            ServiceStore.UpdateSessions(book =>
            {
                if (book.sessions.Any(r => r.id == room.id))
                    return false;
                do room.code = ServiceStore.RandomText(6, CodeAlphabet);
                while (book.sessions.Any(r => r.code == room.code));
                book.sessions.Add(room);
                return true;
            });
            return Join(room.id, me, options.PlayerProperties);
        }

        // Adds the player and, for a networked session, starts the Netcode host (for the host) or
        // client (for everyone else); a failure takes the player out again.
        ISession Join(string sessionId, string playerId, Dictionary<string, PlayerProperty> properties)
        {
            var room = ServiceStore.UpdateSessions(book =>
            {
                var r = book.sessions.FirstOrDefault(s => s.id == sessionId)
                    ?? throw new SessionException($"No session with the id '{sessionId}' was found.", SessionError.Unknown);
                if (!r.players.Any(p => p.Id == playerId))
                {
                    if (r.maxPlayers > 0 && r.players.Count >= r.maxPlayers)
                        throw new SessionException("The session is full.", SessionError.Unknown);
                    r.players.Add(new SessionMember { Id = playerId, Values = new Dictionary<string, PlayerProperty>(properties ?? new()) });
                }
                return r;
            });
            var handle = new SessionHandle(this, room, playerId);
            _handles.Add(handle);
            if (room.network)
            {
                try
                {
                    StartNetwork(room.host == playerId);
                }
                catch
                {
                    Leave(handle);
                    throw;
                }
            }
            PollNow();
            return handle;
        }

        static void StartNetwork(bool host)
        {
            var net = Unity.Netcode.NetworkManager.Singleton;
            if (net == null)
                throw new SessionException("There is no NetworkManager to carry the session's network.", SessionError.Unknown);
            if (host ? !net.StartHost() : !net.StartClient())
                throw new SessionException(host
                    ? "The session's network host could not be started."
                    : "The session's host could not be reached.", SessionError.Unknown);
        }

        // The last player out ends the session; a leaving host hands over to the next player.
        internal void Leave(SessionHandle handle)
        {
            if (handle.Left)
                return;
            handle.Left = true;
            _handles.Remove(handle);
            ServiceStore.UpdateSessions(book =>
            {
                var room = book.sessions.FirstOrDefault(r => r.id == handle.Id);
                if (room == null)
                    return false;
                room.players.RemoveAll(p => p.Id == handle.PlayerId);
                if (room.players.Count == 0)
                    book.sessions.Remove(room);
                else if (!room.players.Any(p => p.Id == room.host))
                    room.host = room.players[0].Id;
                return true;
            });
            PollNow();
        }

        internal void PollIfDue()
        {
            if (_handles.Count == 0 || _clock.ElapsedMilliseconds < _nextPoll)
                return;
            _nextPoll = _clock.ElapsedMilliseconds + PollIntervalMs;
            PollNow();
        }

        // Compares each session of this game with the file and raises the events for what changed.
        internal void PollNow()
        {
            if (_handles.Count == 0)
                return;
            var book = ServiceStore.ReadSessions();
            foreach (var handle in _handles.ToList())
            {
                if (handle.Left)
                    continue;
                var before = handle.Seen;
                var now = book.sessions.FirstOrDefault(r => r.id == before.id);
                if (now == null || !now.players.Any(p => p.Id == handle.PlayerId))
                {
                    handle.Left = true;
                    _handles.Remove(handle);
                    Raise(now == null ? handle.DeletedHandlers : handle.RemovedHandlers);
                    continue;
                }
                handle.Seen = now;
                bool properties = Text(now.properties) != Text(before.properties);
                if (properties)
                    Raise(handle.PropertiesHandlers);
                if (properties || now.host != before.host || Text(now.players) != Text(before.players))
                    Raise(handle.ChangedHandlers);
            }
        }

        static string Text(object value) => JsonSerializer.Serialize(value, ServiceStore.Json);

        static void Raise(Action handlers)
        {
            try { handlers?.Invoke(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }
}
