using System;
using System.Collections.Generic;
using Nightfall.Content;
using Nightfall.Game;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Write = Unity.Netcode.NetworkVariableWritePermission;
using Read = Unity.Netcode.NetworkVariableReadPermission;

namespace Nightfall.Networking
{
    /// <summary>
    /// Shared state of the lobby: player ready states, the vote and the countdown.
    /// </summary>
    public class LobbyState : NetworkBehaviour
    {
        /// <summary>
        /// Entries are addressed by index: SelectedMap and the vote options store positions in this
        /// array, so every peer needs the same order.
        /// </summary>
        [SerializeField] private MapDefinition[] maps;

        public const int FullLobby = 16;
        public const int MinPlayersOnline = 2;
        private const float OnlineCountdown = 20f;
        private const float WaitingCountdown = 60f;
        private const float LocalCountdown = 8f;

        /// <summary>
        /// Zaehlt die in dieser App-Sitzung gespielten Runden. Wird beim
        /// Neustart der App (ohne Domain-Reload) per Reset geleert.
        /// </summary>
        private static int _roundsPlayed;

        /// <summary>Number of vote options offered to the lobby.</summary>
        public const int OptionCount = 3;

        private const int MinPlayersAfterFirstRound = 2;

        public readonly NetworkVariable<int> SelectedMap = new(
            0, Read.Everyone, Write.Server);
        public readonly NetworkVariable<GameMode> SelectedMode = new(
            GameMode.TeamDeathmatch, Read.Everyone, Write.Server);
        public readonly NetworkVariable<int> RequiredPlayers = new(
            MinPlayersOnline, Read.Everyone, Write.Server);

        /// <summary>
        /// Countdown end point derived from the server clock
        /// (-1 -> no countdown running). Also tells late joiners the remaining time.
        /// </summary>
        public readonly NetworkVariable<double> StartAt = new(
            -1d, Read.Everyone, Write.Server);

        private NetworkList<LobbyPlayer> _players;

        /// <summary>
        /// Each entry encodes map index * 8 + mode. For example, map 2 with mode 3 is 19, and 19 /
        /// 8 = 2, 19 % 8 = 3. Game mode values must stay below 8 or they spill into the map index.
        /// </summary>
        private NetworkList<int> _options;

        public static LobbyState Instance { get; private set; }

        /// <summary>
        /// Null when no map array is assigned or the synced index is out of range.
        /// </summary>
        public MapDefinition Map =>
            maps == null || SelectedMap.Value < 0 || SelectedMap.Value >= maps.Length
                ? null : maps[SelectedMap.Value];

        public bool Starting { get; private set; }

        public event Action MatchStarting;

        /// <summary>Seconds until the match starts (-1 -> not running).</summary>
        public float Countdown =>
            StartAt.Value < 0 || !IsSpawned
                ? -1f : Mathf.Max(0f, (float)(StartAt.Value - NetworkManager.ServerTime.Time));

        /// <summary>
        /// Zero while the list does not exist yet.
        /// </summary>
        public int OptionTotal => _options == null ? 0 : _options.Count;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _roundsPlayed = 0;

        /// <summary>Clears the per-app session state (full relaunch).</summary>
        public static void ResetSession() => _roundsPlayed = 0;

        /// <summary>The map a vote option points at.</summary>
        public MapDefinition OptionMap(int option)
        {
            if (option < 0 || option >= OptionTotal || maps == null) return null;
            int encoded = _options[option];
            // Clamped so an encoded index beyond the array still yields a map.
            return maps[Mathf.Clamp(encoded / 8, 0, maps.Length - 1)];
        }

        /// <summary>The game mode a vote option points at.</summary>
        public GameMode OptionMode(int option)
        {
            if (option < 0 || option >= OptionTotal) return GameMode.TeamDeathmatch;
            return (GameMode)(_options[option] % 8);
        }

        /// <summary>Players currently voting for the given option.</summary>
        public int Votes(int option)
        {
            int count = 0;
            // Players with Vote -1 have not voted and count for no option.
            foreach (var player in _players)
                if (player.Vote == option) count++;
            return count;
        }

        /// <summary>The option the local player voted for (-1 → none).</summary>
        public int LocalVote
        {
            get
            {
                // Also -1 while the local client's entry has not reached this peer yet.
                foreach (var player in _players)
                    if (player.ClientId == NetworkManager.LocalClientId) return player.Vote;
                return -1;
            }
        }

        /// <summary>Option with the most votes (ties → the first offered).</summary>
        public int LeadingOption
        {
            get
            {
                // The strict comparison keeps the earlier option on ties. With no votes option 0
                // wins, and with no options the result is 0 as well.
                int best = 0;
                int bestVotes = -1;
                for (int i = 0; i < OptionTotal; i++)
                {
                    int votes = Votes(i);
                    if (votes > bestVotes) { best = i; bestVotes = votes; }
                }
                return best;
            }
        }

        /// <summary>
        /// Casts the local player's vote for one of this lobby's options.
        /// </summary>
        public void Vote(int option)
        {
            // Ignored until spawned. The server checks the range again on arrival.
            if (!IsSpawned || option < 0 || option >= OptionTotal) return;
            VoteRpc(option);
        }

        /// <summary>
        /// Zieht die Abstimm-Optionen: jede enthaelt eine Karte, die MapRotation
        /// zulaesst, und einen Modus, den sie zulaesst. Falls Remote Config
        /// gleich gar nichts davon zulaesst, bleibt es bei der vollen Auswahl.
        /// </summary>
        private void RollOptions()
        {
            // Cleared first so a re-roll never mixes old and new options. With no maps the lobby
            // offers no options.
            _options.Clear();
            if (maps == null || maps.Length == 0) return;

            // Pass 0 collects only combinations Remote Config allows. Pass 1 runs only if that
            // left nothing and takes every combination, e.g. 4 maps and 3 modes give 12 entries.
            var pool = new List<int>();
            // Erst nur zugelassene Kombinationen, im zweiten Durchgang alle.
            for (int pass = 0; pass < 2 && pool.Count == 0; pass++)
                for (int m = 0; m < maps.Length; m++)
                    foreach (GameMode mode in Enum.GetValues(typeof(GameMode)))
                    {
                        if (pass == 1 || (MapRotation.AllowsMap(maps[m]) && MapRotation.AllowsMode(mode)))
                            pool.Add(m * 8 + (int)mode);
                    }

            for (int i = 0; i < OptionCount && pool.Count > 0; i++)
            {
                // Drawn without replacement, so the options are distinct. A pool smaller than
                // OptionCount yields fewer options.
                int pick = UnityEngine.Random.Range(0, pool.Count);
                _options.Add(pool[pick]);
                pool.RemoveAt(pick);
            }
        }

        private void OnModeChanged(GameMode before, GameMode mode)
        {
            // Mirrors the synced mode into MatchRules on every peer.
            MatchRules.SelectedMode = mode;
            Changed?.Invoke();
        }

        private void OnMapChanged(int before, int map) => Changed?.Invoke();

        public NetworkList<LobbyPlayer> Players => _players;

        public event Action Changed;

        private void Awake()
        {
            // Created here so the lists exist before the object spawns, when Netcode starts
            // synchronizing them.
            Instance = this;
            _players = new NetworkList<LobbyPlayer>();
            _options = new NetworkList<int>();
        }

        public override void OnDestroy()
        {
            // Only clears the reference if no newer lobby has replaced it.
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            _players.OnListChanged += OnListChanged;
            _options.OnListChanged += OnOptionsChanged;
            SelectedMode.OnValueChanged += OnModeChanged;
            SelectedMap.OnValueChanged += OnMapChanged;
            // Value-changed events fire only for later changes, so the current value is copied
            // here once for late joiners.
            MatchRules.SelectedMode = SelectedMode.Value;

            if (IsServer)
            {
                // Offline one player suffices. Online the threshold depends on whether a round was
                // already played this app session.
                RequiredPlayers.Value = !SessionManager.IsOnline ? 1
                    : _roundsPlayed > 0 ? MinPlayersAfterFirstRound : MinPlayersOnline;
                StartAt.Value = -1;
                _players.Clear();
                RollOptions();
                // Clients connected before spawn raised no callback. AddPlayer ignores duplicates,
                // so an overlap with the callback adds nobody twice.
                foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
                    AddPlayer(clientId);
                NetworkManager.OnClientConnectedCallback += AddPlayer;
                NetworkManager.OnClientDisconnectCallback += RemovePlayer;
            }

            // Every peer, the host included, reports its own name. The server files it under the
            // sender.
            SetNameRpc(SessionManager.LocalPlayerName);
            Changed?.Invoke();
        }

        public override void OnNetworkDespawn()
        {
            _players.OnListChanged -= OnListChanged;
            _options.OnListChanged -= OnOptionsChanged;
            SelectedMode.OnValueChanged -= OnModeChanged;
            SelectedMap.OnValueChanged -= OnMapChanged;
            // NetworkManager can already be gone during shutdown.
            if (IsServer && NetworkManager != null)
            {
                NetworkManager.OnClientConnectedCallback -= AddPlayer;
                NetworkManager.OnClientDisconnectCallback -= RemovePlayer;
            }
        }

        private void OnListChanged(NetworkListEvent<LobbyPlayer> change) => Changed?.Invoke();

        private void OnOptionsChanged(NetworkListEvent<int> change) => Changed?.Invoke();

        private void Update()
        {
            // Once Starting is set the countdown logic stops. It is cleared only if loading fails.
            if (!IsServer || !IsSpawned || Starting) return;

            // Not enough players (someone is still loading) -> no countdown
            if (_players.Count < RequiredPlayers.Value)
            {
                // Cancels a running countdown when players drop below the threshold.
                if (StartAt.Value >= 0) StartAt.Value = -1;
                return;
            }

            double now = NetworkManager.ServerTime.Time;
            // Online the lobby gives players time to pile in; once the lobby
            // is full the wait is shorter. Local -> short countdown.
            float delay = !SessionManager.IsOnline ? LocalCountdown
                : _players.Count >= FullLobby ? OnlineCountdown : WaitingCountdown;

            // Start the countdown. A countdown that reaches far beyond the
            // longest wait (only possible with a deviating server clock) is
            // restarted sensibly.
            if (StartAt.Value < 0 || StartAt.Value > now + delay + 0.5)
            {
                // Example: with 15 players the end point is now + 60. When the 16th joins, the
                // delay drops to 20 and the old end point exceeds now + 20.5, so the countdown
                // restarts at 20 s. The 0.5 s margin tolerates small backward corrections of
                // server time. Returning leaves the start check for a later frame.
                StartAt.Value = now + delay;
                return;
            }

            // Fires once, because StartMatch sets Starting and Update then returns early. A start
            // that fails clears the countdown, so the next try waits a full countdown again.
            if (now >= StartAt.Value && !StartMatch()) StartAt.Value = -1;
        }

        /// <summary>
        /// Startet die Runde mit der siegenden Abstimm-Option: deren Karte UND
        /// deren Modus.
        /// </summary>
        /// <returns><c>false</c> wenn gerade gestartet wird, die Karte fehlt oder das Laden scheitert.</returns>
        public bool StartMatch()
        {
            if (!IsServer || Starting) return false;
            int choice = LeadingOption;
            if (OptionTotal > 0)
            {
                // Decoded like OptionMap. Without options, the previously selected map and mode
                // stay.
                SelectedMap.Value = Mathf.Clamp(_options[choice] / 8, 0, maps.Length - 1);
                SelectedMode.Value = OptionMode(choice);
            }
            // Fails without touching Starting or the round count when no map resolves.
            if (Map == null) return false;

            MatchRules.SelectedMode = SelectedMode.Value;
            MatchRules.Practice = false;
            _roundsPlayed++;

            // Set before the RPC and the load so further calls and votes are rejected meanwhile.
            // It is reset only when MatchLoader reports that no load started.
            Starting = true;
            MatchStartingRpc();
            if (!MatchLoader.Load(Map.sceneName)) Starting = false;
            return Starting;
        }

        private void AddPlayer(ulong clientId)
        {
            foreach (var player in _players)
                if (player.ClientId == clientId) return;
            // Placeholder name until that client's SetNameRpc arrives.
            _players.Add(new LobbyPlayer
            {
                ClientId = clientId,
                Name = new FixedString32Bytes($"Spieler {clientId}"),
                Vote = -1,
            });
        }

        private void RemovePlayer(ulong clientId)
        {
            // Iterates backwards so a removal does not skip the next entry. Every entry for the id
            // is removed.
            for (int i = _players.Count - 1; i >= 0; i--)
                if (_players[i].ClientId == clientId) _players.RemoveAt(i);
        }

        private void UpdatePlayer(ulong clientId, Func<LobbyPlayer, LobbyPlayer> change)
        {
            for (int i = 0; i < _players.Count; i++)
            {
                if (_players[i].ClientId != clientId) continue;
                // List elements are struct copies. The changed copy must be written back, which
                // also sends it to clients.
                _players[i] = change(_players[i]);
                return;
            }
        }

        [Rpc(SendTo.Server)]
        private void SetNameRpc(FixedString32Bytes name, RpcParams rpcParams = default)
        {
            ulong clientId = rpcParams.Receive.SenderClientId;
            // The name RPC can arrive before the connect callback, so the entry is created here if
            // missing. UpdatePlayer does nothing for unknown ids.
            AddPlayer(clientId);
            UpdatePlayer(clientId, p => { p.Name = name; return p; });
        }

        [Rpc(SendTo.Everyone)]
        private void MatchStartingRpc() => MatchStarting?.Invoke();

        [Rpc(SendTo.Server)]
        private void VoteRpc(int option, RpcParams rpcParams = default)
        {
            // A later vote replaces the earlier one, and votes stop changing once the match is
            // starting. Only the sender's own entry is touched.
            if (Starting || option < 0 || option >= OptionTotal) return;
            ulong clientId = rpcParams.Receive.SenderClientId;
            UpdatePlayer(clientId, p => { p.Vote = option; return p; });
        }
    }
}
