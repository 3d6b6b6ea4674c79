// Stand-in for Unity Gaming Services Friends (not the real service): friend requests,
// friendships, presence and messages between the accounts of this machine, kept in social.json.
// Changes made elsewhere (another account, another process) reach the signed-in player through a
// poll every half second: relationship and presence events, and messages waiting for the player.
// When the application quits, the signed-in player's presence turns Offline, as when the real
// service loses the game's connection.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Friends.Notifications;
using Unity.Services.StandIn;

namespace Unity.Services.Friends.Models
{
    public enum Availability
    {
        Unknown,
        Online,
        Busy,
        Away,
        Offline,
    }

    public enum RelationshipType
    {
        Friend,
        FriendRequest,
    }

    public class Profile
    {
        public string Name { get; internal set; }
    }

    public class Presence
    {
        public Availability Availability { get; internal set; }
    }

    public class Member
    {
        public string Id { get; internal set; }
        public Profile Profile { get; internal set; }
        public Presence Presence { get; internal set; }
    }

    public class Relationship
    {
        public string Id { get; internal set; }
        public RelationshipType Type { get; internal set; }
        public Member Member { get; internal set; }
    }
}

namespace Unity.Services.Friends.Notifications
{
    public interface IRelationshipAddedEvent
    {
        Relationship Relationship { get; }
    }

    public interface IRelationshipDeletedEvent
    {
        Relationship Relationship { get; }
    }

    public interface IPresenceUpdatedEvent
    {
        string ID { get; }
        Presence Presence { get; }
    }

    public interface IMessageReceivedEvent
    {
        string UserId { get; }
        T GetAs<T>();
    }
}

namespace Unity.Services.Friends.Exceptions
{
    public class FriendsServiceException : Unity.Services.Core.RequestFailedException
    {
        public FriendsServiceException(string message) : base(message)
        {
        }
    }
}

namespace Unity.Services.Friends
{
    public interface IFriendsService
    {
        IReadOnlyList<Relationship> Friends { get; }
        IReadOnlyList<Relationship> IncomingFriendRequests { get; }
        IReadOnlyList<Relationship> OutgoingFriendRequests { get; }
        event Action<IRelationshipAddedEvent> RelationshipAdded;
        event Action<IRelationshipDeletedEvent> RelationshipDeleted;
        event Action<IPresenceUpdatedEvent> PresenceUpdated;
        event Action<IMessageReceivedEvent> MessageReceived;
        Task InitializeAsync();
        Task SetPresenceAvailabilityAsync(Availability availability);
        Task<Relationship> AddFriendByNameAsync(string name);
        Task<Relationship> AddFriendAsync(string memberId);
        Task DeleteIncomingFriendRequestAsync(string memberId);
        Task DeleteOutgoingFriendRequestAsync(string memberId);
        Task DeleteFriendAsync(string memberId);
        Task MessageAsync<T>(string memberId, T message);
    }

    public static class FriendsService
    {
        static readonly FriendsServiceInstance Service = new FriendsServiceInstance();

        public static IFriendsService Instance => Service;

        internal static void Poll() => Service.PollIfDue();

        internal static void ResetState() => Service.Reset();

        internal static void OnSignedOut(string playerId) => Service.OnSignedOut(playerId);

        internal static void OnAccountDeleted(string playerId) => Service.OnAccountDeleted(playerId);
    }

    internal sealed class FriendsServiceInstance : IFriendsService
    {
        /// <summary>
        /// Changes made elsewhere reach this player only through polling, at most once per half
        /// second. The real service pushes each change as it happens.
        /// </summary>
        const long PollIntervalMs = 500;

        sealed class RelationshipEvent : IRelationshipAddedEvent, IRelationshipDeletedEvent
        {
            public Relationship Relationship { get; set; }
        }

        sealed class PresenceEvent : IPresenceUpdatedEvent
        {
            public string ID { get; set; }
            public Presence Presence { get; set; }
        }

        sealed class MessageEvent : IMessageReceivedEvent
        {
            public string UserId { get; set; }
            public string Json { get; set; }
            public T GetAs<T>() => JsonSerializer.Deserialize<T>(Json, ServiceStore.Json);
        }

        readonly Stopwatch _clock = Stopwatch.StartNew();
        long _nextPoll;
        // The player the service was initialised for; null until InitializeAsync.
        string _playerId;
        // Relationships as last seen, to raise events for changes made elsewhere.
        Dictionary<string, Relationship> _known = new Dictionary<string, Relationship>();
        // Sets the presence Offline when the application quits (Application.exitCancellationToken).
        System.Threading.CancellationTokenRegistration _onQuit;

        public event Action<IRelationshipAddedEvent> RelationshipAdded;
        public event Action<IRelationshipDeletedEvent> RelationshipDeleted;
        public event Action<IPresenceUpdatedEvent> PresenceUpdated;
        public event Action<IMessageReceivedEvent> MessageReceived;

        public IReadOnlyList<Relationship> Friends => Read(r => r.friends);

        public IReadOnlyList<Relationship> IncomingFriendRequests => Read(r => !r.friends && r.to == _playerId);

        public IReadOnlyList<Relationship> OutgoingFriendRequests => Read(r => !r.friends && r.from == _playerId);

        // Reading the lists needs an initialised service for the signed-in player, as in the SDK.
        string Me
        {
            get
            {
                if (_playerId == null || Unity.Services.Authentication.AuthenticationService.CurrentPlayerId != _playerId)
                    throw new InvalidOperationException(
                        "The Friends service is not initialized for the signed-in player: call InitializeAsync first.");
                return _playerId;
            }
        }

        IReadOnlyList<Relationship> Read(Func<RelationRecord, bool> which)
        {
            var me = Me;
            return Build(me, ServiceStore.ReadSocial(), ServiceStore.ReadAccounts(), which);
        }

        static List<Relationship> Build(string me, SocialBook social, AccountBook accounts, Func<RelationRecord, bool> which)
        {
            var list = new List<Relationship>();
            foreach (var r in social.relations)
            {
                if ((r.from != me && r.to != me) || !which(r))
                    continue;
                var other = r.from == me ? r.to : r.from;
                if (accounts.players.TryGetValue(other, out var account))
                    list.Add(Make(r, other, account, social));
            }
            return list;
        }

        static Relationship Make(RelationRecord r, string other, AccountRecord account, SocialBook social)
        {
            var availability = social.presence.TryGetValue(other, out var text)
                && Enum.TryParse(text, out Availability a) ? a : Availability.Unknown;
            return new Relationship
            {
                Id = r.id,
                Type = r.friends ? RelationshipType.Friend : RelationshipType.FriendRequest,
                Member = new Member
                {
                    Id = other,
                    Profile = new Profile { Name = account.FullName },
                    Presence = new Presence { Availability = availability },
                },
            };
        }

        // Remembers the current relationships so only later changes raise events.
        void TakeSnapshot()
        {
            _known = Build(_playerId, ServiceStore.ReadSocial(), ServiceStore.ReadAccounts(), r => true)
                .ToDictionary(r => r.Id);
        }

        public Task InitializeAsync() => ServiceStore.Done(() =>
        {
            _playerId = Unity.Services.Authentication.AuthenticationService.CurrentPlayerId
                ?? throw new FriendsServiceException("Friends: the player is not signed in.");
            TakeSnapshot();
            _onQuit.Dispose();
            _onQuit = UnityEngine.Application.exitCancellationToken.Register(() =>
            {
                if (Unity.Services.Authentication.AuthenticationService.CurrentPlayerId is string player)
                    OnSignedOut(player);
            });
            // Messages already waiting are delivered by the first poll, once handlers are set.
            _nextPoll = 0;
        });

        public Task SetPresenceAvailabilityAsync(Availability availability) => ServiceStore.Done(() =>
        {
            var me = Me;
            ServiceStore.UpdateSocial(book => book.presence[me] = availability.ToString());
        });

        public Task<Relationship> AddFriendByNameAsync(string name) => ServiceStore.Done(() =>
        {
            var me = Me;
            var wanted = (name ?? "").Trim();
            var target = ServiceStore.ReadAccounts().players
                .FirstOrDefault(p => string.Equals(p.Value.FullName, wanted, StringComparison.OrdinalIgnoreCase)).Key;
            if (target == null)
                throw new FriendsServiceException($"No player with the name '{wanted}' was found.");
            return Add(me, target);
        });

        public Task<Relationship> AddFriendAsync(string memberId) => ServiceStore.Done(() => Add(Me, memberId));

        // A request to someone who already asked us makes a friendship; otherwise a request goes out.
        Relationship Add(string me, string other)
        {
            if (other == me)
                throw new FriendsServiceException("A player cannot add themselves as a friend.");
            var accounts = ServiceStore.ReadAccounts();
            if (other == null || !accounts.players.TryGetValue(other, out var account))
                throw new FriendsServiceException($"No player with the id '{other}' was found.");
            var record = ServiceStore.UpdateSocial(book =>
            {
                var existing = book.relations.FirstOrDefault(r =>
                    (r.friends && (r.from == other || r.to == other) && (r.from == me || r.to == me))
                    || (!r.friends && r.from == me && r.to == other));
                if (existing != null)
                    return existing;
                var incoming = book.relations.FirstOrDefault(r => !r.friends && r.from == other && r.to == me);
                if (incoming != null)
                    book.relations.Remove(incoming);
                var added = new RelationRecord { id = Guid.NewGuid().ToString(), from = me, to = other, friends = incoming != null };
                book.relations.Add(added);
                return added;
            });
            TakeSnapshot();
            return Make(record, other, account, ServiceStore.ReadSocial());
        }

        public Task DeleteIncomingFriendRequestAsync(string memberId) =>
            Remove(memberId, (me, r) => !r.friends && r.from == memberId && r.to == me, "incoming friend request");

        public Task DeleteOutgoingFriendRequestAsync(string memberId) =>
            Remove(memberId, (me, r) => !r.friends && r.from == me && r.to == memberId, "outgoing friend request");

        public Task DeleteFriendAsync(string memberId) =>
            Remove(memberId, (me, r) => r.friends && (r.from == me || r.to == me) && (r.from == memberId || r.to == memberId), "friend");

        Task Remove(string memberId, Func<string, RelationRecord, bool> match, string what) => ServiceStore.Done(() =>
        {
            var me = Me;
            var removed = ServiceStore.UpdateSocial(book => book.relations.RemoveAll(r => match(me, r)));
            if (removed == 0)
                throw new FriendsServiceException($"No {what} with the member '{memberId}' was found.");
            TakeSnapshot();
        });

        // The message waits in social.json until the recipient is signed in and polls.
        public Task MessageAsync<T>(string memberId, T message) => ServiceStore.Done(() =>
        {
            var me = Me;
            if (memberId == null || !ServiceStore.ReadAccounts().players.ContainsKey(memberId))
                throw new FriendsServiceException($"No player with the id '{memberId}' was found.");
            var json = JsonSerializer.Serialize(message, ServiceStore.Json);
            ServiceStore.UpdateSocial(book =>
            {
                book.messages.Add(new MessageRecord { from = me, to = memberId, json = json });
                return book;
            });
        });

        /// <summary>
        /// This runs at each frame start through the engine hooks, so every event handler is called
        /// on the frame loop. A poll runs only once the service is initialised and 500 ms have
        /// passed since the last one. For example, with the last poll at 1000 ms, calls at 1200 ms
        /// do nothing and the next poll runs at 1500 ms or later.
        /// </summary>
        internal void PollIfDue()
        {
            if (_playerId == null || _clock.ElapsedMilliseconds < _nextPoll)
                return;
            _nextPoll = _clock.ElapsedMilliseconds + PollIntervalMs;
            PollNow();
        }

        internal void PollNow()
        {
            if (_playerId == null || Unity.Services.Authentication.AuthenticationService.CurrentPlayerId != _playerId)
                return;
            var me = _playerId;
            var social = ServiceStore.ReadSocial();
            // Taken and removed under one lock, so a message added meanwhile is not lost.
            var messages = !social.messages.Any(m => m.to == me) ? new List<MessageRecord>()
                : ServiceStore.UpdateSocial(book =>
                {
                    var mine = book.messages.FindAll(m => m.to == me);
                    book.messages.RemoveAll(m => m.to == me);
                    return mine;
                });

            // Relationship events come from comparing two snapshots, not from each change. A
            // request sent and withdrawn within one half second therefore raises no event at all.
            // A friendship that replaces an incoming request shows as one deletion and one
            // addition, because it gets a new id. The real service reports each change on its own.
            var now = Build(me, social, ServiceStore.ReadAccounts(), r => true).ToDictionary(r => r.Id);
            var before = _known;
            _known = now;
            foreach (var r in before.Values.Where(r => !now.ContainsKey(r.Id)))
                Raise(RelationshipDeleted, new RelationshipEvent { Relationship = r });
            foreach (var r in now.Values.Where(r => !before.ContainsKey(r.Id)))
                Raise(RelationshipAdded, new RelationshipEvent { Relationship = r });
            foreach (var r in now.Values)
            {
                // Presence events are raised only for friends whose availability differs between
                // two polls. A change that is undone before the next poll raises nothing.
                if (r.Type == RelationshipType.Friend && before.TryGetValue(r.Id, out var old)
                    && old.Member.Presence.Availability != r.Member.Presence.Availability)
                    Raise(PresenceUpdated, new PresenceEvent { ID = r.Member.Id, Presence = r.Member.Presence });
            }
            foreach (var m in messages)
                Raise(MessageReceived, new MessageEvent { UserId = m.from, Json = m.json });
        }

        static void Raise<T>(Action<T> handlers, T e)
        {
            if (handlers == null)
                return;
            try { handlers(e); }
            catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
        }

        internal void OnSignedOut(string playerId)
        {
            if (_playerId == playerId)
                _playerId = null;
            if (ServiceStore.ReadSocial().presence.ContainsKey(playerId))
                ServiceStore.UpdateSocial(book => book.presence[playerId] = Availability.Offline.ToString());
        }

        internal void OnAccountDeleted(string playerId)
        {
            if (_playerId == playerId)
                _playerId = null;
            ServiceStore.UpdateSocial(book =>
            {
                book.relations.RemoveAll(r => r.from == playerId || r.to == playerId);
                book.messages.RemoveAll(m => m.from == playerId || m.to == playerId);
                return book.presence.Remove(playerId);
            });
        }

        internal void Reset()
        {
            _onQuit.Dispose();
            _playerId = null;
            _known = new Dictionary<string, Relationship>();
            RelationshipAdded = null;
            RelationshipDeleted = null;
            PresenceUpdated = null;
            MessageReceived = null;
        }
    }
}
