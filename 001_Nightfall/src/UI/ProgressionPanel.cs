/*
 * Builds and maintains a level-progression screen: a title and scroll hint created once, plus a
 * header (rank, level, XP bar, account name, combat stat cards) and a horizontally scrolling
 * roadmap of level nodes with their unlock cards. Build creates the component, builds the fixed
 * frame, fills it once through Refresh and then subscribes Refresh to Progression.Changed;
 * OnDestroy removes that subscription. Each Refresh throws away every child of the header and
 * roadmap content and recreates them from Progression's current level, progress, stats and unlock
 * lists, then scrolls the roadmap toward the current level. Weapon unlocks take their shown name
 * from the WeaponCatalog loaded at build time.
 */
using System.Collections.Generic;
using Nightfall.Accounts;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Battle-pass style progression screen: horizontal roadmap of all 55
    /// levels, current rank, account identity and combat statistics.
    /// Rebuilds its dynamic content whenever the progress changes.
    /// </summary>
    public class ProgressionPanel : MonoBehaviour
    {
        private static readonly Color Muted = new(0.62f, 0.66f, 0.70f, 1f);
        private static readonly Color Card = new(0.05f, 0.06f, 0.07f, 0.86f);
        /// <summary>
        /// Horizontal distance in pixels between two level nodes; it also sets the content width
        /// and the auto-scroll target, so all three stay in step when it changes.
        /// </summary>
        private const float NodeSpacing = 168f;

        private RectTransform _root;
        /// <summary>
        /// _content and _header are the only containers whose children Refresh destroys and
        /// rebuilds; everything else under _root is created once.
        /// </summary>
        private RectTransform _content;
        private RectTransform _header;
        private ScrollRect _scroll;
        private WeaponCatalog _catalog;

        public static GameObject Build(Transform parent)
        {
            // Created with zero anchors and size, then stretched so the panel fills its parent.
            RectTransform root = UiFactory.Rect("Progression", parent, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(root);
            ProgressionPanel panel = root.gameObject.AddComponent<ProgressionPanel>();
            panel._root = root;
            panel._catalog = WeaponCatalog.Load();
            panel.BuildStatic();
            panel.Refresh();
            // Subscribed only after the first Refresh; since the event is static, OnDestroy must
            // remove the handler or the event keeps calling a destroyed component.
            Progression.Changed += panel.Refresh;
            return root.gameObject;
        }

        private void OnDestroy()
        {
            Progression.Changed -= Refresh;
        }

        /// <summary>Static headings and the scrolling roadmap frame, built once.</summary>
        private void BuildStatic()
        {
            Vector2 top = new(0f, 1f);

            // Dynamic content lives in the roadmap and the level header, both
            // rebuilt from the current progression — everything else stays.
            UiFactory.Text("Title", _root, top, top, new Vector2(90f, -128f), new Vector2(700f, 56f), 44, TextAnchor.UpperLeft, FontStyle.Bold).text = "FORTSCHRITT";

            // Stretched with no horizontal padding, so header elements positioned from the
            // top-left line up with the title on _root.
            _header = UiFactory.Rect("Header", _root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(_header, padX: 0f);

            // Horizontal scrolling roadmap.
            Image track = UiFactory.Image("Roadmap", _root, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 120f), new Vector2(0f, 470f), new Color(0f, 0f, 0f, 0.35f), raycast: true);
            RectTransform trackRT = track.rectTransform;
            // The image's initial anchors are replaced here: it spans the full width along the
            // bottom edge, from 120 to 590 pixels above it, giving a strip 470 tall.
            trackRT.anchorMin = new Vector2(0f, 0f);
            trackRT.anchorMax = new Vector2(1f, 0f);
            trackRT.offsetMin = new Vector2(0f, 120f);
            trackRT.offsetMax = new Vector2(0f, 590f);
            // RectMask2D clips nodes scrolled outside the strip; the image was created with
            // raycast enabled so it receives the drag and scroll-wheel events the ScrollRect
            // needs.
            track.gameObject.AddComponent<RectMask2D>();

            // Width is 100 pixels of padding, one spacing per level, then another 100; the lines
            // below pin it to the left edge and make it as tall as the track (height delta 0).
            _content = UiFactory.Rect("Content", trackRT, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(100f + Progression.MaxLevel * NodeSpacing + 100f, 470f));
            _content.anchorMin = new Vector2(0f, 0f);
            _content.anchorMax = new Vector2(0f, 1f);
            _content.sizeDelta = new Vector2(100f + Progression.MaxLevel * NodeSpacing + 100f, 0f);

            _scroll = track.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            // The masked track is both the viewport and the object carrying the ScrollRect.
            _scroll.viewport = trackRT;
            _scroll.horizontal = true;
            _scroll.vertical = false;
            // Clamped keeps the content from being dragged past its padded ends; scrolling is
            // horizontal only.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 60f;
            _scroll.inertia = true;

            Text hint = UiFactory.Text("Hint", _root, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-90f, 92f), new Vector2(600f, 22f), 14, TextAnchor.LowerRight);
            hint.text = "Mausrad oder Ziehen: Roadmap scrollen";
            hint.color = Muted;
        }

        private void Refresh()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // Changed event arriving after destruction returns here.
            if (this == null) return;

            // Everything that changes is rebuilt; static chrome stays.
            for (int i = _header.childCount - 1; i >= 0; i--)
            {
                // Destroy takes effect at the end of the frame, so the old children still exist
                // alongside the new ones until then.
                Destroy(_header.GetChild(i).gameObject);
            }
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Destroy(_content.GetChild(i).gameObject);
            }

            BuildHeader();
            BuildTrack();

            // Auto-center on the current level.
            float target = (Progression.Level - 1) * NodeSpacing - 500f;
            // The scrollable range is taken as content width minus 1700; the floor of 1 prevents
            // division by zero or a negative divisor. With 55 levels the width is 9440, so max is
            // 7740 and level 10 scrolls to about 0.13.
            float max = Mathf.Max(1f, _content.sizeDelta.x - 1700f);
            _scroll.horizontalNormalizedPosition = Mathf.Clamp01(target / max);
        }

        private void BuildHeader()
        {
            Vector2 top = new(0f, 1f);
            // Header values come from Progression.Profile, while the roadmap uses
            // Progression.Level.
            ProfileData profile = Progression.Profile;

            string accent = ColorUtility.ToHtmlStringRGB(UiFactory.Accent);

            // Current rank badge + level.
            Icons.Create("Rank", _header, top, top, new Vector2(84f, -188f), new Vector2(84f, 84f), Icons.Rank(profile.level));

            Text levelText = UiFactory.Text("Level", _header, top, top, new Vector2(176f, -192f), new Vector2(500f, 70f), 52, TextAnchor.UpperLeft, FontStyle.Bold);
            // Rich text: a small grey "LEVEL" prefix followed by the number in the accent colour.
            levelText.text = $"<size=20><color=#{ColorUtility.ToHtmlStringRGB(Muted)}>LEVEL</color></size> <color=#{accent}>{profile.level}</color>";

            Text rank = UiFactory.Text("RankName", _header, top, top, new Vector2(178f, -250f), new Vector2(300f, 24f), 17, TextAnchor.UpperLeft, FontStyle.Bold);
            rank.text = Progression.RankName(profile.level).ToUpperInvariant();
            rank.color = UiFactory.Accent;

            Text account = UiFactory.Text("Account", _header, top, top, new Vector2(400f, -206f), new Vector2(340f, 40f), 18, TextAnchor.UpperLeft, FontStyle.Bold);
            // Guests get a grey "(Gast)" suffix after their name; other account states show the
            // name alone.
            account.text = AccountService.DisplayName.ToUpperInvariant() + (AccountService.State == AccountService.AccountState.Guest ? "  <color=#9AA6B8>(Gast)</color>" : "");

            // XP bar to the next level.
            int needed = Progression.XpToNext(profile.level);
            Image barBack = UiFactory.Image("XpBack", _header, top, top, new Vector2(92f, -280f), new Vector2(560f, 6f), new Color(1f, 1f, 1f, 0.12f));
            // Fill width scales the 560-pixel bar by LevelProgress, e.g. 0.25 gives 140 pixels; it
            // is a child of the back bar and anchored to its left edge.
            UiFactory.Image("XpFill", barBack.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(560f * Progression.LevelProgress, 6f), UiFactory.Accent);

            Text xp = UiFactory.Text("Xp", _header, top, top, new Vector2(92f, -294f), new Vector2(560f, 22f), 15, TextAnchor.UpperLeft);
            // At or above MaxLevel the bar text shows only total XP; otherwise current XP, XP
            // needed for the next level and the total.
            xp.text = profile.level >= Progression.MaxLevel
                ? $"HÖCHSTES LEVEL  ·  {profile.totalXp:N0} XP gesamt"
                : $"{profile.xp:N0} / {needed:N0} XP bis Level {profile.level + 1}  ·  {profile.totalXp:N0} XP gesamt";
            xp.color = Muted;

            // Stat cards, right side.
            StatsData s = Progression.Stats;
            // With zero deaths the ratio falls back to the kill count, avoiding a division by
            // zero; 12 kills and 5 deaths give "2.40".
            float kd = s.deaths > 0 ? (float)s.kills / s.deaths : s.kills;
            var stats = new (string label, string value)[]
            {
                ("ELIMINIERUNGEN", s.kills.ToString("N0")),
                ("TODE", s.deaths.ToString("N0")),
                ("K/D", kd.ToString("0.00")),
                ("ASSISTS", s.assists.ToString("N0")),
                ("KOPFSCHÜSSE", s.headshots.ToString("N0")),
                ("MATCHES", s.matches.ToString("N0")),
                ("SIEGE", s.wins.ToString("N0")),
            };

            for (int i = 0; i < stats.Length; i++)
            {
                // Cards are 144 wide on a 152 step, leaving 8-pixel gaps; the seventh card starts
                // at 760 + 6 × 152 = 1672.
                float x = 760f + i * 152f;
                Image card = UiFactory.Image("Stat" + i, _header, top, top, new Vector2(x, -196f), new Vector2(144f, 96f), Card);
                Text value = UiFactory.Text("Value", card.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(14f, -14f), new Vector2(120f, 40f), 30, TextAnchor.UpperLeft, FontStyle.Bold);
                value.text = stats[i].value;

                Text label = UiFactory.Text("Label", card.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(14f, 12f), new Vector2(130f, 20f), 12, TextAnchor.LowerLeft, FontStyle.Bold);
                label.text = stats[i].label;
                label.color = Muted;
            }
        }

        private void BuildTrack()
        {
            int level = Progression.Level;
            Vector2 left = new(0f, 0.5f);
            float leftPad = 100f;
            // Fixed at 54 spacings past the left pad (x = 9172), the position of node 55,
            // independent of MaxLevel.
            float rightPad = leftPad + 54 * NodeSpacing;

            // Track line — unreached part dim, reached part in the accent colour.
            UiFactory.Image("Track", _content, left, left, new Vector2(leftPad, 160f), new Vector2(rightPad - leftPad, 3f), new Color(1f, 1f, 1f, 0.15f));
            // Level 3 with progress 0.5 fills 2.5 × 168 = 420 pixels, halfway from node 3 to node
            // 4; at MaxLevel progress is ignored so the fill ends on the last node.
            float reachedWidth = ((level - 1) + (level < Progression.MaxLevel ? Progression.LevelProgress : 0f)) * NodeSpacing;
            UiFactory.Image("TrackFill", _content, left, left, new Vector2(leftPad, 160f), new Vector2(reachedWidth, 3f), UiFactory.Accent);

            for (int nodeLevel = 1; nodeLevel <= Progression.MaxLevel; nodeLevel++)
            {
                float x = leftPad + (nodeLevel - 1) * NodeSpacing;
                List<Unlock> unlocks = Progression.UnlocksAt(nodeLevel);
                bool reached = nodeLevel <= level;
                bool current = nodeLevel == level;
                // Milestones are level 1, every multiple of 5, and any level with at least one
                // unlock; they get a larger node and a level number.
                bool milestone = unlocks.Count > 0 || nodeLevel % 5 == 0 || nodeLevel == 1;

                // Node.
                float nodeSize = current ? 46f : (milestone ? 36f : 18f);
                // Node size is 46 for the current level, 36 for milestones and 18 otherwise;
                // reached nodes use the accent colour.
                Image node = UiFactory.Image("Node" + nodeLevel, _content, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 160f), new Vector2(nodeSize, nodeSize), reached ? UiFactory.Accent : new Color(0.16f, 0.18f, 0.21f, 1f));
                // The 45° rotation turns the square into a diamond.
                node.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                if (current)
                {
                    // Ring is 14 pixels larger than the node in accent colour at 30% alpha; as a
                    // child it shares the node's rotation.
                    Image ring = UiFactory.Image("Ring", node.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(nodeSize + 14f, nodeSize + 14f), new Color(UiFactory.Accent.r, UiFactory.Accent.g, UiFactory.Accent.b, 0.30f));
                    ring.transform.SetAsFirstSibling();
                }

                // Level number / rank emblem for milestones.
                if (nodeLevel % 5 == 1)
                {
                    // Rank emblem above the milestone tier, dimmer if not reached yet.
                    Image rankIcon = Icons.Create("RankIcon", _content, new Vector2(0f, 0.5f), new Vector2(0.5f, 0f), new Vector2(x, 186f), new Vector2(46f, 46f), Icons.Rank(nodeLevel));
                    // Emblems go on levels 1, 6, 11, … (nodeLevel % 5 == 1), above the node;
                    // unreached ones are drawn at 45% alpha.
                    if (nodeLevel > level) rankIcon.color = new Color(1f, 1f, 1f, 0.45f);
                }

                if (milestone)
                {
                    // Centred on the node, so the number sits on the diamond; the current level's
                    // number is larger.
                    Text lvl = UiFactory.Text("Level", _content, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 160f), new Vector2(60f, 30f), current ? 20 : 15, TextAnchor.MiddleCenter, FontStyle.Bold);
                    lvl.text = nodeLevel.ToString();
                    // Dark text on reached accent-coloured nodes, white on unreached dark ones.
                    lvl.color = reached ? new Color(0.08f, 0.06f, 0.04f) : Color.white;
                }

                // Unlocks below the node.
                for (int u = 0; u < unlocks.Count; u++)
                {
                    Unlock unlock = unlocks[u];
                    // Cards stack downward below the node's line at y 160: the first at 122, the
                    // second at 64, each 52 tall with a 6-pixel gap.
                    float y = 122f - u * 58f;
                    Image card = UiFactory.Image("Unlock", _content, new Vector2(0f, 0.5f), new Vector2(0.5f, 1f), new Vector2(x, y), new Vector2(156f, 52f), Card);
                    if (reached)
                    {
                        UiFactory.Image("Edge", card.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(156f, 2f), UiFactory.Accent);
                    }

                    Text kind = UiFactory.Text("Kind", card.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -6f), new Vector2(140f, 14f), 11, TextAnchor.UpperLeft, FontStyle.Bold);
                    // Upcoming unlocks get a "BALD" suffix on their kind line.
                    kind.text = unlock.Upcoming ? unlock.KindName + "  ·  BALD" : unlock.KindName;
                    kind.color = reached ? UiFactory.Accent : Muted;

                    Text name = UiFactory.Text("Name", card.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(10f, 5f), new Vector2(140f, 30f), 14, TextAnchor.LowerLeft, FontStyle.Bold);
                    name.horizontalOverflow = HorizontalWrapMode.Wrap;
                    name.text = DisplayName(unlock);
                    // Upcoming names are dimmest (40% alpha), unreached ones 75%, reached ones
                    // full white.
                    name.color = unlock.Upcoming ? new Color(1f, 1f, 1f, 0.40f) : (reached ? Color.white : new Color(1f, 1f, 1f, 0.75f));
                }
            }
        }

        private string DisplayName(Unlock unlock)
        {
            // Weapon unlocks use the catalog's display name; any other kind, a missing catalog or
            // an unknown weapon id falls back to unlock.Name.
            if (unlock.Kind == UnlockKind.Weapon && _catalog != null)
            {
                WeaponData weapon = _catalog.Get(unlock.WeaponId);
                if (weapon != null) return weapon.displayName;
            }
            return unlock.Name;
        }
    }
}
