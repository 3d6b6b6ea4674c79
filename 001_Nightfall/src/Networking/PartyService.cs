/*
 * Keeps one static party session of up to four players through the Unity multiplayer service, lets
 * its host (the leader) start group matchmaking, and passes the leader's lobby code on to the
 * other members. CreateAsync or JoinAsync obtains a session, and Attach subscribes to its events.
 * LeaveAsync, or the service removing or deleting the session, runs Detach to unsubscribe and
 * clear the shared state. The leader writes session properties through SetPropertiesAsync, and
 * attached clients react in OnPropertiesChanged, where followers raise FollowRequested once per
 * new join code. MatchmakeAsync polls a matchmaker ticket until a match is found, then joins it
 * and publishes the new session code.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Matchmaker;
using Unity.Services.Matchmaker.Models;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Nightfall.Networking
{
    using Player = Unity.Services.Matchmaker.Models.Player;

    /// <summary>
    /// Gruppe (Party): eine persistente Multiplayer-Session, in die sich Freunde laden lassen.
    /// Der Leader kann die gemeinsame Suche nach einem Match starten.
    /// </summary>
    public static class PartyService
    {
        /// <summary>
        /// Only used as MaxPlayers at creation; JoinAsync takes whatever limit the joined session
        /// already has.
        /// </summary>
        public const int MaxMembers = 4;
        const string PartyType = "party";
        const string NameKey = "name";   // Spieler-Property: Anzeigename
        const string JoinKey = "join";   // Session-Property: Code der Match-Session
        const string MatchKey = "match"; // Session-Property: Match-ID (Follower tritt bei)
        const string SearchKey = "search"; // Session-Property: Leader sucht gerade

        /// <summary>
        /// Last join code this client acted on; a property event repeating it raises nothing.
        /// </summary>
        static string _followedJoin;
        static string _followedMatch;
        /// <summary>
        /// Id of the open matchmaker ticket, or null; CancelSearch clears it before deleting.
        /// </summary>
        static string _ticketId;
        static CancellationTokenSource _search;

        public static ISession Party { get; private set; }
        public static bool InParty => Party != null;
        /// <summary>
        /// Leadership is read from the session's host flag each time, not stored locally.
        /// </summary>
        public static bool IsLeader => Party != null && Party.IsHost;
        /// <summary>
        /// Mirrored from the search property on every property event; the leader also sets it
        /// directly while MatchmakeAsync runs.
        /// </summary>
        public static bool IsSearching { get; private set; }

        /// <summary>
        /// Mitglieder: Anzeigename, Leader?, ich?
        /// </summary>
        public static IEnumerable<(string name, bool leader, bool me)> Members
        {
            // Lazy iterator: Party and its players are read when the sequence is enumerated, not
            // when the property is read.
            get
            {
                if (Party == null) yield break;
                foreach (var p in Party.Players)
                {
                    // Players without properties or without the name key fall back to a fixed
                    // display name.
                    var name = (p.Properties != null && p.Properties.TryGetValue(NameKey, out var pp))
                        ? pp.Value : "Spieler";
                    yield return (name,
                                  p.Id == Party.Host,
                                  p.Id == AuthenticationService.Instance.PlayerId);
                }
            }
        }

        public static int MemberCount => Party?.Players.Count ?? 0;

        /// <summary>Fired whenever members or properties change (UI refresh).</summary>
        public static event Action Changed;

        /// <summary>Fired on followers when the leader's party moved to a match/new lobby.</summary>
        public static event Action<string, Func<Task>> FollowRequested;

        // Bei Enter Play Mode ohne Domain Reload blieben die statischen Werte sonst stehen.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Party = null;
            IsSearching = false;
            // Clearing the events also drops subscribers left over from the previous play session.
            Changed = null;
            FollowRequested = null;
            _ticketId = null;
            _followedMatch = null;
            _followedJoin = null;
            _search = null;
        }

        public static string Code => Party?.Code;

        public static async Task CreateAsync()
        {
            await Accounts.AccountService.EnsureSignedInAsync();
            // A call while already in a party returns without creating a second session, but still
            // ensures sign-in first.
            if (Party != null) return;
            var options = new SessionOptions {
                MaxPlayers = MaxMembers,
                IsPrivate = true, // nicht in der öffentlichen Lobbyliste
                Type = PartyType,
                Name = "Gruppe",
                PlayerProperties = new Dictionary<string, PlayerProperty> {
                    { NameKey, new PlayerProperty(SessionManager.LocalPlayerName,
                        VisibilityPropertyOptions.Member) }
                }
            };
            // Attach stores the session and subscribes before Changed fires, so listeners already
            // see InParty as true.
            Attach(await MultiplayerService.Instance.CreateSessionAsync(options));
        }

        public static async Task JoinAsync(string code)
        {
            await Accounts.AccountService.EnsureSignedInAsync();
            // Joining always leaves the current party first, which also cancels any running
            // search.
            if (Party != null) await LeaveAsync();
            var options = new JoinSessionOptions {
                Type = PartyType,
                PlayerProperties = new Dictionary<string, PlayerProperty> {
                    { NameKey, new PlayerProperty(SessionManager.LocalPlayerName,
                        VisibilityPropertyOptions.Member) }
                }
            };
            // The code is trimmed and upper-cased, so " abc12 " is sent as "ABC12".
            Attach(await MultiplayerService.Instance.JoinSessionByCodeAsync(
                code.Trim().ToUpperInvariant(), options));
            // Schon Vorhandenes folgen wir nicht — nur neue Werte lösen einen Sprung aus.
            _followedJoin = Property(JoinKey);
            _followedMatch = Property(MatchKey);
        }

        public static async Task LeaveAsync()
        {
            // The session is captured before Detach clears Party, so leaving still targets it and
            // listeners see InParty false even when the leave call fails.
            var party = Party;
            if (party == null) return;
            // CancelSearch must run before Detach because resetting the search property needs
            // IsLeader, which turns false once Party is null.
            CancelSearch();
            Detach();
            try { await party.LeaveAsync(); }
            catch (Exception e) { Debug.LogWarning("[Nightfall] Gruppe verlassen fehlgeschlagen: " + e.Message); }
            Changed?.Invoke();
        }

        static void Attach(ISession party)
        {
            Party = party;
            party.Changed += OnChanged;
            party.SessionPropertiesChanged += OnPropertiesChanged;
            party.RemovedFromSession += OnRemoved;
            party.Deleted += OnRemoved;
            Changed?.Invoke();
        }

        static void Detach()
        {
            // A second call, such as RemovedFromSession followed by Deleted, finds Party null and
            // does nothing.
            if (Party == null) return;
            Party.Changed -= OnChanged;
            Party.SessionPropertiesChanged -= OnPropertiesChanged;
            Party.RemovedFromSession -= OnRemoved;
            Party.Deleted -= OnRemoved;
            Party = null;
            IsSearching = false;
        }

        /// <summary>
        /// Shared handler for being removed from the session and for its deletion.
        /// </summary>
        static void OnRemoved()
        {
            Detach();
            Changed?.Invoke();
        }

        static void OnChanged() => Changed?.Invoke();

        /// <summary>Returns null for a missing key instead of throwing.</summary>
        static string Property(string key) =>
            Party != null && Party.Properties != null
                && Party.Properties.TryGetValue(key, out var sp) ? sp.Value : null;

        static void OnPropertiesChanged()
        {
            if (Party == null) return;
            // Any value other than "1", including a missing property, reads as not searching.
            IsSearching = Property(SearchKey) == "1";
            // Follower folgen der Lobby, die der Leader geöffnet hat.
            if (!IsLeader)
            {
                // Example: JoinAsync recorded "X"; an event still carrying "X" does nothing, while
                // "Y" stores "Y" and fires once. Empty codes never fire.
                if (Property(JoinKey) is string join && !string.IsNullOrEmpty(join) && join != _followedJoin)
                {
                    _followedJoin = join;
                    // The handler gets a message text and a callback that joins the shared lobby,
                    // so the follower decides when to join.
                    FollowRequested?.Invoke("GRUPPE: TRETE LOBBY " + join + " BEI …",
                        () => SessionManager.JoinOnlineAsync(join));
                }
            }
            Changed?.Invoke();
        }

        static async Task SetPropertiesAsync(params (string key, string value)[] values)
        {
            // Follower calls return silently and write nothing.
            if (!IsLeader) return; // der Host ist die einzige Quelle der Wahrheit
            var host = Party.AsHost();
            foreach (var (key, value) in values)
                host.SetProperty(key, new SessionProperty(value ?? "",
                    VisibilityPropertyOptions.Member));
            // All keys are set locally first and saved in one call.
            await host.SavePropertiesAsync();
        }

        /// <summary>Leader: Code der gerade aufgemachten Lobby an die Gruppe senden und Match-Feld
        /// leeren.</summary>
        public static async Task ShareLobbyAsync(string code)
        {
            // Skipped when the leader is alone or the code is empty; a failed save is only logged.
            if (!IsLeader || MemberCount < 2 || string.IsNullOrEmpty(code)) return;
            try { await SetPropertiesAsync((JoinKey, code), (MatchKey, "")); }
            catch (Exception e) { Debug.LogWarning("[Nightfall] Lobby an Gruppe senden fehlgeschlagen: " + e.Message); }
        }

        /// <summary>
        /// Leader: sucht mit der ganzen Gruppe ein Match und tritt ihm bei. Die Follower
        /// folgen über dasselbe Session-Property.
        /// </summary>
        public static async Task MatchmakeAsync(CancellationToken cancel)
        {
            if (!IsLeader) throw new InvalidOperationException("Nur der Gruppenleiter kann die Suche starten.");
            var players = new List<Player>();
            // The ticket carries every current member, so the matchmaker handles the whole group
            // as one ticket.
            foreach (var p in Party.Players) players.Add(new Player(p.Id));
            _ticketId = (await MatchmakerService.Instance.CreateTicketAsync(players,
                new CreateTicketOptions(SessionManager.MatchmakerQueue))).Id;
            try
            {
                // Inside the try, so a failed save deletes the ticket and ends the search.
                IsSearching = true;
                await SetPropertiesAsync((SearchKey, "1"), (MatchKey, ""));
                Changed?.Invoke();
                string matchId = null;
                while (matchId == null)
                {
                    // Cancellation is checked once per poll, so it can take about 1.5 seconds plus
                    // one request to take effect.
                    if (cancel.IsCancellationRequested)
                        throw new SessionException("Suche abgebrochen", SessionError.MatchmakerCancelled);
                    await Task.Delay(1500);
                    var ticket = (await MatchmakerService.Instance.GetTicketAsync(_ticketId))
                        ?.Value as MatchIdAssignment;
                    // A null result or a non match-id assignment means no decision yet, so polling
                    // continues.
                    if (ticket == null) continue;
                    // Statuses other than Found, Timeout and Failed leave matchId null and the
                    // loop polls again.
                    switch (ticket.Status)
                    {
                        case MatchIdAssignment.StatusOptions.Found:
                            matchId = ticket.MatchId; break;
                        case MatchIdAssignment.StatusOptions.Timeout:
                        case MatchIdAssignment.StatusOptions.Failed:
                            throw new SessionException(
                                "Matchmaking: " + ticket.Status + " " + ticket.Message,
                                SessionError.Unknown);
                    }
                }
                // The ticket is forgotten before joining, so a failure in the join or the final
                // save does not delete it in CancelSearch.
                _ticketId = null;
                _followedMatch = matchId;
                await SessionManager.JoinMatchAsync(matchId);
                // After the leader has joined, the match's session code goes into the join field
                // for followers to pick up, and the search flag is cleared in the same save.
                await SetPropertiesAsync((MatchKey, ""), (SearchKey, "0"),
                    (JoinKey, SessionManager.SessionCode));
            }
            catch { CancelSearch(); throw; }
            finally { IsSearching = false; Changed?.Invoke(); }
        }

        static void CancelSearch()
        {
            // The id is cleared before the delete starts, so a repeated call does not delete the
            // same ticket twice.
            if (_ticketId != null) { var id = _ticketId; _ticketId = null; DeleteTicket(id); }
            // The delete and the property save start without being awaited, so CancelSearch
            // returns at once; DeleteTicket logs its own failures.
            if (IsLeader) SetPropertiesAsync((SearchKey, "0"));
            IsSearching = false;
        }

        static async Task DeleteTicket(string id)
        {
            try { await MatchmakerService.Instance.DeleteTicketAsync(id); }
            catch (Exception e) { Debug.LogWarning("[Nightfall] Ticket löschen fehlgeschlagen: " + e.Message); }
        }
    }
}
