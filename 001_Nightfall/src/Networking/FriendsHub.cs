/*
 * Connects the signed-in account to the Unity Friends service and exposes friends, requests and
 * party invites as static state for the UI. Each sign-in starts the service through one shared
 * start task. That start subscribes to relationship, presence and message events, sets presence to
 * online and only then sets Ready; sign-out clears that state again. Every command first goes
 * through Ensure, then calls the service and raises Changed. Party invites travel as
 * PartyInviteMessage friend messages: received ones land in Invites, and invites by name to
 * non-friends wait in a pending set until the friendship is added.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nightfall.Accounts;
using Unity.Services.Friends;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Friends.Notifications;
using UnityEngine;

namespace Nightfall.Networking
{
    /// <summary>Eine Lobbyeinladung aus dem Freundeskanal.</summary>
    [Serializable]
    public class PartyInviteMessage
    {
        /// <summary>
        /// OnMessageReceived accepts a message only when kind equals "party" and code is non-empty.
        /// </summary>
        public string kind = "party";
        /// <summary>
        /// Lobby code that the receiver later passes to PartyService.JoinAsync.
        /// </summary>
        public string code;
        public string from;
    }

    /// <summary>Eingehende Partyeinladung.</summary>
    public class PartyInvite
    {
        /// <summary>
        /// Sender's user id; a newer invite from the same id replaces the older one in Invites.
        /// </summary>
        public string FromId;
        public string FromName;
        public string Code;
        /// <summary>
        /// Time.realtimeSinceStartup at the moment the message arrived.
        /// </summary>
        public float ReceivedAt;
    }

    /// <summary>
    /// Freundesliste über Unity Gaming Services. Startet nach der Anmeldung
    /// des Kontos; Befehle warten erst die Anmeldung ab, dann den Dienst —
    /// die Listen sind bis dahin leer.
    /// </summary>
    public static class FriendsHub
    {
        /// <summary>
        /// Start task shared by all callers; null means no start yet, or one that failed or was
        /// reset by sign-out or a failed read.
        /// </summary>
        static Task _init;

        /// <summary>
        /// Received invites in arrival order; cleared on sign-out, and entries are removed by
        /// AcceptInviteAsync, DeclineInvite and a newer invite from the same sender.
        /// </summary>
        public static readonly List<PartyInvite> Invites = new List<PartyInvite>();
        /// <summary>
        /// Member ids that InviteByNameAsync sent a friend request to; OnRelationshipAdded removes
        /// an id and sends the party invite once that friendship appears.
        /// </summary>
        static readonly HashSet<string> PendingPartyInvites = new HashSet<string>();

        /// <summary>
        /// True only after a start has finished without error; ReadRelationships clears it when a
        /// service read throws.
        /// </summary>
        public static bool Ready { get; private set; }
        public static event Action Changed;
        public static event Action<PartyInvite> InviteReceived;

        /// <summary>
        /// Runs before scene load so static state does not carry over between editor play sessions
        /// when domain reload is turned off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Ready = false; Changed = null; InviteReceived = null; Invites.Clear(); PendingPartyInvites.Clear(); _init = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Register()
        {
            // Removing first keeps exactly one subscription if Register runs again.
            AccountService.Changed -= OnAccountChanged;
            AccountService.Changed += OnAccountChanged;
            // The account may already be signed in before this handler was attached, so start
            // right away.
            if (AccountService.IsSignedIn) OnAccountChanged();
        }

        static void OnAccountChanged()
        {
            // Sign-out drops readiness and the start task so the next sign-in starts the service
            // anew.
            if (!AccountService.IsSignedIn)
            {
                Ready = false;
                _init = null;
                Invites.Clear();
                Changed?.Invoke();
            }
            else _ = InitializeAsync();
        }

        /// <summary>
        /// Not thread-safe: the check-then-assign relies on being called from the main thread. A
        /// finished task without Ready was a failed start and is replaced.
        /// </summary>
        public static Task InitializeAsync() =>
            _init != null && (Ready || !_init.IsCompleted) ? _init : (_init = InitializeInternalAsync());

        /// <summary>
        /// Awaits the service start, hooks events, sets presence online and then sets Ready; any
        /// exception is logged instead of thrown.
        /// </summary>
        static async Task InitializeInternalAsync()
        {
            try
            {
                await FriendsService.Instance.InitializeAsync();
                var service = FriendsService.Instance;
                // Remove-then-add keeps handlers single when a start is repeated after a failure
                // or a new sign-in.
                service.RelationshipAdded -= OnRelationshipAdded;
                service.RelationshipAdded += OnRelationshipAdded;
                service.RelationshipDeleted -= OnRelationshipDeleted;
                service.RelationshipDeleted += OnRelationshipDeleted;
                service.PresenceUpdated -= OnPresenceUpdated;
                service.PresenceUpdated += OnPresenceUpdated;
                service.MessageReceived -= OnMessageReceived;
                service.MessageReceived += OnMessageReceived;
                await service.SetPresenceAvailabilityAsync(Availability.Online);
                Ready = true;
            }
            catch (Exception e)
            {
                // Clearing the task lets the next InitializeAsync call try the start again.
                _init = null;
                Debug.LogWarning($"[Nightfall] Freunde nicht verfügbar (Friends im Unity Dashboard aktiviert?): {e.Message}");
            }
            // Raised on success and on failure alike, so listeners can re-read Ready either way.
            Changed?.Invoke();
        }

        static IFriendsService Service => FriendsService.Instance;

        /// <summary>Schlägt das Lesen fehl, wird Ready abgeschaltet und der
        /// Dienst beim nächsten Befehl neu eingerichtet.</summary>
        static IReadOnlyList<Relationship> ReadRelationships(Func<IReadOnlyList<Relationship>> read)
        {
            // Before the start finishes, callers get an empty list and the service is not touched.
            if (!Ready) return Array.Empty<Relationship>();
            // An InvalidOperationException from the read resets Ready and the start task, so the
            // next Ensure starts the service again.
            try { return read(); }
            catch (InvalidOperationException) { Ready = false; _init = null; return Array.Empty<Relationship>(); }
        }

        public static IReadOnlyList<Relationship> Friends => ReadRelationships(() => Service.Friends);
        public static IReadOnlyList<Relationship> Incoming => ReadRelationships(() => Service.IncomingFriendRequests);
        public static IReadOnlyList<Relationship> Outgoing => ReadRelationships(() => Service.OutgoingFriendRequests);

        /// <summary>Persönlicher Name ohne das Namenskürzel.</summary>
        public static string ShortName(Member member)
        {
            var name = member?.Profile?.Name;
            if (string.IsNullOrEmpty(name)) return "Spieler";
            // Cuts at the last '#': "Nova#1234" gives "Nova"; a name starting with '#' or without
            // one is returned whole.
            int tag = name.LastIndexOf('#');
            return tag > 0 ? name.Substring(0, tag) : name;
        }

        public static bool IsOnline(Member member)
        {
            // Missing member or presence gives null and counts as offline; only Online, Away and
            // Busy count as online.
            Availability? a = member?.Presence?.Availability;
            return a == Availability.Online || a == Availability.Away || a == Availability.Busy;
        }

        /// <summary>
        /// Waits for sign-in, then for the service start, and throws if the start failed; commands
        /// never reach the service otherwise.
        /// </summary>
        static async Task Ensure()
        {
            await AccountService.EnsureSignedInAsync();
            await InitializeAsync();
            if (!Ready)
                throw new InvalidOperationException("Freunde sind nicht verfügbar. Ist „Friends“ im Unity Dashboard aktiviert?");
        }

        public static async Task AddByNameAsync(string fullName)
        {
            await Ensure();
            await Service.AddFriendByNameAsync(fullName.Trim());
            // Raised only when the service call returned; an exception skips the event.
            Changed?.Invoke();
        }

        public static async Task AcceptAsync(string memberId)
        {
            await Ensure();
            await Service.AddFriendAsync(memberId);
            Changed?.Invoke();
        }

        public static async Task DeclineAsync(string memberId)
        {
            await Ensure();
            await Service.DeleteIncomingFriendRequestAsync(memberId);
            Changed?.Invoke();
        }

        public static async Task CancelRequestAsync(string memberId)
        {
            await Ensure();
            await Service.DeleteOutgoingFriendRequestAsync(memberId);
            Changed?.Invoke();
        }

        public static async Task RemoveAsync(string memberId)
        {
            await Ensure();
            await Service.DeleteFriendAsync(memberId);
            Changed?.Invoke();
        }

        /// <summary>
        /// Lädt in die eigene Partie ein: der Einladung wird die Lobby-Kennung
        /// beigelegt. Steht die Partie noch nicht, wird sie erst eröffnet.
        /// </summary>
        public static async Task InviteToPartyAsync(string memberId)
        {
            await Ensure();
            // Opens a party first so PartyService.Code holds a lobby code for the message.
            if (!PartyService.InParty) await PartyService.CreateAsync();
            await Service.MessageAsync(memberId, new PartyInviteMessage
            {
                code = PartyService.Code,
                from = AccountService.DisplayName
            });
        }

        /// <summary>
        /// Einladung per Namen: steht die Person schon in der Freundesliste, geht
        /// die Einladung sofort. Sonst wird mit dem vollen Namen eine Anfrage
        /// gestellt und die Einladung nachgereicht, sobald die Gegenseite annimmt
        /// (OnRelationshipAdded). Rückgabe true heißt: eingeladen, false: angefragt.
        /// </summary>
        public static async Task<bool> InviteByNameAsync(string fullName)
        {
            await Ensure();
            fullName = fullName.Trim();
            // Full names match case-insensitively; the short name is compared only when the input
            // has no '#'. Example: "nova" finds friend "Nova#1234", but "Nova#9999" does not.
            foreach (var r in Service.Friends)
            {
                string full = r.Member?.Profile?.Name ?? "";
                if (string.Equals(full, fullName, StringComparison.OrdinalIgnoreCase) ||
                    (!fullName.Contains("#") && string.Equals(ShortName(r.Member), fullName, StringComparison.OrdinalIgnoreCase)))
                {
                    await InviteToPartyAsync(r.Member.Id);
                    return true;
                }
            }
            // Without a tag no friend request can be sent, so the call fails with
            // ArgumentException.
            if (!fullName.Contains("#"))
                throw new ArgumentException("Bitte den vollen Namen mit Kürzel angeben, z.B. Nova#1234.");
            // The party is opened now because OnRelationshipAdded sends the invite only while in a
            // party.
            if (!PartyService.InParty) await PartyService.CreateAsync();
            var relation = await Service.AddFriendByNameAsync(fullName);
            // The id is remembered only when the returned relationship carries a member.
            if (relation?.Member != null) PendingPartyInvites.Add(relation.Member.Id);
            Changed?.Invoke();
            return false;
        }

        /// <summary>Einladung annehmen und der Partie beitreten.</summary>
        public static async Task AcceptInviteAsync(PartyInvite invite)
        {
            // Removed before joining, so a failed join does not bring the invite back.
            Invites.Remove(invite);
            Changed?.Invoke();
            await PartyService.JoinAsync(invite.Code);
        }

        public static void DeclineInvite(PartyInvite invite)
        {
            // Only the local list changes; the sender receives nothing.
            Invites.Remove(invite);
            Changed?.Invoke();
        }

        static void OnRelationshipAdded(IRelationshipAddedEvent e)
        {
            var r = e.Relationship;
            // Sends only for a friendship whose member was pending; Remove returns true once, so
            // each pending id triggers at most one invite.
            if (r != null && r.Type == RelationshipType.Friend && r.Member != null &&
                PendingPartyInvites.Remove(r.Member.Id) && PartyService.InParty)
                _ = InviteToPartyAsync(r.Member.Id);
            Changed?.Invoke();
        }
        static void OnRelationshipDeleted(IRelationshipDeletedEvent e) => Changed?.Invoke();
        static void OnPresenceUpdated(IPresenceUpdatedEvent e) => Changed?.Invoke();

        static void OnMessageReceived(IMessageReceivedEvent e)
        {
            PartyInviteMessage msg;
            // Messages that cannot be read as PartyInviteMessage are dropped silently.
            try { msg = e.GetAs<PartyInviteMessage>(); }
            catch { return; }
            if (msg == null || msg.kind != "party" || string.IsNullOrEmpty(msg.code)) return;
            if (PartyService.InParty && PartyService.Code == msg.code) return; // bereits in derselben Sitzung
            // Drops earlier invites from this sender so each sender has at most one entry.
            Invites.RemoveAll(i => i.FromId == e.UserId);
            var invite = new PartyInvite { FromId = e.UserId, FromName = msg.from, Code = msg.code, ReceivedAt = Time.realtimeSinceStartup };
            Invites.Add(invite);
            UI.UiSounds.LobbyJoined();
            InviteReceived?.Invoke(invite);
            Changed?.Invoke();
        }
    }
}
