/*
 * Starts, joins and leaves network sessions, either through the multiplayer services with relay or
 * as a direct local host or client on port 7777. Every online path goes through
 * ConnectOnlineAsync, which lets only one attempt run at a time through a one-slot semaphore,
 * rejects a second connection and sets Session only on success. LeaveAsync cancels any pending
 * attempt, takes the same gate, drops the session and waits briefly for NetworkManager to stop.
 * The local paths refuse to start while there is an online intent, a session or a running
 * NetworkManager.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nightfall.Accounts;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;

namespace Nightfall.Networking
{
    public static class SessionManager
    {
        public const int MaxPlayers = 18;
        public const string MatchmakerQueue = "nightfall-tdm";
        public static ISession Session { get; private set; }
        public static string LocalPlayerName = "Spieler";
        const ushort LocalPort = 7777;
        static readonly SemaphoreSlim ConnectionGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This is true from the start of an online attempt until the attempt fails or the session
        /// is left, so IsOnline also covers connections still in progress.
        /// </summary>
        static bool _onlineIntent;
        static CancellationTokenSource _connectionCancel;

        public static string SessionCode => Session?.Code;
        public static bool IsOnline => _onlineIntent || Session != null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Session = null;
            _onlineIntent = false;
            _connectionCancel = null;
        }

        static Task EnsureSignedInAsync() => AccountService.EnsureSignedInAsync();

        public static async Task<string> HostOnlineAsync()
        {
            var options = new SessionOptions
            {
                MaxPlayers = MaxPlayers,
                Name = LocalPlayerName + "s Spiel",
            }.WithRelayNetwork();
            await ConnectOnlineAsync(token => MultiplayerService.Instance
                .CreateSessionAsync(options, token));
            // Session is set by the time ConnectOnlineAsync returns, because that method throws on
            // every other outcome.
            await PartyService.ShareLobbyAsync(Session.Code);
            return Session.Code;
        }

        public static async Task JoinOnlineAsync(string code)
        {
            await ConnectOnlineAsync(token => MultiplayerService.Instance
                .JoinSessionByCodeAsync(code.Trim().ToUpperInvariant(), new JoinSessionOptions(), token));
            await PartyService.ShareLobbyAsync(Session.Code);
        }

        public static async Task JoinMatchAsync(string matchId)
        {
            var options = new SessionOptions { MaxPlayers = MaxPlayers }.WithRelayNetwork();
            await ConnectOnlineAsync(token => MultiplayerService.Instance
                .CreateOrJoinSessionAsync(matchId, options, token));
        }

        public static async Task MatchmakeAsync(CancellationToken cancel)
        {
            await EnsureSignedInAsync();
            // A party with more than one member is handed over to the party service, and this
            // method returns without touching Session itself.
            if (PartyService.InParty && PartyService.MemberCount > 1)
            {
                await PartyService.MatchmakeAsync(cancel);
                return;
            }
            var match = new MatchmakerOptions { QueueName = MatchmakerQueue };
            var options = new SessionOptions { MaxPlayers = MaxPlayers }.WithRelayNetwork();
            await ConnectOnlineAsync(token => MultiplayerService.Instance
                .MatchmakeSessionAsync(match, options, token), cancel);
        }

        static async Task ConnectOnlineAsync(Func<CancellationToken, Task<ISession>> connect,
            CancellationToken cancel = default)
        {
            // Cancelling the token while waiting for the gate aborts the attempt before any state
            // has changed.
            await ConnectionGate.WaitAsync(cancel);
            try
            {
                if (Session != null
                    || (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening))
                    throw new InvalidOperationException(
                        "Es besteht bereits eine Verbindung. Bitte zuerst die aktuelle Lobby verlassen.");

                _onlineIntent = true;
                LobbyState.ResetSession();
                // Linking with the application exit token also ends the attempt when play stops.
                // The source is stored so that LeaveAsync can cancel it.
                using var pending = CancellationTokenSource.CreateLinkedTokenSource(
                    cancel, Application.exitCancellationToken);
                _connectionCancel = pending;

                await EnsureSignedInAsync();
                pending.Token.ThrowIfCancellationRequested();
                var session = await connect(pending.Token);
                // A session that arrives after cancellation is left again instead of being kept.
                if (pending.IsCancellationRequested)
                {
                    await session.LeaveAsync();
                    pending.Token.ThrowIfCancellationRequested();
                }
                Session = session;
            }
            catch
            {
                // If a failed attempt left NetworkManager listening, it is shut down so the next
                // attempt passes the check above.
                if (Session == null
                    && NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
                    NetworkManager.Singleton.Shutdown(false);
                throw;
            }
            finally
            {
                _connectionCancel = null;
                // The online intent survives only when a session was actually established.
                _onlineIntent = Session != null;
                ConnectionGate.Release();
            }
        }

        public static bool HostLocal()
        {
            if (_onlineIntent || Session != null || NetworkManager.Singleton == null
                || NetworkManager.Singleton.IsListening
                || NetworkManager.Singleton.ShutdownInProgress)
                return false;
            LobbyState.ResetSession();
            // The host listens on all interfaces at port 7777, while its own client connects
            // through the loopback address.
            Transport().SetConnectionData("127.0.0.1", LocalPort, "0.0.0.0");
            return NetworkManager.Singleton.StartHost();
        }

        public static bool JoinLocal(string address = "127.0.0.1")
        {
            if (_onlineIntent || Session != null || NetworkManager.Singleton == null
                || NetworkManager.Singleton.IsListening
                || NetworkManager.Singleton.ShutdownInProgress)
                return false;
            Transport().SetConnectionData(
                string.IsNullOrWhiteSpace(address) ? "127.0.0.1" : address.Trim(), LocalPort);
            return NetworkManager.Singleton.StartClient();
        }

        public static async Task LeaveAsync()
        {
            // Cancelling first lets an attempt that holds the gate finish quickly, so the wait
            // below does not last for a whole connection attempt.
            _connectionCancel?.Cancel();
            await ConnectionGate.WaitAsync();
            try
            {
                LobbyState.ResetSession();
                var session = Session;
                // Session is cleared before leaving. If leaving fails, the error is only logged,
                // so the shutdown still goes ahead.
                Session = null;
                if (session != null)
                {
                    try { await session.LeaveAsync(); }
                    catch (Exception e) { Debug.LogWarning("[Nightfall] Session verlassen fehlgeschlagen: " + e.Message); }
                }
                var net = NetworkManager.Singleton;
                if (net != null && net.IsListening) net.Shutdown();
                // Yields repeatedly, for at most three seconds of real time, until the network
                // manager has stopped.
                float deadline = Time.realtimeSinceStartup + 3f;
                while (net != null && (net.ShutdownInProgress || net.IsListening)
                    && Time.realtimeSinceStartup < deadline)
                    await Task.Yield();
            }
            finally
            {
                _onlineIntent = false;
                ConnectionGate.Release();
            }
        }

        static UnityTransport Transport() =>
            NetworkManager.Singleton.GetComponent<UnityTransport>();
    }
}
