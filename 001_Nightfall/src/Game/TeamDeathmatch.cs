using System.Collections.Generic;
using Nightfall.Combat;
using Nightfall.Networking;
using Nightfall.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Nightfall.Game
{
    /// <summary>
    /// The match of a map scene: phases, team scores, kills, spawns and the Domination points.
    /// The server decides all of it; every peer reads the replicated state.
    /// </summary>
    public class TeamDeathmatch : NetworkBehaviour
    {
        [SerializeField] private float warmupDuration = 10f;
        [SerializeField] private float matchDuration = 600f;
        [SerializeField] private int killLimit = 75;
        [SerializeField] private int dominationLimit = 200;
        [SerializeField] private float endPause = 10f;

        /// <summary>Seconds between two capture steps of MatchRules.Advance.</summary>
        private const float CaptureStep = 0.5f;
        /// <summary>Each held point gives its owner one point per second.</summary>
        private const float PointInterval = 1f;
        /// <summary>Enemies further than this make no difference to a spawn point.</summary>
        private const float SafeDistance = 60f;

        public static TeamDeathmatch Instance { get; private set; }

        public readonly NetworkVariable<MatchState> State = new(MatchState.Warmup);
        public readonly NetworkVariable<GameMode> Mode = new(GameMode.TeamDeathmatch);
        public readonly NetworkVariable<bool> Practice = new(false);
        /// <summary>The winning team once the match has ended; -1 is a draw.</summary>
        public readonly NetworkVariable<int> Winner = new(Teams.None);

        private readonly NetworkVariable<int> _scoreNightfall = new(0);
        private readonly NetworkVariable<int> _scoreObsidian = new(0);
        /// <summary>Server time at which the current phase ends; -1 is never (practice).</summary>
        private readonly NetworkVariable<double> _phaseEndsAt = new(-1d);
        /// <summary>Play time shown outside play: the full duration before, the rest after.</summary>
        private readonly NetworkVariable<float> _timeLeft = new(0f);
        private NetworkList<CaptureState> _capturePoints;

        private DominationPoint[] _points = new DominationPoint[0];
        private SpawnPoint[] _spawns = new SpawnPoint[0];
        private float _captureClock;
        private float _pointClock;
        private bool _returning;

        /// <summary>Raised on every peer for each player death of the running match.</summary>
        public event System.Action<KillEvent> KillHappened;

        /// <summary>Capture state per DominationPoint.index (empty outside Domination).</summary>
        public NetworkList<CaptureState> CapturePoints => _capturePoints;

        public string ModeName => MatchRules.Name(Mode.Value);

        /// <summary>Score that ends the match; 0 in practice, which has no limit.</summary>
        public int ScoreLimit => Practice.Value ? 0
            : Mode.Value == GameMode.Domination ? dominationLimit : killLimit;

        public float TimeRemaining => IsSpawned && State.Value == MatchState.Playing && _phaseEndsAt.Value >= 0
            ? Mathf.Max(0f, (float)(_phaseEndsAt.Value - Now)) : _timeLeft.Value;

        public float WarmupRemaining => IsSpawned && State.Value == MatchState.Warmup && _phaseEndsAt.Value >= 0
            ? Mathf.Max(0f, (float)(_phaseEndsAt.Value - Now)) : 0f;

        private double Now => NetworkManager.ServerTime.Time;

        public int Score(int team) =>
            team == 0 ? _scoreNightfall.Value : team == 1 ? _scoreObsidian.Value : 0;

        private void Awake()
        {
            // The list exists before the object spawns, when Netcode starts synchronizing it.
            Instance = this;
            _capturePoints = new NetworkList<CaptureState>();
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            if (!IsServer) return;
            // The lobby (or the practice range) left its choice in MatchRules before the load.
            Mode.Value = MatchRules.SelectedMode;
            Practice.Value = MatchRules.Practice;
            _points = FindObjectsByType<DominationPoint>(FindObjectsSortMode.None);
            _spawns = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            _timeLeft.Value = matchDuration;
            ResetCapturePoints();
            // Practice has no warmup, no limit and no end.
            if (Practice.Value)
                BeginPlay();
            else
            {
                State.Value = MatchState.Warmup;
                _phaseEndsAt.Value = Now + warmupDuration;
            }

            PlayerNetwork.ServerPlayerDied += OnPlayerDied;
            PlayerLifecycle.SpawnSelector = SelectSpawn;
            // Approval creates no player objects; the match spawns them, for those here already
            // and for those who join later.
            NetworkManager.OnClientConnectedCallback += SpawnPlayer;
            foreach (ulong clientId in new List<ulong>(NetworkManager.ConnectedClientsIds))
                SpawnPlayer(clientId);
        }

        public override void OnNetworkDespawn()
        {
            PlayerNetwork.ServerPlayerDied -= OnPlayerDied;
            if (PlayerLifecycle.SpawnSelector == (System.Func<PlayerLifecycle, Pose>)SelectSpawn)
                PlayerLifecycle.SpawnSelector = null;
            // NetworkManager can already be gone during shutdown.
            if (NetworkManager != null) NetworkManager.OnClientConnectedCallback -= SpawnPlayer;
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned) return;
            double now = Now;
            switch (State.Value)
            {
                case MatchState.Warmup:
                    if (now >= _phaseEndsAt.Value) BeginPlay();
                    break;
                case MatchState.Playing:
                    if (Mode.Value == GameMode.Domination) UpdatePoints(Time.deltaTime);
                    if (Practice.Value) break;
                    if (Score(0) >= ScoreLimit || Score(1) >= ScoreLimit || now >= _phaseEndsAt.Value)
                        EndMatch();
                    break;
                case MatchState.Ended:
                    if (!_returning && now >= _phaseEndsAt.Value) ReturnToLobby();
                    break;
            }
        }

        // --- phases ---------------------------------------------------------------------------

        private void BeginPlay()
        {
            _scoreNightfall.Value = 0;
            _scoreObsidian.Value = 0;
            ResetCapturePoints();
            _captureClock = _pointClock = 0f;
            _phaseEndsAt.Value = Practice.Value ? -1d : Now + matchDuration;
            State.Value = MatchState.Playing;
            // Everyone starts the play phase alive, on a fresh spawn and with the class picked
            // during warmup.
            foreach (PlayerNetwork player in new List<PlayerNetwork>(PlayerNetwork.All))
                if (player.Lifecycle != null) player.Lifecycle.ServerForceRespawn();
        }

        private void EndMatch()
        {
            int nightfall = Score(0), obsidian = Score(1);
            // The clock stops where it stood; the winner is set before the state so readers of
            // Ended see it.
            _timeLeft.Value = TimeRemaining;
            Winner.Value = nightfall > obsidian ? 0 : obsidian > nightfall ? 1 : Teams.None;
            _phaseEndsAt.Value = Now + endPause;
            State.Value = MatchState.Ended;
        }

        /// <summary>Takes every peer back to the menu scene, where the lobby starts the next round.</summary>
        private void ReturnToLobby()
        {
            // Tried again next frame while another scene event still runs.
            _returning = NetworkManager.SceneManager != null
                && NetworkManager.SceneManager.LoadScene(SceneNames.MainMenu, LoadSceneMode.Single)
                   == SceneEventProgressStatus.Started;
        }

        // --- players --------------------------------------------------------------------------

        private void SpawnPlayer(ulong clientId)
        {
            GameObject prefab = NetworkManager.NetworkConfig.PlayerPrefab;
            if (prefab == null || !IsSpawned) return;
            // One avatar per client.
            foreach (PlayerNetwork existing in PlayerNetwork.All)
                if (existing.OwnerClientId == clientId) return;

            int team = SmallerTeam();
            Pose pose = SpawnPose(team, null, transform);
            GameObject avatar = Instantiate(prefab, pose.position, pose.rotation);
            avatar.GetComponent<PlayerNetwork>().Team.Value = team;
            // The avatar goes with the map scene when the round returns to the lobby.
            avatar.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId, true);
        }

        /// <summary>The team with fewer players; on a tie the one behind, else Nightfall.</summary>
        private int SmallerTeam()
        {
            int nightfall = 0, obsidian = 0;
            foreach (PlayerNetwork player in PlayerNetwork.All)
            {
                if (player.Team.Value == 0) nightfall++;
                else if (player.Team.Value == 1) obsidian++;
            }
            return obsidian < nightfall || (obsidian == nightfall && Score(1) < Score(0)) ? 1 : 0;
        }

        private Pose SelectSpawn(PlayerLifecycle lifecycle)
        {
            PlayerNetwork player = lifecycle.GetComponent<PlayerNetwork>();
            return SpawnPose(player != null ? player.Team.Value : Teams.None, player, lifecycle.transform);
        }

        /// <summary>
        /// The team's spawn point furthest from living enemies and not taken by a player; any
        /// spawn point if the team has none, the fallback if the map has none at all.
        /// </summary>
        private Pose SpawnPose(int team, PlayerNetwork self, Transform fallback)
        {
            bool teamHasPoints = false;
            foreach (SpawnPoint point in _spawns)
                if (point != null && point.team == team) teamHasPoints = true;

            SpawnPoint best = null;
            float bestRating = float.NegativeInfinity;
            foreach (SpawnPoint point in _spawns)
            {
                if (point == null || (teamHasPoints && point.team != team)) continue;
                float rating = Rate(point.transform.position, team, self);
                if (rating > bestRating)
                {
                    best = point;
                    bestRating = rating;
                }
            }
            if (best == null) return new Pose(fallback.position, fallback.rotation);
            // Only the point's heading counts, so the player stands upright.
            return new Pose(best.transform.position, Quaternion.Euler(0f, best.transform.eulerAngles.y, 0f));
        }

        private static float Rate(Vector3 position, int team, PlayerNetwork self)
        {
            float nearestEnemy = SafeDistance;
            bool taken = false;
            foreach (PlayerNetwork player in PlayerNetwork.All)
            {
                if (player == self || player.Health == null || player.Health.IsDead) continue;
                float distance = Vector3.Distance(player.transform.position, position);
                if (distance < 1.5f) taken = true;
                if (player.Team.Value != team || team == Teams.None)
                    nearestEnemy = Mathf.Min(nearestEnemy, distance);
            }
            // A little chance spreads players over points that are equally safe.
            return nearestEnemy - (taken ? 100f : 0f) + UnityEngine.Random.Range(0f, 5f);
        }

        // --- kills ----------------------------------------------------------------------------

        private void OnPlayerDied(PlayerNetwork victim, DamageInfo info)
        {
            if (!IsSpawned || State.Value != MatchState.Playing || victim == null) return;
            PlayerNetwork killer = info.Instigator != null ? info.Instigator.GetComponent<PlayerNetwork>() : null;
            victim.Deaths.Value++;
            // Kills of oneself and of teammates score nothing.
            bool enemyKill = killer != null && killer != victim && !KillAwards.SameTeam(killer, victim);
            if (enemyKill)
            {
                killer.Kills.Value++;
                if (Mode.Value == GameMode.TeamDeathmatch) AddScore(killer.Team.Value, 1);
            }
            // A death without a killing player (fall, hazard) reads as the victim's own.
            PlayerNetwork shown = killer != null ? killer : victim;
            KillRpc(new FixedString32Bytes(shown.DisplayName), shown.Team.Value,
                new FixedString32Bytes(victim.DisplayName), victim.Team.Value,
                new FixedString64Bytes(info.Source ?? string.Empty), info.Zone == HitZone.Head);
        }

        [Rpc(SendTo.Everyone)]
        private void KillRpc(FixedString32Bytes killer, int killerTeam, FixedString32Bytes victim, int victimTeam,
            FixedString64Bytes weapon, bool headshot)
        {
            KillHappened?.Invoke(new KillEvent
            {
                Killer = killer.ToString(),
                KillerTeam = killerTeam,
                Victim = victim.ToString(),
                VictimTeam = victimTeam,
                Weapon = weapon.ToString(),
                Headshot = headshot
            });
        }

        private void AddScore(int team, int points)
        {
            if (team == 0) _scoreNightfall.Value += points;
            else if (team == 1) _scoreObsidian.Value += points;
        }

        // --- domination -----------------------------------------------------------------------

        private void ResetCapturePoints()
        {
            _capturePoints.Clear();
            if (Mode.Value != GameMode.Domination) return;
            int count = 0;
            foreach (DominationPoint point in _points)
                if (point != null) count = Mathf.Max(count, point.index + 1);
            for (int i = 0; i < count; i++)
                _capturePoints.Add(CaptureState.Neutral);
        }

        private void UpdatePoints(float deltaTime)
        {
            _captureClock += deltaTime;
            if (_captureClock < CaptureStep) return;
            _captureClock -= CaptureStep;

            foreach (DominationPoint point in _points)
            {
                if (point == null || point.index < 0 || point.index >= _capturePoints.Count) continue;
                int nightfall = 0, obsidian = 0;
                foreach (PlayerNetwork player in PlayerNetwork.All)
                {
                    if (player.Health == null || player.Health.IsDead
                        || !point.Contains(player.transform.position)) continue;
                    if (player.Team.Value == 0) nightfall++;
                    else if (player.Team.Value == 1) obsidian++;
                }
                _capturePoints[point.index] = MatchRules.Advance(_capturePoints[point.index],
                    nightfall, obsidian, CaptureStep);
            }

            _pointClock += CaptureStep;
            if (_pointClock < PointInterval) return;
            _pointClock -= PointInterval;
            foreach (CaptureState state in _capturePoints)
                AddScore(state.Owner, 1);
        }
    }
}
