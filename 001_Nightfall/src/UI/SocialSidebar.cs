/*
 * Builds and maintains a collapsible social sidebar in the top-right corner. It shows the player's
 * profile, their lobby, a party page and a friends page, and ends with a settings, account and
 * sign-out footer. Build creates the panel and subscribes Rebuild to static change events from the
 * party, friends, account and progression services. Each Rebuild destroys every child of the
 * content rect and redraws it top-down, moving a shared y cursor downward through the section
 * builders. Button actions go through Run, which allows one async operation at a time, reports
 * progress and errors on a status line, and rebuilds when the operation finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nightfall.Accounts;
using Nightfall.Networking;
using Unity.Services.Friends.Models;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// Rechte Seitenleiste: Profil mit deinem Namen und Level, deine Lobby,
    /// Gruppe mit Leader und Freunde mit Online/Offline und Anfragen.
    /// Jederzeit einklappbar.
    public class SocialSidebar : MonoBehaviour
    {
        /// <summary>
        /// Alpha below 1 lets the scene show through the panel and its rows; the online and offline
        /// colours are used for the friend status dots and the greyed "free slot" text.
        /// </summary>
        private static readonly Color PanelColor = new Color(0.02f, 0.03f, 0.05f, 0.82f);
        private static readonly Color RowColor = new Color(0.06f, 0.07f, 0.09f, 0.92f);
        private static readonly Color OnlineColor = new Color(0.45f, 0.95f, 0.5f);
        private static readonly Color OfflineColor = new Color(0.4f, 0.43f, 0.48f);

        /// <summary>
        /// Selects whether the body below the tabs shows the party page or the friends page;
        /// Rebuild reads it to choose the builder.
        /// </summary>
        private enum Page { Party, Friends }

        /// <summary>
        /// Every horizontal size is derived from Width and Pad; for example, full-width elements
        /// are Width - 2 * Pad = 380 wide.
        /// </summary>
        private const float Width = 400f;
        private const float Pad = 10f;
        private const float RowHeight = 46f;
        private const float Gap = 5f;

        private RectTransform _panel;
        private RectTransform _content;
        private Color _accent;
        /// <summary>
        /// Accent colour as RRGGBB without a '#', inserted into rich-text color tags for the star,
        /// counters and highlighted names.
        /// </summary>
        private string _hex;
        private bool _expanded = true;
        private Page _page;
        /// <summary>
        /// Status message kept across rebuilds; the Text in _status is recreated on every expanded
        /// Rebuild and copies this value.
        /// </summary>
        private string _statusText = "";
        /// <summary>
        /// Set while a Run action is pending, so a second click cannot start another operation
        /// until the first one finishes.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// When true, the first free party slot is drawn as a name field with a send button instead
        /// of the "+" row.
        /// </summary>
        private bool _inviting;
        private InputField _inviteField;
        private InputField _addField;
        private Text _status;
        private UnityAction _openSettings, _openAccount, _signOut;
        /// <summary>
        /// Lobby player count seen on the last frame, or -1 when no spawned lobby exists; it starts
        /// at -1, so no extra rebuild happens while there is no lobby.
        /// </summary>
        private int _lastLobbyCount = -1;

        /// Baut die Seitenleiste rechts an `parent`.
        public static SocialSidebar Build(Transform parent, Color accent,
                                          UnityAction openSettings,
                                          UnityAction openAccount,
                                          UnityAction signOut)
        {
            // Anchored at the top-right corner with a fixed offset; the 100 height is only a
            // starting value, because the first Rebuild resizes the panel to its content.
            var anchor = new Vector2(1f, 1f);
            var panel = UiFactory.Image("SocialSidebar", parent, anchor, anchor,
                new Vector2(-40f, -110f), new Vector2(Width, 100f),
                PanelColor, true);
            var ui = panel.gameObject.AddComponent<SocialSidebar>();
            ui._panel = panel.rectTransform;
            ui._accent = accent;
            ui._hex = ColorUtility.ToHtmlStringRGB(accent);
            ui._openSettings = openSettings;
            ui._openAccount = openAccount;
            ui._signOut = signOut;

            // All rebuilt elements live under this stretched child, so Rebuild can clear them
            // without destroying the panel background or the component itself.
            ui._content = UiFactory.Rect("Content", panel.transform, Vector2.zero,
                                         Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(ui._content, 0f, 0f);

            // The events are static and outlive this component, so each subscription is removed
            // again in OnDestroy.
            PartyService.Changed += ui.Rebuild;
            FriendsHub.Changed += ui.Rebuild;
            FriendsHub.InviteReceived += ui.OnInvite;
            AccountService.Changed += ui.Rebuild;
            Progression.Changed += ui.Rebuild;
            // The first draw happens right here, because subscribing to the events does not
            // trigger one.
            ui.Rebuild();
            return ui;
        }

        /// <summary>
        /// Without these removals the static events would keep calling Rebuild and OnInvite on a
        /// destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            PartyService.Changed -= Rebuild;
            FriendsHub.Changed -= Rebuild;
            FriendsHub.InviteReceived -= OnInvite;
            AccountService.Changed -= Rebuild;
            Progression.Changed -= Rebuild;
        }

        /// Ein Eingabefeld der Seitenleiste hat Fokus.
        public bool IsTyping =>
            (_inviteField != null && _inviteField.isFocused) ||
            (_addField != null && _addField.isFocused);

        /// <summary>
        /// A new party invite opens the sidebar on the party page, so the accept and decline row is
        /// visible at once.
        /// </summary>
        private void OnInvite(PartyInvite invite)
        {
            _expanded = true;
            _page = Page.Party;
            Rebuild();
        }

        /// <summary>
        /// Lobby size is polled every frame rather than delivered as an event; a rebuild happens
        /// only when the count changes, including lobby spawn (-1 to n) and despawn (n to -1).
        /// </summary>
        private void Update()
        {
            int n = LobbyState.Instance != null && LobbyState.Instance.IsSpawned
                ? LobbyState.Instance.Players.Count : -1;
            if (n != _lastLobbyCount)
            {
                _lastLobbyCount = n;
                Rebuild();
            }
        }

        /// <summary>
        /// Recreates all content. The cursor y starts at -Pad, and each builder places its element
        /// at y and then subtracts the height it used. The final -y + Pad becomes the panel height.
        /// Collapsed example: the head row takes 58 + Gap 5, so y = -73 and the panel is 83 high.
        /// </summary>
        private void Rebuild()
        {
            // Unity's overloaded equality is true for a destroyed component, so late event
            // callbacks or a finished Run do nothing after destruction.
            if (this == null) return;
            // The input fields are destroyed below, so their typed text is saved here and passed
            // to the new fields, and typing survives any rebuild.
            string keepInvite = _inviteField != null ? _inviteField.text : "";
            string keepAdd = _addField != null ? _addField.text : "";

            // Iterates backwards by index so the child count it reads stays valid for each
            // remaining index during the loop.
            for (int i = _content.childCount - 1; i >= 0; i--)
                Destroy(_content.GetChild(i).gameObject);
            // The fields are cleared right away so IsTyping, SendInvite and AddFriend never read a
            // field from the old layout; only the builders that recreate one assign it again.
            _inviteField = _addField = null;

            float y = -Pad;
            BuildHead(ref y);
            if (_expanded)
            {
                BuildLobbyLine(ref y);
                BuildTabs(ref y);
                if (_page == Page.Party) BuildParty(ref y, keepInvite);
                else BuildFriends(ref y, keepAdd);

                // The status line is created only when the sidebar is expanded; when collapsed,
                // _status still points at the destroyed label, and Unity's null check in Fail and
                // Run makes them skip it.
                y -= 4f;
                _status = UiFactory.Text("Status", _content, TopLeft, TopLeft,
                    new Vector2(14f, y), new Vector2(Width - 2 * Pad, 34f),
                    13, TextAnchor.UpperLeft);
                _status.horizontalOverflow = HorizontalWrapMode.Wrap;
                _status.text = _statusText;
                y -= 34f;

                BuildFooter(ref y);
            }

            // The height is content height plus bottom padding; the width stays fixed.
            _panel.sizeDelta = new Vector2(Width, -y + Pad);
        }

        /// <summary>
        /// A fresh vector on each read, used as both anchor and pivot so positions are measured
        /// from the content's top-left corner.
        /// </summary>
        private static Vector2 TopLeft => new Vector2(0f, 1f);

        // --- Kopf: Profil --------------------------------------------------

        private void BuildHead(ref float y)
        {
            // The head row is always drawn, even when collapsed, because it holds the toggle
            // button; the true argument gives it the accent edge.
            RectTransform head = Row(ref y, 58f, null, true);
            Icons.Create("Rank", head, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(8f, 0f), new Vector2(44f, 44f), Icons.Rank(Progression.Level));
            Text name = UiFactory.Text("Name", head, new Vector2(0f, 0.5f),
                new Vector2(0f, 0f), new Vector2(62f, 1f), new Vector2(260f, 26f),
                20, TextAnchor.LowerLeft, FontStyle.Bold);
            // The accent star after the name marks the party leader.
            name.text = AccountService.DisplayName +
                        (PartyService.IsLeader ? $" <color=#{_hex}>★</color>" : "");
            Text sub = UiFactory.Text("Sub", head, new Vector2(0f, 0.5f),
                new Vector2(0f, 1f), new Vector2(62f, -1f), new Vector2(260f, 20f),
                13, TextAnchor.UpperLeft);
            // The full player name (the Name#1234 form, going by the prompts) is prefixed only
            // when present, giving for example "Nova#1234  ·  LEVEL 7", or just "LEVEL 7".
            string tag = string.IsNullOrEmpty(AccountService.FullPlayerName)
                ? "" : AccountService.FullPlayerName + "  ·  ";
            sub.text = $"{tag}LEVEL {Progression.Level}";
            sub.color = UiFactory.Muted;

            // Einklappen: oben rechts im Kopf.
            SmallButton(head, new Vector2(-Pad - 16f, 0f), new Vector2(36f, 36f),
                _expanded ? "▲" : "▼",
                () => { _expanded = !_expanded; Rebuild(); });
        }

        // --- Deine Lobby auf einen Blick ----------------------------------

        private void BuildLobbyLine(ref float y)
        {
            // The line is skipped completely and does not move y when there is no spawned lobby.
            LobbyState lobby = LobbyState.Instance;
            if (lobby == null || !lobby.IsSpawned) return;
            Text line = UiFactory.Text("Lobby", _content, TopLeft, TopLeft,
                new Vector2(14f, y), new Vector2(Width - 2 * Pad, 20f),
                14, TextAnchor.UpperLeft, FontStyle.Bold);
            // With no session code, the lobby is shown as local.
            string code = string.IsNullOrEmpty(SessionManager.SessionCode)
                ? "LOKAL" : SessionManager.SessionCode;
            line.text = $"LOBBY  <color=#{_hex}>{lobby.Players.Count}/" +
                        $"{lobby.RequiredPlayers.Value}</color>  ·  {code}";
            y -= 24f;
        }

        // --- Tabs ----------------------------------------------------------

        private void BuildTabs(ref float y)
        {
            // Two tabs share the inner width with a 6 gap: (400 - 20 - 6) / 2 = 187 each, so the
            // second tab starts at x = 10 + 187 + 6 = 203.
            float w = (Width - 2 * Pad - 6f) / 2f;
            // Counts pending friend requests and party invites for the tab badges: the friends tab
            // shows the number, the party tab only a dot.
            int pending = FriendsHub.Incoming.Count;
            int invites = FriendsHub.Invites.Count;
            Tab(new Vector2(Pad, y), w,
                invites > 0 ? $"GRUPPE  <color=#{_hex}>●</color>" : "GRUPPE",
                _page == Page.Party, () => { _page = Page.Party; Rebuild(); });
            Tab(new Vector2(Pad + w + 6f, y), w,
                pending > 0
                    ? $"FREUNDE  <color=#{_hex}>{pending}</color>"
                    : "FREUNDE",
                _page == Page.Friends, () => { _page = Page.Friends; Rebuild(); });
            y -= 40f;
        }

        /// <summary>
        /// Creates one tab button at a top-left position; clicking it runs the callback, which sets
        /// _page and rebuilds.
        /// </summary>
        private void Tab(Vector2 pos, float width, string label, bool active,
                         UnityAction onClick)
        {
            // The active tab gets a translucent accent fill and an accent underline along its
            // bottom edge; inactive tabs use the plain row colour and muted text.
            Image tab = UiFactory.Image("Tab", _content, TopLeft, TopLeft,
                pos, new Vector2(width, 34f),
                active ? new Color(_accent.r, _accent.g, _accent.b, 0.22f) : RowColor, true);
            tab.gameObject.AddComponent<Button>().onClick.AddListener(onClick);
            tab.gameObject.AddComponent<UiSoundHook>();
            if (active)
                UiFactory.Image("Line", tab.transform, new Vector2(0.5f, 0f),
                    new Vector2(0.5f, 0f), Vector2.zero, new Vector2(width, 2f), _accent);
            Text t = UiFactory.Text("Label", tab.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width, 34f),
                15, TextAnchor.MiddleCenter, FontStyle.Bold);
            t.text = label;
            t.color = active ? Color.white : UiFactory.Muted;
        }

        // --- Gruppen-Seite -------------------------------------------------

        private void BuildParty(ref float y, string keepInvite)
        {
            // Offene Einladungen ganz oben.
            foreach (var invite in FriendsHub.Invites.ToList())
            {
                // Each open invite gets its own highlighted row above the member list. The loop
                // runs over a ToList copy of the invites.
                RectTransform ir = Row(ref y, RowHeight, null, true);
                UiFactory.Text("Invite", ir, new Vector2(0f, 0.5f),
                    new Vector2(0f, 0.5f), new Vector2(14f, 0f),
                    new Vector2(240f, RowHeight), 15, TextAnchor.MiddleLeft,
                    FontStyle.Bold).text =
                    $"<color=#{_hex}>{invite.FromName}</color> lädt dich ein";
                // Copied into a local so each row's accept and decline lambdas keep their own
                // invite.
                var inv = invite;
                SmallButton(ir, new Vector2(-Pad - 52f, 0f), new Vector2(40f, 34f),
                    "✓", () => Run("TRETE GRUPPE BEI …",
                        () => FriendsHub.AcceptInviteAsync(inv), "Gruppe beigetreten."),
                    primary: true);
                SmallButton(ir, new Vector2(-Pad - 8f, 0f), new Vector2(40f, 34f),
                    "✕", () => FriendsHub.DeclineInvite(inv));
            }

            // Andere Mitglieder (ohne dich).
            var others = PartyService.Members.Where(m => !m.me).ToList();
            // Your own row always comes first and uses the account name and the service's leader
            // flag rather than the party member entry; members flagged as me are filtered out of
            // others for that reason.
            MemberRow(ref y, AccountService.DisplayName, PartyService.IsLeader, true);
            foreach (var m in others)
                MemberRow(ref y, m.name, m.leader, false);

            // Ein freier Platz öffnet per Klick das Einlade-Feld (Name#1234).
            // Freie Plätze zum Einladen gibt es nur für den Leader (bzw. solo) –
            // als Mitglied steht da „Freier Platz“ ohne Klick.
            bool canInvite = !PartyService.InParty || PartyService.IsLeader;
            // One slot is always counted for you; for example, MaxMembers 4 with one other member
            // leaves 2 free slots. A zero or negative result draws no slot rows.
            int freeSlots = PartyService.MaxMembers - (1 + others.Count);
            for (int i = 0; i < freeSlots; i++)
            {
                // Members who are not the leader get a non-clickable placeholder instead of an
                // invite row.
                if (!canInvite)
                {
                    RectTransform nr = Row(ref y, RowHeight, null);
                    Text ft = UiFactory.Text("Free", nr, new Vector2(0f, 0.5f),
                        new Vector2(0f, 0.5f), new Vector2(56f, 0f),
                        new Vector2(280f, RowHeight), 16, TextAnchor.MiddleLeft);
                    ft.text = "Freier Platz";
                    ft.color = OfflineColor;
                }
                else if (_inviting && i == 0)
                {
                    // Tipp-Feld statt freier Platz (Name#1234).
                    RectTransform ir = Row(ref y, RowHeight, null, false);
                    // Only the first free slot turns into the name field, and the text saved
                    // before the rebuild is put back into it.
                    _inviteField = UiFactory.Input("InviteName", ir,
                        new Vector2(0f, 0.5f), new Vector2(142f, 0f),
                        new Vector2(268f, 36f), "Name#1234", keepInvite, 25);
                    SmallButton(ir, new Vector2(-Pad - 38f, 0f),
                        new Vector2(88f, 36f), "SENDEN", SendInvite, primary: true);
                    // Focus is requested again on every rebuild, because the previous field
                    // instance was destroyed.
                    _inviteField.ActivateInputField();
                }
                else
                {
                    // Clicking a free slot only switches to the inviting state; the invite itself
                    // is sent by SendInvite.
                    RectTransform fr = Row(ref y, RowHeight,
                        () => { _inviting = true; Rebuild(); });
                    Text sign = UiFactory.Text("Plus", fr, new Vector2(0f, 0.5f),
                        new Vector2(0f, 0.5f), new Vector2(Pad, 0f), new Vector2(36f, 36f),
                        28, TextAnchor.MiddleCenter, FontStyle.Bold);
                    sign.text = "+";
                    sign.color = _accent;
                    Text invite = UiFactory.Text("Invite", fr, new Vector2(0f, 0.5f),
                        new Vector2(0f, 0.5f), new Vector2(56f, 0f),
                        new Vector2(280f, RowHeight), 17, TextAnchor.MiddleLeft,
                        FontStyle.Bold);
                    invite.text = "Einladen";
                    invite.color = UiFactory.Muted;
                }
            }

            // Drawn while the party service reports a matchmaking search.
            if (PartyService.IsSearching)
            {
                Text searching = UiFactory.Text("Searching", _content, TopLeft,
                    TopLeft, new Vector2(14f, y), new Vector2(Width - 2 * Pad, 20f),
                    14, TextAnchor.UpperLeft, FontStyle.Bold);
                searching.text = $"<color=#{_hex}>GRUPPE SUCHT EIN MATCH …</color>";
                y -= 22f;
            }

            // Leave appears only when you are in a party; the empty done text clears the status
            // once the party is left.
            if (PartyService.InParty)
            {
                // Anchored at the top centre, with y - 16 as its position, so the 32-high button
                // sits below the cursor before y moves by 38.
                Button leave = UiFactory.Button("Leave", _content, new Vector2(0.5f, 1f),
                    new Vector2(0f, y - 16f), new Vector2(Width - 2 * Pad, 32f),
                    "GRUPPE VERLASSEN",
                    () => Run("VERLASSE GRUPPE …", PartyService.LeaveAsync, ""));
                leave.GetComponentInChildren<Text>().fontSize = 14;
                y -= 38f;
            }
        }

        /// Eine Mitglieder-Zeile. Das Rang-Symbol zeigt dein eigenes Level;
        /// andere Mitglieder erscheinen gedämpft.
        private void MemberRow(ref float y, string name, bool leader, bool me)
        {
            // Only your own row gets the accent edge and an accent-coloured name.
            RectTransform r = Row(ref y, RowHeight, null, me);
            // Other members are always drawn with the level 1 rank icon at half opacity; only your
            // own row uses your real level.
            Icons.Create("Rank", r, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(Pad, 0f), new Vector2(36f, 36f),
                Icons.Rank(me ? Progression.Level : 1),
                new Color(1f, 1f, 1f, me ? 1f : 0.5f));
            Text t = UiFactory.Text("Name", r, new Vector2(0f, 0.5f),
                new Vector2(0f, 0.5f), new Vector2(56f, 0f),
                new Vector2(300f, RowHeight), 17, TextAnchor.MiddleLeft, FontStyle.Bold);
            t.text = (me ? $"<color=#{_hex}>{name}</color>" : name) +
                     (leader ? $"  <color=#{_hex}>★</color>" : "");
        }

        /// <summary>
        /// Reads the invite field, rejects names shorter than 3 characters with a status error, and
        /// otherwise runs the invite through FriendsHub.
        /// </summary>
        private void SendInvite()
        {
            string target = _inviteField != null ? _inviteField.text.Trim() : "";
            if (target.Length < 3)
            {
                Fail("Bitte den Spielernamen eingeben (z.B. Nova#1234).");
                return;
            }
            // Cleared before Run so the rebuild in Run's finally shows the "+" slot again instead
            // of the field.
            _inviting = false;
            // No done text is passed, so the status this lambda sets is kept after success; a
            // false result means a friend request went out and the party invite is sent once it is
            // accepted.
            Run("LADE " + target + " EIN …", async () =>
            {
                bool sent = await FriendsHub.InviteByNameAsync(target);
                _statusText = sent
                    ? "Einladung an " + target + " gesendet."
                    : "Freundschaftsanfrage an " + target + " gesendet – " +
                      "die Einladung folgt automatisch nach dem Annehmen.";
            });
        }

        // --- Freunde-Seite -------------------------------------------------

        private void BuildFriends(ref float y, string keepAdd)
        {
            // Until the friends service is ready, only a wrapped hint is shown and the method
            // returns, so no add field is created on that pass.
            if (!FriendsHub.Ready)
            {
                Text hint = UiFactory.Text("Hint", _content, TopLeft, TopLeft,
                    new Vector2(14f, y), new Vector2(Width - 2 * Pad, 40f),
                    14, TextAnchor.UpperLeft);
                hint.horizontalOverflow = HorizontalWrapMode.Wrap;
                hint.text = "Freunde werden geladen … (Falls das bleibt: " +
                            "„Friends“ im Unity Dashboard aktivieren.)";
                hint.color = UiFactory.Muted;
                y -= 44f;
                return;
            }

            // Hinzufügen per Name#1234.
            RectTransform addRow = Row(ref y, RowHeight, null);
            // The add row is always first; its text is restored from keepAdd like the invite
            // field.
            _addField = UiFactory.Input("AddName", addRow, new Vector2(0f, 0.5f),
                new Vector2(132f, 0f), new Vector2(248f, 36f), "Name#1234", keepAdd, 25);
            SmallButton(addRow, new Vector2(-Pad - 48f, 0f), new Vector2(108f, 36f),
                "HINZUFÜGEN", AddFriend, primary: true);

            // Eingehende Anfragen oben.
            foreach (Relationship pending in FriendsHub.Incoming)
            {
                RectTransform row = Row(ref y, RowHeight, null, true);
                Text label = UiFactory.Text("Request", row, new Vector2(0f, 0.5f),
                    new Vector2(0f, 0.5f), new Vector2(14f, 0f),
                    new Vector2(240f, RowHeight), 15, TextAnchor.MiddleLeft, FontStyle.Bold);
                label.text = FriendsHub.ShortName(pending.Member) +
                             " <color=#9AA6B8>möchte befreundet sein</color>";
                string id = pending.Member.Id;
                SmallButton(row, new Vector2(-Pad - 52f, 0f), new Vector2(40f, 34f), "✓",
                    () => Run("NEHME AN …", () => FriendsHub.AcceptAsync(id),
                        "Freund hinzugefügt."), primary: true);
                SmallButton(row, new Vector2(-Pad - 8f, 0f), new Vector2(40f, 34f), "✕",
                    () => Run("LEHNE AB …", () => FriendsHub.DeclineAsync(id), ""));
            }

            // Online friends come first, then alphabetical order by short name, limited to 8 rows;
            // further friends are not shown.
            var friendList = FriendsHub.Friends
                .OrderByDescending(f => FriendsHub.IsOnline(f.Member))
                .ThenBy(f => FriendsHub.ShortName(f.Member))
                .Take(8)
                .ToList();

            // The empty hint appears only when there are neither friends nor incoming requests, so
            // a pending request alone hides it.
            if (friendList.Count == 0 && FriendsHub.Incoming.Count == 0)
            {
                Text empty = UiFactory.Text("Empty", _content, TopLeft, TopLeft,
                    new Vector2(14f, y), new Vector2(Width - 2 * Pad, 36f),
                    14, TextAnchor.UpperLeft);
                empty.horizontalOverflow = HorizontalWrapMode.Wrap;
                empty.text = "Noch keine Freunde. Füge jemanden mit Name#1234 " +
                             "hinzu – dein eigener Name steht oben.";
                empty.color = UiFactory.Muted;
                y -= 38f;
            }

            foreach (var f in friendList)
            {
                // The online state decides both the dot colour and whether the invite button can
                // appear.
                bool online = FriendsHub.IsOnline(f.Member);
                RectTransform row = Row(ref y, RowHeight, null);
                UiFactory.Image("Dot", row, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(14f, 0f), new Vector2(10f, 10f),
                    online ? OnlineColor : OfflineColor);
                Text name = UiFactory.Text("Name", row, new Vector2(0f, 0.5f),
                    new Vector2(0f, 0.5f), new Vector2(34f, 0f),
                    new Vector2(220f, RowHeight), 16, TextAnchor.MiddleLeft, FontStyle.Bold);
                name.text = FriendsHub.ShortName(f.Member) +
                            $"  <size=12><color=#9AA6B8>{(online ? "Online" : "Offline")}</color></size>";

                string id = f.Member.Id;
                string display = FriendsHub.ShortName(f.Member);
                // Inviting needs an online friend, either no party or leadership of it, and a
                // member count below MaxMembers, the same leader rule as the free slots.
                if (online && (!PartyService.InParty || PartyService.IsLeader) &&
                    PartyService.MemberCount < PartyService.MaxMembers)
                {
                    SmallButton(row, new Vector2(-Pad - 64f, 0f), new Vector2(84f, 32f),
                        "EINLADEN",
                        () => Run("LADE " + display + " EIN …",
                            () => FriendsHub.InviteToPartyAsync(id),
                            "Einladung an " + display + " gesendet."),
                        primary: true);
                }
                // Every friend row gets a remove button; the member id and display name are
                // captured per row so each lambda acts on its own friend.
                SmallButton(row, new Vector2(-Pad - 6f, 0f), new Vector2(32f, 32f), "✕",
                    () => Run("ENTFERNE …", () => FriendsHub.RemoveAsync(id),
                        display + " entfernt."));
            }

            // Gesendete Anfragen zum Abbrechen.
            foreach (Relationship pending in FriendsHub.Outgoing)
            {
                RectTransform row = Row(ref y, 36f, null);
                Text t = UiFactory.Text("Outgoing", row, new Vector2(0f, 0.5f),
                    new Vector2(0f, 0.5f), new Vector2(14f, 0f),
                    new Vector2(280f, 36f), 14, TextAnchor.MiddleLeft);
                t.text = FriendsHub.ShortName(pending.Member) +
                         " <color=#9AA6B8>· Anfrage ausstehend</color>";
                string id = pending.Member.Id;
                SmallButton(row, new Vector2(-Pad - 6f, 0f), new Vector2(30f, 28f), "✕",
                    () => Run("BRECHE AB …", () => FriendsHub.CancelRequestAsync(id), ""));
            }
        }

        /// <summary>
        /// Sends a friend request to the typed name, which must contain '#'; anything else is
        /// rejected with a status error before any request is made.
        /// </summary>
        private void AddFriend()
        {
            string name = _addField != null ? _addField.text.Trim() : "";
            if (!name.Contains("#"))
            {
                Fail("Bitte den vollen Namen mit Kürzel eingeben, z.B. Nova#1234.");
                return;
            }
            Run($"SENDE ANFRAGE AN {name} …", () => FriendsHub.AddByNameAsync(name),
                $"Anfrage an {name} gesendet.");
        }

        // --- Footer: Einstellungen · Konto · Abmelden ----------------------

        private void BuildFooter(ref float y)
        {
            // Three equal buttons with two 6 gaps: (380 - 12) / 3 ≈ 122.67 wide each. The x values
            // are the slot centres, Pad + w × 0.5, 1.5 or 2.5, plus the gaps before that slot.
            const int n = 3;
            float w = (Width - 2 * Pad - (n - 1) * 6f) / n;
            FooterButton(new Vector2(Pad + w * 0.5f, y - 16f), w, "EINSTELLUNGEN",
                _openSettings);
            FooterButton(new Vector2(Pad + w * 1.5f + 6f, y - 16f), w, "KONTO",
                _openAccount);
            FooterButton(new Vector2(Pad + w * 2.5f + 12f, y - 16f), w, "ABMELDEN",
                _signOut);
            y -= 38f;
        }

        /// <summary>
        /// Creates one footer button with 13-point text; a null action is replaced by an empty
        /// lambda, so a missing callback gives a button that does nothing.
        /// </summary>
        private void FooterButton(Vector2 pos, float width, string label,
                                  UnityAction action)
        {
            Button b = UiFactory.Button(label, _content, TopLeft, pos,
                new Vector2(width, 32f), label, action ?? (() => { }));
            b.GetComponentInChildren<Text>().fontSize = 13;
        }

        // --- Bausteine -----------------------------------------------------

        private RectTransform Row(ref float y, float height, System.Action onClick,
                                  bool edge = false)
        {
            // Rows are full width and placed at the cursor from the content's top-left corner; the
            // last argument to the image depends on whether the row is clickable.
            Image back = UiFactory.Image("Row", _content, TopLeft, TopLeft,
                new Vector2(Pad, y), new Vector2(Width - 2 * Pad, height),
                RowColor, onClick != null);
            // The optional 3-wide accent bar on the left edge marks highlighted rows: the head,
            // your own member row, invites and incoming requests.
            if (edge)
                UiFactory.Image("Edge", back.transform, new Vector2(0f, 0.5f),
                    new Vector2(0f, 0.5f), Vector2.zero, new Vector2(3f, height), _accent);
            if (onClick != null)
            {
                var btn = back.gameObject.AddComponent<Button>();
                var colors = btn.colors;
                // A tint above 1 brightens the row background on hover rather than darkening it.
                colors.highlightedColor = new Color(1.3f, 1.3f, 1.3f, 1f);
                btn.colors = colors;
                btn.onClick.AddListener(() => onClick());
                back.gameObject.AddComponent<UiSoundHook>();
            }
            // Every row advances the cursor by its height plus the shared gap, so rows never
            // overlap.
            y -= height + Gap;
            return back.rectTransform;
        }

        /// <summary>
        /// Places a button relative to the right-middle of a row, so positions are offsets from the
        /// row's right edge, and sets its text to 13 points.
        /// </summary>
        private static Button SmallButton(RectTransform row, Vector2 posFromRight,
                                          Vector2 size, string label, UnityAction onClick,
                                          bool primary = false)
        {
            Button b = UiFactory.Button(label, row, new Vector2(1f, 0.5f), posFromRight,
                size, label, onClick, primary);
            b.GetComponentInChildren<Text>().fontSize = 13;
            return b;
        }

        /// <summary>
        /// Shows an error in the status line at once, without a rebuild, so the typed input stays
        /// unchanged.
        /// </summary>
        private void Fail(string message)
        {
            UiSounds.Error();
            _statusText = $"<color=#FF8A70>{message}</color>";
            // The live label is updated only if it still exists; otherwise the next expanded
            // Rebuild shows the stored text.
            if (_status != null) _status.text = _statusText;
        }

        // --- Aktionen ------------------------------------------------------

        private async void Run(string busyText, Func<Task> action, string done = null)
        {
            // A click during a pending action is dropped silently, not queued.
            if (_busy) return;
            _busy = true;
            // The busy text is shown at once; the rebuild comes only after the action completes.
            _statusText = busyText;
            if (_status != null) _status.text = busyText;
            try
            {
                // Run is async void, so its callers do not wait for it; every failure is caught
                // below and shown in the status line instead of escaping.
                await action();
                // A null done keeps whatever status the action set, while an empty string clears
                // the line.
                if (done != null) _statusText = done;
                UiSounds.Click();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Nightfall] Seitenleiste: {e}");
                UiSounds.Error();
                // Argument and invalid-operation exceptions show their message as is; other
                // exceptions get a "failed" prefix. All are logged with full details.
                _statusText = $"<color=#FF8A70>" +
                    (e is ArgumentException || e is InvalidOperationException
                        ? e.Message : "Fehlgeschlagen: " + e.Message) + "</color>";
            }
            finally
            {
                // Cleared in finally so a failed action does not leave the sidebar locked.
                _busy = false;
                // The component may have been destroyed during the await, so the redraw is skipped
                // in that case.
                if (this != null) Rebuild();
            }
        }
    }
}
