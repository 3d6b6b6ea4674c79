// Stand-in for Unity Gaming Services Matchmaker (not the real service): tickets kept in the memory
// of this process. Nobody else searches on this machine, so a ticket is assigned a fresh match id
// of its own after a short search (the party then creates that match session).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Unity.Services.Matchmaker.Models;
using Unity.Services.StandIn;

namespace Unity.Services.Matchmaker.Models
{
    public class Player
    {
        public string Id { get; }

        public Player(string id) => Id = id;
    }

    public class CreateTicketOptions
    {
        public string QueueName { get; }

        public CreateTicketOptions(string queueName) => QueueName = queueName;
    }

    public class CreateTicketResponse
    {
        public string Id { get; }

        internal CreateTicketResponse(string id) => Id = id;
    }

    public class TicketStatusResponse
    {
        public object Value { get; }

        internal TicketStatusResponse(object value) => Value = value;
    }

    public class MatchIdAssignment
    {
        public enum StatusOptions
        {
            Timeout,
            Failed,
            InProgress,
            Found,
        }

        public StatusOptions Status { get; internal set; }
        public string MatchId { get; internal set; }
        public string Message { get; internal set; }
    }
}

namespace Unity.Services.Matchmaker
{
    public interface IMatchmakerService
    {
        Task<CreateTicketResponse> CreateTicketAsync(List<Player> players, CreateTicketOptions options);
        Task<TicketStatusResponse> GetTicketAsync(string ticketId);
        Task DeleteTicketAsync(string ticketId);
    }

    public static class MatchmakerService
    {
        static readonly MatchmakerServiceInstance Service = new MatchmakerServiceInstance();

        public static IMatchmakerService Instance => Service;

        // How long a ticket stays in progress before its match is found.
        internal static TimeSpan SearchTime = TimeSpan.FromSeconds(2.5);

        internal static void ResetState() => Service.Reset();
    }

    internal sealed class MatchmakerServiceInstance : IMatchmakerService
    {
        sealed class Ticket
        {
            public long CreatedMs;
            public string MatchId;
        }

        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();

        internal void Reset()
        {
            lock (_tickets) _tickets.Clear();
        }

        /// <summary>
        /// The queue name is ignored, and so is every player past the count check. Each ticket gets
        /// its own new match id, while the real service groups tickets by the rules of the named
        /// queue.
        /// </summary>
        public Task<CreateTicketResponse> CreateTicketAsync(List<Player> players, CreateTicketOptions options) =>
            ServiceStore.Done(() =>
            {
                if (players == null || players.Count == 0)
                    throw new Unity.Services.Core.RequestFailedException("Matchmaker: a ticket needs at least one player.");
                var id = Guid.NewGuid().ToString();
                lock (_tickets)
                    _tickets[id] = new Ticket { CreatedMs = _clock.ElapsedMilliseconds, MatchId = Guid.NewGuid().ToString() };
                return new CreateTicketResponse(id);
            });

        public Task<TicketStatusResponse> GetTicketAsync(string ticketId) =>
            ServiceStore.Done(() =>
            {
                Ticket ticket;
                lock (_tickets) _tickets.TryGetValue(ticketId ?? "", out ticket);
                if (ticket == null)
                    throw new Unity.Services.Core.RequestFailedException($"Matchmaker: no ticket with the id '{ticketId}'.");
                // A ticket is only ever in progress or found, after SearchTime; with the 2.5 s
                // default, a poll at 2499 ms is in progress and one at 2500 ms is found. The real
                // service also reports Timeout or Failed, as its queue configuration dictates.
                bool found = _clock.ElapsedMilliseconds - ticket.CreatedMs >= (long)MatchmakerService.SearchTime.TotalMilliseconds;
                return new TicketStatusResponse(new MatchIdAssignment
                {
                    Status = found ? MatchIdAssignment.StatusOptions.Found : MatchIdAssignment.StatusOptions.InProgress,
                    MatchId = found ? ticket.MatchId : null,
                    Message = found ? "" : "Searching for other players.",
                });
            });

        public Task DeleteTicketAsync(string ticketId) =>
            ServiceStore.Done(() =>
            {
                lock (_tickets) _tickets.Remove(ticketId ?? "");
            });
    }
}
