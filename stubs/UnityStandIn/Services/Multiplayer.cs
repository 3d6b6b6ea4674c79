// Stand-in for Unity Gaming Services Multiplayer sessions (not the real service): sessions live in
// the memory of this process, found by id or by a 6-character join code. A session made with
// WithRelayNetwork starts the Netcode host when it is created (and a client when it is joined), as
// the real service does. Matchmaking finds nobody else searching and hosts a fresh session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.StandIn;

namespace Unity.Services.Multiplayer
{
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
        CustomMatchmakingCancelled,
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
        int MaxPlayers { get; }
        int PlayerCount { get; }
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

        // Test hook: another player (not the signed-in one, no network) joins the session with this
        // code; the returned handle is that player's view of the session.
        internal static ISession JoinAs(string code, string playerId, JoinSessionOptions options = null) =>
            Service.Join(Service.FindByCode(code), playerId, options?.PlayerProperties, false);

        internal static void ResetState() => Service.Reset();
    }

    internal sealed class SessionMember : IReadOnlyPlayer
    {
        public string Id { get; set; }
        public Dictionary<string, PlayerProperty> Values = new Dictionary<string, PlayerProperty>();
        public IReadOnlyDictionary<string, PlayerProperty> Properties => Values;
    }

    // The shared state of one session; each member holds its own SessionHandle onto it.
    internal sealed class SessionRoom
    {
        public string Id;
        public string Code;
        public string Name;
        public string HostId;
        public int MaxPlayers;
        public bool Network;
        public readonly List<SessionMember> Players = new List<SessionMember>();
        public readonly Dictionary<string, SessionProperty> Properties = new Dictionary<string, SessionProperty>();
        public readonly List<SessionHandle> Handles = new List<SessionHandle>();

        public void Raise(Func<SessionHandle, Action> which, SessionHandle except = null)
        {
            foreach (var handle in Handles.Where(h => h != except).ToList())
            {
                try { which(handle)?.Invoke(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }

    internal sealed class SessionHandle : IHostSession
    {
        readonly SessionRoom _room;
        readonly MultiplayerServiceInstance _service;
        readonly Dictionary<string, SessionProperty> _pending = new Dictionary<string, SessionProperty>();
        internal readonly string PlayerId;
        internal bool Left;

        public SessionHandle(MultiplayerServiceInstance service, SessionRoom room, string playerId)
        {
            _service = service;
            _room = room;
            PlayerId = playerId;
        }

        internal SessionRoom Room => _room;

        public string Id => _room.Id;
        public string Code => _room.Code;
        public string Name => _room.Name;
        public string Host => _room.HostId;
        public bool IsHost => !Left && _room.HostId == PlayerId;
        public int MaxPlayers => _room.MaxPlayers;
        public int PlayerCount => _room.Players.Count;
        public IReadOnlyList<IReadOnlyPlayer> Players => _room.Players.Cast<IReadOnlyPlayer>().ToList();
        public IReadOnlyDictionary<string, SessionProperty> Properties =>
            new Dictionary<string, SessionProperty>(_room.Properties);

        public event Action Changed;
        public event Action SessionPropertiesChanged;
        public event Action RemovedFromSession;
        public event Action Deleted;

        internal Action ChangedHandlers => Changed;
        internal Action PropertiesHandlers => SessionPropertiesChanged;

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
            foreach (var kv in _pending)
                _room.Properties[kv.Key] = kv.Value;
            _pending.Clear();
            _room.Raise(h => h.PropertiesHandlers);
            _room.Raise(h => h.ChangedHandlers);
        });
    }

    internal sealed class MultiplayerServiceInstance : IMultiplayerService
    {
        const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        readonly Dictionary<string, SessionRoom> _rooms = new Dictionary<string, SessionRoom>();

        internal void Reset()
        {
            lock (_rooms) _rooms.Clear();
        }

        static string SignedInPlayer()
        {
            var id = Unity.Services.Authentication.AuthenticationService.CurrentPlayerId;
            if (id == null)
                throw new SessionException("The player is not signed in.", SessionError.Unknown);
            return id;
        }

        internal SessionRoom FindByCode(string code)
        {
            lock (_rooms)
            {
                var room = _rooms.Values.FirstOrDefault(r => r.Code == code);
                if (room == null)
                    throw new SessionException($"No session with the join code '{code}' was found.", SessionError.Unknown);
                return room;
            }
        }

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
                var room = FindByCode(sessionCode);
                return Join(room, me, sessionOptions?.PlayerProperties, room.Network);
            });

        public Task<ISession> CreateOrJoinSessionAsync(string sessionId, SessionOptions sessionOptions,
            CancellationToken cancellationToken = default) =>
            ServiceStore.Done(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var me = SignedInPlayer();
                SessionRoom room;
                lock (_rooms) _rooms.TryGetValue(sessionId, out room);
                return room != null
                    ? Join(room, me, sessionOptions.PlayerProperties, room.Network)
                    : Create(sessionOptions, sessionId);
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
                throw new SessionException("Matchmaking was cancelled.", SessionError.CustomMatchmakingCancelled);
            }
            return Create(sessionOptions, null);
        }

        ISession Create(SessionOptions options, string id)
        {
            var me = SignedInPlayer();
            var room = new SessionRoom
            {
                Id = id ?? Guid.NewGuid().ToString(),
                Name = options.Name ?? "",
                HostId = me,
                MaxPlayers = options.MaxPlayers,
                Network = options.Network,
            };
            lock (_rooms)
            {
                do room.Code = ServiceStore.RandomText(6, CodeAlphabet);
                while (_rooms.Values.Any(r => r.Code == room.Code));
                _rooms[room.Id] = room;
            }
            return Join(room, me, options.PlayerProperties, room.Network);
        }

        // Adds the player and, for a networked session, starts the Netcode host (for the host) or
        // client (for everyone else); a failure takes the player out again.
        internal ISession Join(SessionRoom room, string playerId, Dictionary<string, PlayerProperty> properties, bool network)
        {
            if (!room.Players.Any(p => p.Id == playerId))
            {
                if (room.MaxPlayers > 0 && room.Players.Count >= room.MaxPlayers)
                    throw new SessionException("The session is full.", SessionError.Unknown);
                var member = new SessionMember { Id = playerId };
                if (properties != null)
                    foreach (var kv in properties)
                        member.Values[kv.Key] = kv.Value;
                room.Players.Add(member);
            }
            var handle = new SessionHandle(this, room, playerId);
            room.Handles.Add(handle);
            if (network)
            {
                try
                {
                    StartNetwork(room.HostId == playerId);
                }
                catch
                {
                    Leave(handle);
                    throw;
                }
            }
            room.Raise(h => h.ChangedHandlers, handle);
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
            var room = handle.Room;
            room.Handles.Remove(handle);
            if (!room.Handles.Any(h => h.PlayerId == handle.PlayerId))
                room.Players.RemoveAll(p => p.Id == handle.PlayerId);
            if (room.Players.Count == 0)
            {
                lock (_rooms) _rooms.Remove(room.Id);
                return;
            }
            if (!room.Players.Any(p => p.Id == room.HostId))
                room.HostId = room.Players[0].Id;
            room.Raise(h => h.ChangedHandlers);
        }
    }
}
