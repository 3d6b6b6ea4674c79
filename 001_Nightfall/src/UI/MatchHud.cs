/*
 * Builds a match HUD in code on Start and keeps it hidden until a spawned TeamDeathmatch instance
 * and a local player both exist. Each frame, Update looks up the mode again and moves its
 * KillHappened subscription when the instance changes. It then rewrites the score bars, timer,
 * capture-point letters and warmup or result banner, and the scoreboard while Tab is held or the
 * match has ended. OnKill queues kill events into a short list, and UpdateKillFeed draws them with
 * the newest on the bottom row. Build has to run before the first Update, because Update
 * dereferences every field Build fills.
 */
using System.Collections.Generic;
using System.Text;
using Nightfall.Game;
using Nightfall.Networking;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Heads-up display for a match: score, timer, capture points, kill feed, warmup/result banner
    /// and the hold-TAB scoreboard. All elements are built in code.
    /// </summary>
    public class MatchHud : MonoBehaviour
    {
        /// <summary>
        /// This is both the number of feed rows and the cap on kept entries. OnKill drops the
        /// oldest entry once the list grows past it, so the list never holds more entries than
        /// there are rows.
        /// </summary>
        private const int KillFeedLines = 5;
        /// <summary>
        /// Seconds an entry stays in the feed, measured against Time.time in UpdateKillFeed.
        /// </summary>
        private const float KillFeedDuration = 6f;

        private GameObject _root;
        private Text _scoreLeft;
        private Text _scoreRight;
        private Text _timer;
        private Text _goal;
        private Text _yourTeam;
        private Text _sessionCode;
        private Text _banner;
        private RectTransform _barLeft;
        private RectTransform _barRight;
        /// <summary>
        /// Full width in pixels of a score bar. A bar is drawn at this width times the team's score
        /// over the score limit, clamped to 0..1.
        /// </summary>
        private const float BarWidth = 210f;

        private GameObject _scoreboard;
        private Text _boardLeft;
        private Text _boardRight;
        private Text _boardTitle;
        private Text _objectives;

        /// <summary>
        /// The mode OnKill is currently attached to. It is only changed through Subscribe, so the
        /// handler is never attached twice.
        /// </summary>
        private TeamDeathmatch _mode;
        private readonly List<FeedEntry> _feed = new List<FeedEntry>();
        /// <summary>
        /// One tuple per feed row, created by Build. Index 0 is the lowest row on screen.
        /// </summary>
        private (GameObject root, Text killer, Image icon, Text victim)[] _feedRows;
        /// <summary>
        /// Shared by TeamColumn for both columns. Each column's text is copied out with ToString
        /// before the next call clears the builder.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// Tint for the local team's score row. Enemy tints the other row and also the timer in the
        /// last 30 seconds of play.
        /// </summary>
        private static readonly Color Friendly = new Color(0.35f, 0.66f, 1f);
        private static readonly Color Enemy = new Color(1f, 0.32f, 0.27f);

        /// <summary>
        /// Holds killer and victim names already formatted as rich text, the raw weapon string and
        /// its sprite. The Time.time stamp is what UpdateKillFeed uses to expire the entry.
        /// </summary>
        private struct FeedEntry
        {
            public string Killer;
            public string Victim;
            public string Weapon;
            public Sprite Icon;
            public float Time;
        }

        private void Start()
        {
            Build();
            // The root stays hidden until Update finds both a spawned mode and a local player.
            _root.SetActive(false);
        }

        /// <summary>
        /// Passing null detaches OnKill from the current mode, so a destroyed HUD stops receiving
        /// kills.
        /// </summary>
        private void OnDestroy() => Subscribe(null);

        /// <summary>Subscribes to the authoritative mode's kill feed.</summary>
        private void Subscribe(TeamDeathmatch mode)
        {
            // Detaching from the previous instance before switching keeps at most one handler
            // attached.
            if (_mode != null) _mode.KillHappened -= OnKill;
            _mode = mode;
            if (_mode != null) _mode.KillHappened += OnKill;
        }

        private void Update()
        {
            // An instance that exists but is not yet spawned counts as absent. The HUD therefore
            // stays hidden until the network spawn, and it resubscribes when a new instance
            // replaces the old one.
            TeamDeathmatch mode =
                TeamDeathmatch.Instance != null && TeamDeathmatch.Instance.IsSpawned
                    ? TeamDeathmatch.Instance
                    : null;
            if (mode != _mode) Subscribe(mode);

            bool visible = _mode != null && PlayerNetwork.Local != null;
            if (_root.activeSelf != visible) _root.SetActive(visible);
            if (!visible) return;

            // The left row always shows the local player's team and the right row the other team.
            // A team of 1 gives theirTeam 0; any other value gives 1.
            int myTeam = PlayerNetwork.Local.Team.Value;
            int theirTeam = myTeam == 1 ? 0 : 1;
            // A player without a team is shown team 0's score on the left. theirTeam was already
            // taken from the unadjusted value above.
            if (myTeam == Teams.None) myTeam = 0;

            int myScore = _mode.Score(myTeam);
            int theirScore = _mode.Score(theirTeam);
            // The floor of 1 avoids dividing by zero when the limit is 0. For example, a score of
            // 30 against a limit of 75 gives a bar of 0.4 × 210 = 84 pixels.
            float limit = Mathf.Max(1, _mode.ScoreLimit);
            _scoreLeft.text = myScore.ToString();
            _scoreRight.text = theirScore.ToString();
            _barLeft.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(myScore / limit), _barLeft.sizeDelta.y);
            _barRight.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(theirScore / limit), _barRight.sizeDelta.y);

            float remaining = _mode.TimeRemaining;
            int minutes = Mathf.FloorToInt(remaining / 60f);
            // Whole minutes and zero-padded seconds, so 125.7 seconds remaining reads "2:05".
            _timer.text = $"{minutes}:{Mathf.FloorToInt(remaining % 60f):00}";
            // The timer turns red only while playing, so a short warmup or an ended match still
            // shows white.
            _timer.color = remaining < 30f && _mode.State.Value == MatchState.Playing ? Enemy : Color.white;

            _goal.text = $"{_mode.ModeName}   <color=#8F98A5>{_mode.ScoreLimit}</color>";

            // Cleared every frame so that objective letters appear only in Domination.
            _objectives.text = "";
            if (_mode.Mode.Value == GameMode.Domination)
            {
                for (int i = 0; i < _mode.CapturePoints.Count; i++)
                {
                    CaptureState c = _mode.CapturePoints[i];
                    // A contested point takes priority over ownership. Otherwise neutral points
                    // are light grey, the local team's are blue and the other team's are red. The
                    // letter comes from the index: point 0 is A, point 2 is C.
                    string color = c.Contested ? "#FFD94D"
                        : c.Owner == Teams.None ? "#E6EAF0"
                        : c.Owner == myTeam ? "#59A8FF" : "#FF5245";
                    _objectives.text += $"<color={color}>{(char)('A' + i)}</color>   ";
                }
            }

            // Both texts are cleared every frame, and only the practice branch below writes the
            // session text again.
            _yourTeam.text = "";
            _sessionCode.text = "";

            UpdateKillFeed();

            bool ended = _mode.State.Value == MatchState.Ended;
            bool warmup = _mode.State.Value == MatchState.Warmup;

            // Practice overwrites the timer and goal text set above, so this block must come after
            // them.
            if (_mode.Practice.Value)
            {
                _timer.text = "--:--";
                _goal.text = "SCHIESSSTAND";
                _sessionCode.text = "<color=#8F98A5>ESC · ZURÜCK ZUM MENÜ</color>";
            }

            _banner.gameObject.SetActive(ended || warmup);
            if (warmup)
            {
                // Rounded up so the banner reads 1 until warmup really ends; 0.2 seconds left
                // still shows 1.
                int readyIn = Mathf.CeilToInt(_mode.WarmupRemaining);
                _banner.text = $"MATCH BEGINNT IN\n<size=96>{readyIn}</size>\n<size=18>{_mode.ModeName} · Warten auf alle Spieler …</size>";
            }
            else if (ended)
            {
                int winner = _mode.Winner.Value;
                // The result is from the local view: a draw when the winner is None, otherwise the
                // winner is compared with myTeam, which is already mapped to 0 for a teamless
                // player.
                string result = winner == Teams.None ? "UNENTSCHIEDEN"
                    : winner == myTeam ? "SIEG" : "NIEDERLAGE";
                string by = winner == Teams.None ? ""
                    : $"\n<size=26><color={Teams.Hex(winner)}>{Teams.Name(winner)}</color> gewinnt</size>";
                _banner.text = $"{result}{by}\n<size=18>Neue Runde startet gleich …</size>";
            }

            // The scoreboard is forced on at match end and otherwise shows only while Tab is held.
            // It is guarded for when no keyboard is present.
            bool boardVisible = ended || (Keyboard.current != null && Keyboard.current.tabKey.isPressed);
            if (_scoreboard.activeSelf != boardVisible) _scoreboard.SetActive(boardVisible);
            // Rows are rebuilt only while the board is visible, so no strings are built when it is
            // hidden.
            if (boardVisible) UpdateScoreboard(myTeam, theirTeam);
        }

        private void OnKill(KillEvent e)
        {
            // Names are wrapped in team-colour tags here, so UpdateKillFeed only copies the stored
            // strings.
            string killer = $"<color={Teams.Hex(e.KillerTeam)}>{e.Killer}</color>";
            string victim = $"<color={Teams.Hex(e.VictimTeam)}>{e.Victim}</color>";
            string skull = e.Headshot ? "<color=#FFD84A>✦</color> " : "";
            _feed.Add(new FeedEntry
            {
                Killer = killer,
                Victim = skull + victim,
                Weapon = e.Weapon,
                Icon = Icons.ForSource(e.Weapon),
                Time = Time.time
            });
            // Removing one entry is enough because each call adds exactly one.
            if (_feed.Count > KillFeedLines) _feed.RemoveAt(0);
        }

        /// <summary>
        /// Creates a dark bar background, a coloured fill of zero width anchored to the
        /// background's left edge, and the score text to its right. Update later sets the returned
        /// fill's width through sizeDelta.x.
        /// </summary>
        private static Text ScoreRow(RectTransform parent, float y, Color color, out RectTransform bar)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            Image back = UiFactory.Image("BarBack", parent, topLeft, topLeft,
                new Vector2(84f, y - 4f), new Vector2(BarWidth, 18f), new Color(0f, 0f, 0f, 0.4f));
            bar = UiFactory.Image("Bar", back.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(0f, 18f), color.WithAlpha(0.85f)).rectTransform;
            Text score = UiFactory.Text("Score", parent, topLeft, topLeft,
                new Vector2(302f, y - 1f), new Vector2(50f, 22f), 18, TextAnchor.UpperLeft, FontStyle.Bold);
            score.color = color;
            return score;
        }

        private void UpdateKillFeed()
        {
            // Expired entries are removed first so the row mapping below sees only live ones.
            _feed.RemoveAll(f => Time.time - f.Time > KillFeedDuration);
            for (int i = 0; i < _feedRows.Length; i++)
            {
                (GameObject root, Text killer, Image icon, Text victim) row = _feedRows[i];
                // Row i shows the i-th newest entry. With 3 entries, rows 0, 1 and 2 show entries
                // 2, 1 and 0, and rows 3 and 4 are hidden.
                int entryIndex = _feed.Count - 1 - i;
                bool hasEntry = entryIndex >= 0;
                if (row.root.activeSelf != hasEntry) row.root.SetActive(hasEntry);
                if (!hasEntry)
                {
                    continue;
                }

                FeedEntry entry = _feed[entryIndex];
                bool hasIcon = entry.Icon != null;
                row.icon.enabled = hasIcon;
                row.icon.sprite = entry.Icon;
                // The weapon string is added as bracketed text only when no sprite was found and
                // the string is not empty.
                row.killer.text = hasIcon || string.IsNullOrEmpty(entry.Weapon)
                    ? entry.Killer : $"{entry.Killer}  <color=#9AA6B8>[{entry.Weapon}]</color>";
                row.victim.text = entry.Victim;

                // The killer's text starts at the row's left edge; the icon and the victim
                // follow its real width after layout.
                float killerWidth = row.killer.preferredWidth;
                // Positions follow the laid-out killer width. The victim moves a further 72 pixels
                // when an icon is shown, which leaves room for the 64-pixel-wide icon and a gap.
                row.icon.rectTransform.anchoredPosition = new Vector2(killerWidth + 8f, 0f);
                row.victim.rectTransform.anchoredPosition = new Vector2(killerWidth + 8f + (hasIcon ? 72f : 0f), 0f);
            }
        }

        private void UpdateScoreboard(int myTeam, int other)
        {
            _boardTitle.text = _mode.ModeName;
            _boardLeft.text = TeamColumn(myTeam);
            _boardRight.text = TeamColumn(other);
        }

        /// <summary>
        /// Collects the players on the given team, sorts them, and formats a header, a column
        /// legend and one fixed-width line per player.
        /// </summary>
        private string TeamColumn(int team)
        {
            List<PlayerNetwork> players = new List<PlayerNetwork>();
            foreach (PlayerNetwork pn in PlayerNetwork.All)
            {
                if (pn.Team.Value == team) players.Add(pn);
            }
            // Sorts by kills descending, then deaths ascending, so 10/4 comes before 10/6, which
            // comes before 8/1.
            players.Sort((a, b) => b.Kills.Value == a.Kills.Value
                ? a.Deaths.Value.CompareTo(b.Deaths.Value)
                : b.Kills.Value.CompareTo(a.Kills.Value));

            _sb.Clear();
            _sb.AppendLine($"<size=30><color={Teams.Hex(team)}>{Teams.Name(team)}</color>   {_mode.Score(team)}</size>");
            _sb.AppendLine("<color=#9AA6B8>LV  NAME                      E     T</color>");
            foreach (PlayerNetwork pn in players)
            {
                string name = pn.DisplayName;
                // Names are cut and padded to 22 characters so the kills and deaths columns line
                // up in the monospace font set in Build.
                if (name.Length > 22) name = name.Substring(0, 22);
                string line = $"<color=#9AA6B8>{pn.Level.Value,2}</color>  {name.PadRight(22)}{pn.Kills.Value,4}  {pn.Deaths.Value,4}";
                // The local player's own line is highlighted in orange.
                _sb.AppendLine(pn == PlayerNetwork.Local ? $"<color=#FFB45A>{line}</color>" : line);
            }
            return _sb.ToString();
        }

        private void Build()
        {
            Canvas canvas = UiFactory.Canvas("MatchHud Canvas", transform, 20);
            // The raycaster is disabled so the HUD never catches pointer clicks.
            canvas.GetComponent<GraphicRaycaster>().enabled = false;
            _root = canvas.gameObject;
            Transform parent = canvas.transform;

            Vector2 topCenter = new Vector2(0.5f, 1f);
            Vector2 topLeft = new Vector2(0f, 1f);

            // Score strip.
            RectTransform strip = UiFactory.Rect("Score", parent, topLeft, topLeft,
                new Vector2(36f, -30f), new Vector2(340f, 74f));
            _goal = UiFactory.Text("Goal", strip, topLeft, topLeft,
                Vector2.zero, new Vector2(340f, 18f), 13, TextAnchor.UpperLeft);
            Image timerBack = UiFactory.Image("TimerBack", strip, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -22f), new Vector2(76f, 48f), new Color(0f, 0f, 0f, 0.45f));
            _timer = UiFactory.Text("Timer", timerBack.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(76f, 48f), 22, TextAnchor.MiddleCenter);
            _scoreLeft = ScoreRow(strip, -22f, Friendly, out _barLeft);
            _scoreRight = ScoreRow(strip, -48f, Enemy, out _barRight);
            _yourTeam = UiFactory.Text("YourTeam", strip, topLeft, topLeft,
                new Vector2(0f, -76f), new Vector2(340f, 18f), 13, TextAnchor.UpperLeft);
            _sessionCode = UiFactory.Text("SessionCode", strip, topLeft, topLeft,
                new Vector2(0f, -80f), new Vector2(340f, 20f), 13, TextAnchor.UpperLeft);
            _objectives = UiFactory.Text("Objectives", parent, topCenter, topCenter,
                new Vector2(0f, -28f), new Vector2(400f, 40f), 30, TextAnchor.MiddleCenter);

            // Kill feed: one row per entry, each with a slot for its weapon's sprite
            // next to the names.
            Vector2 bottomLeft = Vector2.zero;
            const float RowHeight = 26f;
            // Rows stack upward from 96 pixels above the bottom edge, 26 pixels apart, with row 0
            // lowest.
            _feedRows = new (GameObject, Text, Image, Text)[KillFeedLines];
            for (int i = 0; i < KillFeedLines; i++)
            {
                RectTransform row = UiFactory.Rect("KillFeedRow" + i, parent, bottomLeft, bottomLeft,
                    new Vector2(36f, 96f + i * RowHeight), new Vector2(600f, RowHeight - 2f));
                Vector2 midLeft = new Vector2(0f, 0.5f);
                Text killerText = UiFactory.Text("Killer", row, midLeft, midLeft, Vector2.zero,
                    new Vector2(260f, 24f), 16, TextAnchor.MiddleLeft, FontStyle.Bold);
                Image icon = Icons.Create("Weapon", row, midLeft, midLeft, Vector2.zero,
                    new Vector2(64f, 22f), null);
                Text victimText = UiFactory.Text("Victim", row, midLeft, midLeft, Vector2.zero,
                    new Vector2(320f, 24f), 16, TextAnchor.MiddleLeft, FontStyle.Bold);
                _feedRows[i] = (row.gameObject, killerText, icon, victimText);
                // Rows start hidden; UpdateKillFeed turns them on as entries arrive.
                row.gameObject.SetActive(false);
            }

            // Warmup / result banner.
            Vector2 center = new Vector2(0.5f, 0.5f);
            _banner = UiFactory.Text("Banner", parent, center, center,
                new Vector2(0f, 260f), new Vector2(900f, 160f), 56, TextAnchor.MiddleCenter);
            _banner.gameObject.SetActive(false);

            // Hold-TAB / match-end scoreboard.
            Image boardImage = UiFactory.Image("Scoreboard", parent, center, center,
                new Vector2(0f, -20f), new Vector2(1100f, 520f), UiFactory.Panel);
            _scoreboard = boardImage.gameObject;
            RectTransform board = boardImage.rectTransform;
            UiFactory.Image("BoardAccent", board, topCenter, topCenter,
                Vector2.zero, new Vector2(1100f, 5f), UiFactory.Accent);
            _boardTitle = UiFactory.Text("BoardTitle", board, topCenter, topCenter,
                new Vector2(0f, -30f), new Vector2(1000f, 36f), 26, TextAnchor.MiddleCenter);
            _boardLeft = UiFactory.Text("BoardLeft", board, topLeft, topLeft,
                new Vector2(40f, -80f), new Vector2(500f, 420f), 20, TextAnchor.UpperLeft, FontStyle.Normal);
            _boardRight = UiFactory.Text("BoardRight", board, topLeft, topLeft,
                new Vector2(570f, -80f), new Vector2(500f, 420f), 20, TextAnchor.UpperLeft, FontStyle.Normal);
            // The ?? falls back to UiFactory.Font if the OS font call yields null.
            Font mono = Font.CreateDynamicFontFromOSFont("Consolas", 20) ?? UiFactory.Font;
            _boardLeft.font = _boardRight.font = mono;
            _scoreboard.SetActive(false);
        }
    }
}
