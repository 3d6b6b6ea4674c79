/*
 * Builds the whole main menu UI in code when Start runs, then drives it every frame from Update: a
 * start screen, an account sign-in panel, a tabbed header, and a play area. The play area shows
 * either the connect panel or the lobby panel, depending on whether a spawned LobbyState exists on
 * a listening NetworkManager. Most connect actions pass through BeginConnect, which sets _busy and
 * disables the connect buttons, and then through AwaitLobby, which Update polls via WaitForLobby
 * until the lobby appears, the connection drops or the timeout passes; Fail restores the buttons
 * and leaves the session. Static events from AccountService, Progression and PartyService are
 * subscribed in Start and removed in OnDestroy, and the lobby's MatchStarting handler moves
 * whenever the current LobbyState instance changes. Settings, progress and loadout pages are
 * destroyed and rebuilt on every ShowTab call rather than kept hidden.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nightfall.Accounts;
using Nightfall.Content;
using Nightfall.Game;
using Nightfall.Networking;
using Unity.Collections;
using Unity.Services.Multiplayer;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Main menu: start screen, header with tabs (PLAY / LOADOUT / OPERATOR / PROGRESS / SETTINGS),
    /// and the play screen with matchmaking and private lobbies.
    /// Keyboard/controller: Q/E (LB/RB) switch tabs, Start advances, South selects, East goes back.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>Only lives in the menu scene; reset on load so a fresh "Play in Editor" shows the start screen again.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs when the runtime starts up, so each play session begins with the start screen
            // unseen even if static state survived from an earlier session.
            _startScreenSeen = false;
        }

        /// <summary>
        /// Supplies the accent colour and the subtitle and name texts on the start screen and
        /// header; when null, UiFactory.Accent is used, the start subtitle is empty, and the header
        /// shows only "PROJEKT".
        /// </summary>
        [SerializeField] private SeasonDefinition season;
        /// <summary>
        /// The first entry is the fallback for Map outside a lobby; the whole array is also handed
        /// to LoadingScreen.KnownMaps and MotdPanel.ShowOnce.
        /// </summary>
        [SerializeField] private MapDefinition[] maps;

        /// <summary>
        /// Enum values double as indices into TabNames, _tabLabels and _tabRects, so the order here
        /// must match the order of TabNames.
        /// </summary>
        private enum Tab
        {
            Play,
            Loadout,
            Operator,
            Progress,
            Settings
        }

        /// <summary>
        /// The length of this array sets how many tab buttons BuildHeader creates and the modulus
        /// for Q/E wrapping, and each label's character count sets its button width.
        /// </summary>
        private static readonly string[] TabNames =
            { "SPIELEN", "LOADOUT", "OPERATOR", "FORTSCHRITT", "EINSTELLUNGEN" };

        private const string Version = "PRE-ALPHA 0.3";
        private const string NamePrefKey = "nightfall.playerName";
        /// <summary>
        /// Seconds, measured with Time.time from AwaitLobby, that WaitForLobby allows before it
        /// fails with the timeout message.
        /// </summary>
        private const float ConnectTimeout = 25f;

        /// <summary>Remembers across scene reloads whether the start screen was already shown.</summary>
        private static bool _startScreenSeen;

        /// <summary>
        /// Lets code that adds this component at runtime provide what the serialized fields would.
        /// Build bakes the season accent and texts into the UI once, so this must run before Start
        /// to affect them; Map reads maps on every access.
        /// </summary>
        public void Configure(SeasonDefinition seasonDefinition, MapDefinition[] mapDefinitions)
        {
            season = seasonDefinition;
            maps = mapDefinitions;
        }

        private Tab _tab = Tab.Play;
        /// <summary>
        /// Starts true so that Update takes the start-screen branch until EnterMenu or ShowAccount
        /// clears it.
        /// </summary>
        private bool _onStartScreen = true;

        private Transform _root;
        private GameObject _start, _header;
        private GameObject _multiplayer, _lobby, _operator, _settings, _loadout, _progress, _partyWidget;
        private AccountPanel _accountPanel;
        private SocialSidebar _sidebar;
        /// <summary>
        /// Set by the sidebar's account action and passed to SettingsPanel.Build as its last
        /// argument; ShowTab clears it right after that one build.
        /// </summary>
        private bool _settingsAccount;
        /// <summary>
        /// True only while TryResumeAsync is pending; it keeps RefreshIdentity from switching to
        /// the account screen and makes ShowAccount show the resuming state.
        /// </summary>
        private bool _resuming;
        private Text _levelText, _accountText;
        private Image _rankIcon;
        private RectTransform _levelFill;
        private Text _startPrompt, _toast;
        private Text _playerName, _partyText;
        private Text[] _tabLabels;
        private RectTransform[] _tabRects;
        private RectTransform _tabIndicator;
        private Text _startTitle;
        /// <summary>
        /// Unscaled time at which the start screen was last shown; Update fades the title in over
        /// 1.2 seconds from this point.
        /// </summary>
        private float _startShownAt;

        /// <summary>
        /// Seconds left on the toast. Alpha is the timer clamped to 0..1, so a 5 second toast stays
        /// fully visible for 4 seconds and fades over the last second (0.5 s left gives alpha 0.5).
        /// </summary>
        private float _toastTimer;
        private InputField _nameField, _codeField;
        private Text _mpStatus;
        private Button[] _mpButtons;
        private Text _lobbyCode, _lobbyPlayers, _lobbyPlayers2, _lobbyStatus, _quickLabel;
        private Button[] _voteButtons;
        private Text[] _voteLabels;
        /// <summary>
        /// Shared by UpdateLobby and UpdatePartyWidget; each of them clears it before building its
        /// text.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// Non-null only while a matchmaking search runs. Matchmake uses it as a toggle to cancel,
        /// and Update uses it to show the elapsed search time.
        /// </summary>
        private CancellationTokenSource _search;
        private float _searchStart;
        /// <summary>
        /// The LobbyState whose MatchStarting event currently points at OnMatchStarting, kept so
        /// the handler can be removed when the lobby changes or the menu is destroyed.
        /// </summary>
        private LobbyState _subscribedLobby;

        private RawImage _lobbyMapImage;
        private Text _lobbyMapTitle, _lobbyMapMode;


        /// <summary>
        /// True only when a NetworkManager is listening and the LobbyState singleton is spawned. A
        /// LobbyState that exists but has not spawned yet still counts as not in a lobby, which is
        /// exactly the condition WaitForLobby polls for.
        /// </summary>
        private static bool InLobby
        {
            get
            {
                var manager = NetworkManager.Singleton;
                var lobby = LobbyState.Instance;
                return manager != null && manager.IsListening && lobby != null && lobby.IsSpawned;
            }
        }

        /// <summary>
        /// Inside a lobby that has a map, the lobby's map; otherwise maps[0]; otherwise null. With
        /// two configured maps and no lobby, this gives maps[0].
        /// </summary>
        private MapDefinition Map =>
            InLobby && LobbyState.Instance.Map != null
                ? LobbyState.Instance.Map
                : maps != null && maps.Length > 0 ? maps[0] : null;

        /// <summary>
        /// Set by BeginConnect and LeaveLobby to block a second network flow; it is cleared by
        /// WaitForLobby on success, by Fail, by the matchmaking cancel path, and at the end of
        /// LeaveLobby.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// While set, Update calls WaitForLobby each frame.
        /// </summary>
        private bool _awaitingLobby;
        /// <summary>
        /// Time.time when AwaitLobby started; both the 1.5 second grace period and ConnectTimeout
        /// are measured from it.
        /// </summary>
        private float _connectStart;

        private Color Accent => season != null ? season.accentColor : UiFactory.Accent;

        /// <summary>
        /// Six hex digits with no leading '#'; every rich-text colour tag in this class prepends
        /// the '#' itself.
        /// </summary>
        private string AccentHex => ColorUtility.ToHtmlStringRGB(Accent);

        private void Start()
        {
            // Prepares the loading screen and its map data before anything can start a match from
            // this menu.
            LoadingScreen.Ensure();
            LoadingScreen.DefaultMap = Map;
            LoadingScreen.KnownMaps = maps;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Build has to come first, because the event handlers subscribed below and
            // RefreshIdentity write into the Text and Image fields it creates.
            Build();

            // Read and cleared at once so a message left by NetworkBootstrap appears only once; it
            // is toasted only after the correct screen has been chosen.
            var pending = NetworkBootstrap.PendingMenuMessage;
            NetworkBootstrap.PendingMenuMessage = null;
            AccountService.Changed += RefreshIdentity;
            PartyService.FollowRequested += FollowParty;
            Progression.Changed += RefreshIdentity;
            RefreshIdentity();
            // Async: it returns at its first await, so the start or menu screen below is chosen
            // before the account resume has finished.
            ResumeAccount();

            // Once the start screen has been passed in this play session, later menu loads go
            // straight to EnterMenu.
            if (_startScreenSeen)
                EnterMenu();
            else
                ShowStartScreen();

            if (!string.IsNullOrEmpty(pending))
                Toast(pending);
        }

        /// <summary>
        /// These events are static and outlive this component, so their handlers must be removed
        /// here, or they would fire on a destroyed menu.
        /// </summary>
        private void OnDestroy()
        {
            AccountService.Changed -= RefreshIdentity;
            PartyService.FollowRequested -= FollowParty;
            Progression.Changed -= RefreshIdentity;
            if (_subscribedLobby != null)
                _subscribedLobby.MatchStarting -= OnMatchStarting;
        }

        /// <summary>Restores the last session silently; shows the account screen only if nothing could be restored.</summary>
        private async void ResumeAccount()
        {
            // Nothing to resume when a session already exists.
            if (AccountService.IsSignedIn)
                return;

            _resuming = true;
            var restored = await AccountService.TryResumeAsync();
            _resuming = false;

            // The Unity object comparison is true once this component has been destroyed during
            // the await; the account panel may also have been closed already by a manual sign-in.
            if (this == null || _accountPanel == null)
                return;
            // A restored session skips the sign-in form; otherwise the panel leaves its resuming
            // state and shows the idle form.
            if (restored)
                OnSignedIn();
            else
                _accountPanel.ShowIdle();
        }

        /// <summary>
        /// Hides every menu screen and the sidebar and shows the account panel. Clearing
        /// _onStartScreen makes Update take the menu branch, which then returns early while
        /// _accountPanel exists, so no shortcuts run.
        /// </summary>
        private void ShowAccount()
        {
            _onStartScreen = false;
            _start.SetActive(false);
            _header.SetActive(false);
            _multiplayer.SetActive(false);
            _lobby.SetActive(false);
            _operator.SetActive(false);
            _sidebar.gameObject.SetActive(false);
            // The tab pages are destroyed rather than hidden, because ShowTab rebuilds them from
            // scratch whenever they are needed again.
            foreach (var page in new[] { _settings, _loadout, _progress })
            {
                if (page != null)
                    Destroy(page);
            }

            // Built only once; OnSignedIn is passed as the callback it invokes after signing in.
            if (_accountPanel == null)
                _accountPanel = AccountPanel.Build(_root, Accent, OnSignedIn);
            if (_resuming)
                _accountPanel.ShowResuming();
        }

        /// <summary>
        /// Clearing _accountPanel re-enables menu input and the sidebar in Update and lets
        /// RefreshIdentity redirect again on a later sign-out.
        /// </summary>
        private void OnSignedIn()
        {
            if (_accountPanel != null)
                Destroy(_accountPanel.gameObject);
            _accountPanel = null;
            UiSounds.LobbyJoined();
            EnterMenu();
        }

        /// <summary>
        /// Ignored while a connect flow runs. The lobby and the party are left before
        /// AccountService.SignOut, so both network exits happen while the account is still signed
        /// in.
        /// </summary>
        private async void SignOut()
        {
            if (_busy)
                return;
            if (InLobby)
                await SessionManager.LeaveAsync();
            await PartyService.LeaveAsync();
            AccountService.SignOut();
            ShowAccount();
        }

        private void RefreshIdentity()
        {
            // Events can fire before Build has created the header texts.
            if (_playerName == null)
                return;

            // Kicked out or a session could not be restored: show the account screen, not a broken menu.
            if (!AccountService.IsSignedIn && !_onStartScreen && _accountPanel == null && !_resuming
                && _header.activeSelf)
            {
                ShowAccount();
                return;
            }

            var name = AccountService.DisplayName;
            // Keeps the networked player name in step with the account name; it replaces the
            // PlayerPrefs name that Build set first.
            SessionManager.LocalPlayerName = name;
            _playerName.text = name.ToUpperInvariant();
            _levelText.text =
                $"{Progression.RankName(Progression.Level).ToUpperInvariant()}"
                + $"  ·  LEVEL <color=#{AccentHex}>{Progression.Level}</color>";
            _rankIcon.sprite = Icons.Rank(Progression.Level);
            _rankIcon.enabled = _rankIcon.sprite != null;
            // The fill width is 150 px, matching the XP track from BuildHeader, times
            // LevelProgress; a progress of 0.4 gives 60 px.
            _levelFill.sizeDelta = new Vector2(150f * Progression.LevelProgress, _levelFill.sizeDelta.y);
            if (_accountText != null)
            {
                // Guest accounts get a "(Gast)" suffix. _accountText lives on the multiplayer
                // panel and is only filled when that panel exists.
                _accountText.text = AccountService.State == AccountService.AccountState.Guest
                    ? $"Angemeldet als <b>{name}</b> (Gast)"
                    : $"Angemeldet als <b>{name}</b>";
            }
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            var gamepad = Gamepad.current;

            // The tab underline eases toward the selected tab, inset 12 px on each side. The
            // factor 1 - exp(-18·dt) keeps the easing independent of frame rate: at 60 fps it is
            // about 0.26, so roughly a quarter of the remaining gap closes each frame. Unscaled
            // time keeps it moving when timeScale is 0.
            if (_tabIndicator != null && !_onStartScreen)
            {
                var target = _tabRects[(int)_tab];
                var targetPosition = new Vector2(target.anchoredPosition.x + 12f, -80f);
                var targetSize = new Vector2(target.sizeDelta.x - 24f, 4f);
                var speed = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
                _tabIndicator.anchoredPosition = Vector2.Lerp(_tabIndicator.anchoredPosition, targetPosition, speed);
                _tabIndicator.sizeDelta = Vector2.Lerp(_tabIndicator.sizeDelta, targetSize, speed);
            }

            if (_onStartScreen)
            {
                // The title fades from 0 to 1 over 1.2 s. The prompt alpha is 0.45 + 0.45·sin,
                // swinging between 0 and 0.9, multiplied by the same fade.
                var introFade = Mathf.Clamp01((Time.unscaledTime - _startShownAt) / 1.2f);
                _startTitle.color = new Color(1f, 1f, 1f, introFade);
                _startPrompt.color = new Color(1f, 1f, 1f,
                    introFade * (0.45f + 0.45f * Mathf.Sin(Time.time * 3.0f)));
                // Any keyboard key, a left click, or gamepad South or Start leaves the start
                // screen.
                if ((keyboard != null && keyboard.anyKey.wasPressedThisFrame)
                    || (mouse != null && mouse.leftButton.wasPressedThisFrame)
                    || (gamepad != null && (gamepad.buttonSouth.wasPressedThisFrame
                        || gamepad.startButton.wasPressedThisFrame)))
                {
                    // Static, so later loads of the menu skip the start screen within this
                    // session.
                    _startScreenSeen = true;
                    UiSounds.Click();
                    EnterMenu();
                }

                // Everything below, including the toast timer and sidebar visibility, waits until
                // the start screen has been left.
                return;
            }

            if (_accountPanel != null)
                return; // signing in: no menu shortcuts may run before an AccountService session exists

            // Tab and back shortcuts are suppressed while a text field or sidebar chat has focus,
            // or while InputBindings.SuppressInput is set, so typing Q or E does not switch tabs.
            if (!((_nameField != null && _nameField.isFocused)
                  || (_codeField != null && _codeField.isFocused)
                  || (_sidebar != null && _sidebar.IsTyping) || InputBindings.SuppressInput))
            {
                var left = keyboard?.qKey.wasPressedThisFrame == true || gamepad?.leftShoulder.wasPressedThisFrame == true;
                var right = keyboard?.eKey.wasPressedThisFrame == true || gamepad?.rightShoulder.wasPressedThisFrame == true;
                // Adding TabNames.Length before subtracting avoids a negative modulo: from Play
                // (0) this gives (0 + 5 - 1) % 5 = 4, Settings.
                if (left)
                    ShowTab((Tab)(((int)_tab + TabNames.Length - 1) % TabNames.Length));
                if (right)
                    ShowTab((Tab)(((int)_tab + 1) % TabNames.Length));
                // Back only acts outside the Play tab; it plays the back sound itself and switches
                // silently, so the tab sound is not played as well.
                if ((keyboard?.escapeKey.wasPressedThisFrame == true
                     || gamepad?.buttonEast.wasPressedThisFrame == true) && _tab != Tab.Play)
                {
                    UiSounds.Back();
                    ShowTab(Tab.Play, silent: true);
                }
            }

            // Polls the connection that a connect action started, because success shows up only as
            // InLobby turning true.
            if (_awaitingLobby)
                WaitForLobby();

            if (_search != null)
            {
                // Whole seconds since the search started, formatted m:ss; 75 seconds shows as
                // "1:15".
                var elapsed = (int)(Time.time - _searchStart);
                _mpStatus.text = $"<color=#{AccentHex}>SUCHE SPIELER …  {elapsed / 60}:{elapsed % 60:00}</color>\n" +
                                 "<size=15>Zuerst wird eine volle Lobby gesucht, nach kurzer Zeit reichen auch weniger Spieler.</size>";
            }

            // Runs every frame, so joining, leaving or replacing a LobbyState moves the
            // MatchStarting subscription and switches between the connect and lobby panels without
            // explicit calls.
            SubscribeLobby();
            RefreshPlayPanel();
            if (InLobby)
                UpdateLobby();

            // The party widget is forced off every frame.
            if (_partyWidget.activeSelf)
                _partyWidget.SetActive(false);

            // The sidebar is visible only in the menu proper: not on the start screen and not
            // during sign-in.
            var showSidebar = !_onStartScreen && _accountPanel == null;
            if (_sidebar != null && _sidebar.gameObject.activeSelf != showSidebar)
                _sidebar.gameObject.SetActive(showSidebar);

            if (_toastTimer > 0f)
            {
                _toastTimer -= Time.deltaTime;
                // Alpha follows the timer clamped to 0..1, so the text fades out over the final
                // second.
                _toast.color = new Color(1f, 1f, 1f, Mathf.Clamp01(_toastTimer));
            }
        }

        private void ShowStartScreen()
        {
            _onStartScreen = true;
            // Starts the title fade that Update computes from this timestamp.
            _startShownAt = Time.unscaledTime;
            _start.SetActive(true);
            _header.SetActive(false);
            _multiplayer.SetActive(false);
            _lobby.SetActive(false);
            _operator.SetActive(false);
            _partyWidget.SetActive(false);
        }

        private void EnterMenu()
        {
            // Entering the menu without an account session goes to the sign-in panel; OnSignedIn
            // calls EnterMenu again afterward.
            if (!AccountService.IsSignedIn)
            {
                ShowAccount();
                return;
            }

            _onStartScreen = false;
            _start.SetActive(false);
            _header.SetActive(true);
            ShowTab(Tab.Play, silent: true);

            // Snaps the underline onto the first tab so it does not slide in from its last
            // position on earlier screens.
            _tabIndicator.anchoredPosition = new Vector2(_tabRects[0].anchoredPosition.x + 12f, -80f);
            _tabIndicator.sizeDelta = new Vector2(_tabRects[0].sizeDelta.x - 24f, 4f);

            MotdPanel.ShowOnce(_root, maps);
            UpdatePanel.CheckOnce(_root);
        }

        /// <summary>
        /// Central screen switch. The sound plays only for a real, non-silent change. The settings,
        /// progress and loadout pages are destroyed and rebuilt on every call, so even reselecting
        /// the same tab resets its page. The call always ends by updating which play panel is
        /// visible.
        /// </summary>
        private void ShowTab(Tab tab, bool silent = false)
        {
            if (!silent && tab != _tab)
                UiSounds.Tab();
            _tab = tab;
            for (var i = 0; i < TabNames.Length; i++)
                _tabLabels[i].color = i == (int)tab ? Color.white : UiFactory.Muted;

            _operator.SetActive(tab == Tab.Operator);

            if (_settings != null)
                Destroy(_settings);
            if (tab == Tab.Settings)
            {
                // The close callback returns to Play, which also destroys this page on that
                // ShowTab call.
                _settings = SettingsPanel.Build(_root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(90f, -50f), () => ShowTab(Tab.Play), _settingsAccount);
                // Used for one build only, so opening Settings from the tab bar later shows the
                // default view.
                _settingsAccount = false;
                _settings.AddComponent<UiSlideIn>();
            }

            if (_progress != null)
                Destroy(_progress);
            if (tab == Tab.Progress)
            {
                _progress = ProgressionPanel.Build(_root);
                _progress.AddComponent<UiSlideIn>();
            }

            if (_loadout != null)
                Destroy(_loadout);
            if (tab == Tab.Loadout)
            {
                _loadout = LoadoutPanel.Build(_root, () => ShowTab(Tab.Play));
                _loadout.AddComponent<UiSlideIn>();
            }

            // Hides or shows the connect and lobby panels for the new tab.
            RefreshPlayPanel();
        }

        /// <summary>
        /// On the Play tab outside the start screen, exactly one panel is active: the connect panel
        /// outside a lobby, the lobby panel inside one; on every other tab both are hidden.
        /// SetActive is called only when the state changes, since this runs every frame.
        /// </summary>
        private void RefreshPlayPanel()
        {
            var onPlay = !_onStartScreen && _tab == Tab.Play;
            var inLobby = InLobby;
            if (_multiplayer.activeSelf != (onPlay && !inLobby))
                _multiplayer.SetActive(onPlay && !inLobby);
            if (_lobby.activeSelf != (onPlay && inLobby))
                _lobby.SetActive(onPlay && inLobby);
        }

        private void Toast(string message)
        {
            _toast.text = message;
            // Five seconds: four at full opacity, then a one second fade in Update.
            _toastTimer = 5f;
        }

        private void Quit()
        {
            // Application.Quit has no effect in the editor, so a hint is toasted instead.
            if (Application.isEditor)
                Toast("Im Editor beendest du das Spiel mit dem Play-Button.");
            else
                Application.Quit();
        }

        /// <summary>Starts networking flow; returns false while busy or already in a lobby.</summary>
        private bool BeginConnect(string status)
        {
            // The caller must stop when this returns false. After true, every path has to restore
            // _busy and the buttons, through WaitForLobby success, Fail or the cancel branch in
            // Matchmake.
            if (_busy || InLobby)
                return false;
            // Sets the network name from the account right before connecting, in case it changed
            // since the last identity refresh.
            SessionManager.LocalPlayerName = AccountService.DisplayName;
            _busy = true;
            // Disables the five buttons collected in _mpButtons; sign-out and practice range are
            // not among them.
            foreach (var button in _mpButtons)
                button.interactable = false;
            _mpStatus.text = $"<color=#{AccentHex}>{status}</color>";
            return true;
        }

        private void AwaitLobby()
        {
            // The next Update calls WaitForLobby, and that continues every frame until this flag
            // is cleared.
            _awaitingLobby = true;
            _connectStart = Time.time;
            _mpStatus.text = $"<color=#{AccentHex}>VERBINDE MIT LOBBY …</color>";
        }

        private void WaitForLobby()
        {
            // Success: undo BeginConnect and show the lobby; ShowTab's RefreshPlayPanel swaps in
            // the lobby panel because InLobby is now true.
            if (InLobby)
            {
                _awaitingLobby = false;
                _busy = false;
                foreach (var button in _mpButtons)
                    button.interactable = true;
                _mpStatus.text = "";
                UiSounds.LobbyJoined();
                ShowTab(Tab.Play);
                return;
            }

            var manager = NetworkManager.Singleton;
            // && binds tighter than ||, so this reads as "no manager, or not listening once 1.5 s
            // have passed". Not listening at 0.8 s keeps waiting; at 2 s it counts as dropped.
            // Listening but still without a lobby fails only after ConnectTimeout.
            var dropped = manager == null || !manager.IsListening && Time.time - _connectStart > 1.5f;
            if (dropped || Time.time - _connectStart > ConnectTimeout)
            {
                _awaitingLobby = false;
                // A disconnect reason from the NetworkManager is preferred over the generic
                // dropped or timeout text.
                var reason = manager != null ? manager.DisconnectReason : null;
                Fail(!string.IsNullOrEmpty(reason) ? reason : dropped
                    ? "Verbindung fehlgeschlagen" : "Zeitüberschreitung beim Verbinden", null);
            }
        }

        private void Fail(string message, Exception e)
        {
            // Async callers can reach here after the menu was destroyed; the Unity null check then
            // skips all UI work.
            if (this == null)
                return;
            // Only exceptions are logged; plain failures from synchronous starters only show the
            // status line.
            if (e != null)
                Debug.LogWarning($"[Nightfall] {message}: {e}");

            _busy = false;
            _awaitingLobby = false;
            foreach (var button in _mpButtons)
                button.interactable = true;
            UiSounds.Error();
            // The exception message is appended in a smaller size under the red headline, which
            // also receives a trailing period.
            var detail = e != null ? "\n<size=16>" + e.Message + "</size>" : string.Empty;
            _mpStatus.text = $"<color=#FF8A70>{message}.</color>" + detail;
            ShowTab(Tab.Play);
            // The task is discarded on purpose: any partly opened session is left in the
            // background while the UI has already reset.
            _ = SessionManager.LeaveAsync();
        }

        private async void HostOnline()
        {
            if (!BeginConnect("ONLINE-SPIEL WIRD ERSTELLT …"))
                return;
            try
            {
                // Returns when hosting has been requested; the lobby itself is awaited through
                // WaitForLobby.
                await SessionManager.HostOnlineAsync();
                if (this == null)
                    return;
                AwaitLobby();
            }
            catch (Exception e)
            {
                Fail("Online-Spiel konnte nicht erstellt werden", e);
            }
        }

        private async void Matchmake()
        {
            // While a search runs, the same button cancels it; the cancellation then reaches the
            // SessionException catch below.
            if (_search != null)
            {
                _search.Cancel();
                return;
            }

            // A non-leader in a party of two or more may not start the search; a party of one
            // searches normally.
            if (PartyService.InParty && !PartyService.IsLeader && PartyService.MemberCount > 1)
            {
                UiSounds.Error();
                _mpStatus.text = "<color=#FF8A70>In einer Gruppe startet nur der Leiter die Suche.</color>";
                return;
            }

            if (!BeginConnect("SUCHE SPIELER …"))
                return;

            _search = new CancellationTokenSource();
            _searchStart = Time.time;
            // Index 0 in _mpButtons is the matchmaking button; it stays clickable and is
            // relabelled so it can cancel.
            _mpButtons[0].interactable = true;
            _quickLabel.text = "SUCHE ABBRECHEN";
            try
            {
                await SessionManager.MatchmakeAsync(_search.Token);
                if (this == null)
                    return;
                // The search ends before the lobby wait, so the elapsed-time text stops
                // overwriting the status that AwaitLobby sets.
                EndSearch();
                AwaitLobby();
            }
            catch (SessionException e) when (e.Error == SessionError.MatchmakerCancelled)
            {
                // Cancelling resets the UI directly instead of through Fail, so it plays no error
                // sound and shows a neutral status.
                EndSearch();
                _busy = false;
                foreach (var button in _mpButtons)
                    button.interactable = true;
                _mpStatus.text = "Suche abgebrochen.";
            }
            catch (Exception e)
            {
                // EndSearch runs first so the button label and _search are reset before Fail
                // updates the status.
                EndSearch();
                Fail("Matchmaking fehlgeschlagen (Warteschlange „nightfall-tdm“ im Unity Dashboard eingerichtet?)", e);
            }
        }

        /// <summary>Joins the party leader's lobby; the party leader's code is all a member needs.</summary>
        private async void FollowParty(string status, Func<Task> join)
        {
            if (_search != null)
                _search.Cancel();
            if (InLobby || SessionManager.IsOnline)
                await SessionManager.LeaveAsync();
            if (!BeginConnect(status))
                return;

            try
            {
                await join();
                if (this == null)
                    return;
                AwaitLobby();
            }
            catch (Exception e)
            {
                Fail("Beitritt zur Gruppe fehlgeschlagen", e);
            }
        }

        private void EndSearch()
        {
            // Releases the token source and restores the button label; Update stops showing search
            // time once _search is null.
            _search?.Dispose();
            _search = null;
            _quickLabel.text = "MATCHMAKING";
        }

        private void SubscribeLobby()
        {
            var lobby = InLobby ? LobbyState.Instance : null;
            // Compares instances, so the handler moves only when the lobby object changes,
            // including to or from null.
            if (lobby == _subscribedLobby)
                return;
            if (_subscribedLobby != null)
                _subscribedLobby.MatchStarting -= OnMatchStarting;
            _subscribedLobby = lobby;
            if (lobby != null)
                lobby.MatchStarting += OnMatchStarting;
        }

        private void OnMatchStarting()
        {
            UiSounds.MatchStart();
            // Shows the loading screen with the lobby's map; Map falls back to the first
            // configured map when the lobby has none.
            LoadingScreen.Show("MATCH WIRD GESTARTET …", Map);
        }

        private async void JoinWithCode()
        {
            // Only surrounding whitespace is trimmed. Codes shorter than four characters, such as
            // "ab1", are rejected before any network call; the upper-case form appears only in the
            // status text.
            var code = _codeField.text.Trim();
            if (code.Length < 4)
            {
                _mpStatus.text = "<color=#FF8A70>Bitte zuerst den Code eingeben.</color>";
                return;
            }

            if (!BeginConnect($"TRETE SPIEL {code.ToUpperInvariant()} BEI …"))
                return;
            try
            {
                await SessionManager.JoinOnlineAsync(code);
                if (this == null)
                    return;
                AwaitLobby();
            }
            catch (Exception e)
            {
                Fail("Beitritt fehlgeschlagen", e);
            }
        }

        private void HostLocal()
        {
            if (!BeginConnect("STARTE LOKALES SPIEL …"))
                return;
            // HostLocal and JoinLocal report success synchronously; the lobby still arrives later
            // and is awaited through WaitForLobby.
            if (SessionManager.HostLocal())
            {
                AwaitLobby();
                return;
            }
            Fail("Lokales Spiel konnte nicht gestartet werden", null);
        }

        private void StartPracticeRange()
        {
            // BeginConnect has to succeed first. Only a false from PracticeRange.Start leads to
            // Fail; on success no lobby wait is started.
            if (BeginConnect("STARTE SCHIESSSTAND …") && !PracticeRange.Start())
                Fail("Schießstand konnte nicht gestartet werden", null);
        }

        private void JoinLocal()
        {
            // Uses the loopback address, so the local host must run on the same machine.
            if (!BeginConnect("VERBINDE MIT 127.0.0.1 …"))
                return;
            if (SessionManager.JoinLocal("127.0.0.1"))
            {
                AwaitLobby();
                return;
            }
            Fail("Lokaler Beitritt fehlgeschlagen", null);
        }

        private string CodeText()
        {
            var code = SessionManager.SessionCode;
            // An empty or null session code marks a local game, which has no shareable code.
            return string.IsNullOrEmpty(code) ? "LOKALES SPIEL" : $"CODE  <color=#{AccentHex}>{code}</color>";
        }

        private void UpdateLobby()
        {
            var manager = NetworkManager.Singleton;
            var lobby = LobbyState.Instance;

            // The panel is active only on the Play tab, so lobby details are not refreshed while
            // other tabs are open.
            if (!_lobby.activeSelf)
                return;

            _lobbyCode.text = CodeText();

            _sb.Clear();
            var shown = 0;
            // The first nine players fill the left column. When the tenth is reached (shown was
            // 9), those lines are flushed to _lobbyPlayers and the rest collect for the right
            // column. With 12 players the columns get 9 and 3; with exactly 9 the flush never
            // happens and the branch below clears the right column.
            foreach (var player in lobby.Players)
            {
                if (shown++ == 9)
                {
                    _lobbyPlayers.text = _sb.ToString();
                    _sb.Clear();
                }

                // The server's client id marks the host; the local player's line is coloured with
                // the accent.
                var host = player.ClientId == NetworkManager.ServerClientId;
                var self = player.ClientId == manager.LocalClientId;
                var line = $"{player.Name}{(host ? "  <color=#9AA6B8>HOST</color>" : "")}";
                _sb.AppendLine(self ? $"<color=#{AccentHex}>{line}</color>" : line);
            }

            if (shown <= 9)
            {
                _lobbyPlayers.text = _sb.ToString();
                _lobbyPlayers2.text = "";
            }
            else
            {
                _lobbyPlayers2.text = _sb.ToString();
            }

            var localVote = lobby.LocalVote;
            var leading = lobby.LeadingOption;
            // Only the first OptionTotal vote slots are visible. A dot marks the local player's
            // vote, each row shows the option's map, mode and vote count, and voting locks once
            // the match is starting.
            for (var i = 0; i < _voteButtons.Length; i++)
            {
                var shownSlot = i < lobby.OptionTotal;
                if (_voteButtons[i].gameObject.activeSelf != shownSlot)
                    _voteButtons[i].gameObject.SetActive(shownSlot);
                if (!shownSlot)
                    continue;

                var optionMap = lobby.OptionMap(i);
                var votes = lobby.Votes(i);
                var marker = i == localVote ? $"<color=#{AccentHex}>●</color> " : "";
                _voteLabels[i].text = $"{marker}{(optionMap != null ? optionMap.displayName : "—")}  ·  "
                                      + $"{MatchRules.Name(lobby.OptionMode(i))}"
                                      + $"   <color=#9AA6B8>{votes}</color>";
                _voteButtons[i].interactable = !lobby.Starting;
            }

            // While voting options exist and the match is not starting, the card previews the
            // leading option; otherwise it shows Map and the lobby's selected mode.
            var showcase = lobby.OptionTotal > 0 && !lobby.Starting ? lobby.OptionMap(leading) : Map;
            var mode = MatchRules.Name(lobby.OptionTotal > 0 && !lobby.Starting
                ? lobby.OptionMode(leading) : lobby.SelectedMode.Value);
            // With no map to show, the picture and title keep their previous values while the mode
            // text still updates.
            if (showcase != null)
            {
                _lobbyMapImage.texture = showcase.screenshot;
                _lobbyMapImage.color = showcase.screenshot != null ? Color.white
                    : new Color(0.05f, 0.07f, 0.12f);
                _lobbyMapTitle.text = showcase.displayName;
            }

            _lobbyMapMode.text = mode;

            var count = lobby.Players.Count;
            var required = lobby.RequiredPlayers.Value;
            var countdown = lobby.Countdown;

            // Priority: starting, or a countdown between 0 and 0.05, shows the start message; a
            // non-negative countdown shows whole seconds rounded up (3.2 shows 4), plus a join
            // hint online when the lobby is not full; a negative countdown shows count and
            // required players.
            _lobbyStatus.text = lobby.Starting
                ? $"<color=#{AccentHex}>MATCH WIRD GESTARTET …</color>"
                : countdown >= 0f && countdown < 0.05f
                    ? $"<color=#{AccentHex}>MATCH WIRD GESTARTET …</color>"
                    : countdown >= 0f
                        ? $"<color=#{AccentHex}><size=26>MATCH STARTET IN {Mathf.CeilToInt(countdown)}</size></color>" +
                          (count < LobbyState.FullLobby && SessionManager.IsOnline
                              ? $"\n<size=15>{count} / {LobbyState.FullLobby} Spieler · weitere können noch beitreten</size>"
                              : "")
                        : $"<size=22><b>{count} / {required}</b> SPIELER</size>\n" +
                          $"Das Match startet automatisch ab {required} Spielern.";
        }

        private void UpdatePartyWidget()
        {
            var wanted = !_onStartScreen && InLobby;
            if (_partyWidget.activeSelf != wanted)
                _partyWidget.SetActive(wanted);
            if (!wanted)
                return;

            var lobby = LobbyState.Instance;
            var manager = NetworkManager.Singleton;

            // 52 px for the header line plus 26 px per player; four players give 156 px. The
            // background child is resized only when the height changes.
            var height = 52f + lobby.Players.Count * 26f;
            var rect = (RectTransform)_partyWidget.transform;
            if (!Mathf.Approximately(rect.sizeDelta.y, height))
            {
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
                var backing = (RectTransform)_partyWidget.transform.GetChild(0);
                backing.sizeDelta = new Vector2(backing.sizeDelta.x, height);
            }

            _sb.Clear();
            _sb.AppendLine("<b>LOBBY</b>   " + CodeText());
            foreach (var player in lobby.Players)
            {
                var self = player.ClientId == manager.LocalClientId;
                var dot = "<color=#7CFF8A>●</color>";
                var name = self ? $"<color=#{AccentHex}>{player.Name}</color>" : player.Name.ToString();
                _sb.AppendLine($"{dot}  {name}");
            }

            _partyText.text = _sb.ToString();
        }

        private async void LeaveLobby()
        {
            // Guarded so a leave cannot overlap a connect or another leave; _busy is held for the
            // whole await.
            if (_busy)
                return;
            _busy = true;
            await SessionManager.LeaveAsync();
            _busy = false;
            _mpStatus.text = "Lobby verlassen.";
            ShowTab(Tab.Play);
        }

        // ------------------------------------------------------------------
        // Build
        // ------------------------------------------------------------------

        private void Build()
        {
            var canvas = UiFactory.Canvas("Menu Canvas", transform, 30);
            _root = canvas.transform;

            // Backdrop fades.
            Fade("LeftFade", UiFactory.HorizontalFade, Vector2.zero, new Vector2(0.6f, 1f), 0.92f);
            Fade("BottomFade", UiFactory.VerticalFade, Vector2.zero, new Vector2(1f, 0.25f), 0.80f);
            // The vertical gradient is mirrored with a negative Y scale so the top fade darkens
            // toward the top edge.
            Fade("TopFade", UiFactory.VerticalFade, new Vector2(0f, 0.8f), Vector2.one, 0.85f).rectTransform.localScale = new Vector3(1f, -1f, 1f);

            var footer = UiFactory.Text("Footer", _root, Vector2.zero, Vector2.zero, new Vector2(90f, 40f),
                new Vector2(1200f, 24f), 16, TextAnchor.LowerLeft);
            footer.text = "<color=#FFFFFF>Q / E</color>  Tab wechseln      <color=#FFFFFF>ESC</color>  Zurück zu Spielen";
            footer.color = UiFactory.Muted;

            _toast = UiFactory.Text("Toast", _root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 90f), new Vector2(1200f, 30f), 22, TextAnchor.LowerCenter, FontStyle.Bold);
            _toast.color = Color.clear;

            // A stored name is read if possible, and failures from PlayerPrefs are swallowed.
            // Otherwise a name from "Spieler100" to "Spieler999" is used, since the int upper
            // bound of Random.Range is exclusive. RefreshIdentity later replaces it with the
            // account name.
            string name = null;
            try
            {
                name = PlayerPrefs.GetString(NamePrefKey, null);
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(name))
                name = "Spieler" + UnityEngine.Random.Range(100, 1000);
            SessionManager.LocalPlayerName = name;

            BuildStart();
            BuildHeader(name);
            // Reparenting into the header while keeping world position makes the control hints
            // hide and show with the header.
            footer.transform.SetParent(_header.transform, true);
            BuildMultiplayer(name);
            BuildLobby();
            BuildOperator();
            BuildPartyWidget();

            // The first callback opens Settings. The account callback sets _settingsAccount and
            // resets _tab to Play, so ShowTab sees a real tab change and plays its sound even when
            // Settings is already open. SignOut is the third callback.
            _sidebar = SocialSidebar.Build(_root, Accent,
                () => ShowTab(Tab.Settings),
                () =>
                {
                    _settingsAccount = true;
                    if (_settings != null)
                        Destroy(_settings);
                    _tab = Tab.Play;
                    ShowTab(Tab.Settings);
                },
                SignOut);
            _sidebar.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stretches a tinted gradient image between the given anchors with zero offsets; the tint
        /// is near-black with the given alpha.
        /// </summary>
        private RawImage Fade(string name, Texture texture, Vector2 anchorMin, Vector2 anchorMax, float alpha)
        {
            var image = UiFactory.RawImage(name, _root, Vector2.zero, Vector2.zero, Vector2.zero,
                Vector2.zero, texture, new Color(0.010f, 0.020f, 0.040f, alpha));
            image.rectTransform.anchorMin = anchorMin;
            image.rectTransform.anchorMax = anchorMax;
            image.rectTransform.offsetMin = image.rectTransform.offsetMax = Vector2.zero;
            return image;
        }

        /// <summary>
        /// Title and prompt alpha are driven from Update; the logo group slides in over 0.6
        /// seconds.
        /// </summary>
        private void BuildStart()
        {
            var left = new Vector2(0f, 0.5f);
            var holder = UiFactory.Rect("StartScreen", _root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(holder);
            _start = holder.gameObject;

            var logo = UiFactory.Rect("Logo", holder, left, left, new Vector2(90f, 30f), new Vector2(1300f, 260f));
            var emblemWidth = 0f;
            // When an emblem image exists, the texts shift 270 px right to clear it; otherwise an
            // accent bar is drawn and the texts start near the left edge.
            if (UiFactory.EmblemImage("Emblem", logo, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(0f, 4f), 250f) != null)
                emblemWidth = 270f;
            else
                UiFactory.Image("Bar", logo, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(0f, 6f), new Vector2(10f, 196f), Accent);
            var pre = UiFactory.Text("Pre", logo, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(emblemWidth + 34f, -22f), new Vector2(800f, 50f), 40, TextAnchor.UpperLeft, FontStyle.Bold);
            pre.text = "P R O J E K T";
            pre.color = UiFactory.Muted;

            _startTitle = UiFactory.Text("Title", logo, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(emblemWidth + 28f, -62f), new Vector2(1000f, 150f), 140, TextAnchor.UpperLeft,
                FontStyle.Bold);
            _startTitle.text = $"<color=#{AccentHex}>NIGHT</color>FALL";

            var sub = UiFactory.Text("Sub", logo, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(emblemWidth + 36f, 10f), new Vector2(900f, 30f), 22, TextAnchor.LowerLeft, FontStyle.Bold);
            sub.text = season != null ? $"{season.subtitle}  ·  {season.displayName}" : "";
            sub.color = UiFactory.Muted;

            logo.gameObject.AddComponent<UiSlideIn>().duration = 0.6f;

            _startPrompt = UiFactory.Text("Prompt", holder, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 130f), new Vector2(900f, 30f), 24, TextAnchor.MiddleCenter, FontStyle.Bold);
            _startPrompt.text = "DRÜCKE EINE BELIEBIGE TASTE";
        }

        /// <summary>
        /// Tab buttons are laid out left to right from x = 520, each 44 px plus 13 px per label
        /// character wide with 8 px gaps; "SPIELEN" (7 characters) is 135 px, so the next tab
        /// starts at 663.
        /// </summary>
        private void BuildHeader(string savedName)
        {
            var topLeft = new Vector2(0f, 1f);
            var topRight = new Vector2(1f, 1f);

            var holder = UiFactory.Rect("Header", _root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            UiFactory.Stretch(holder);
            _header = holder.gameObject;

            var logoShift = 16f;
            // A found emblem pushes the logo text 70 px right; without one, a thin accent bar is
            // drawn and the shift is 16 px.
            if (UiFactory.EmblemImage("Emblem", holder, topLeft, topLeft, new Vector2(82f, -18f), 64f) != null)
                logoShift = 70f;
            else
                UiFactory.Image("LogoBar", holder, topLeft, topLeft, new Vector2(90f, -30f), new Vector2(6f, 52f), Accent);
            UiFactory.Text("Logo", holder, topLeft, topLeft, new Vector2(90f + logoShift, -26f), new Vector2(420f, 40f),
                34, TextAnchor.UpperLeft, FontStyle.Bold).text = $"<color=#{AccentHex}>NIGHT</color>FALL";

            var seasonText = UiFactory.Text("Season", holder, topLeft, topLeft, new Vector2(92f + logoShift, -62f),
                new Vector2(420f, 22f), 15, TextAnchor.UpperLeft, FontStyle.Bold);
            seasonText.text = season != null
                ? $"PROJEKT  ·  <color=#{AccentHex}>{season.subtitle}</color> {season.displayName}"
                : "PROJEKT";
            seasonText.color = UiFactory.Muted;

            // Tab bar with moving highlight (hover / selected).
            _tabRects = new RectTransform[TabNames.Length];
            _tabLabels = new Text[TabNames.Length];
            var x = 520f;
            for (var i = 0; i < TabNames.Length; i++)
            {
                // Copied per iteration so each click closure captures its own tab index.
                var index = i;
                var width = 44f + TabNames[i].Length * 13f;
                var tab = UiFactory.Image("Tab_" + TabNames[i], holder, topLeft, topLeft,
                    new Vector2(x, -26f), new Vector2(width, 56f), new Color(1f, 1f, 1f, 0f), raycast: true);
                var button = tab.gameObject.AddComponent<Button>();
                var colors = button.colors;
                colors.normalColor = new Color(1f, 1f, 1f, 0f);
                colors.highlightedColor = new Color(0.12f, 0.16f, 0.25f, 0.80f);
                colors.pressedColor = new Color(0.12f, 0.16f, 0.25f, 1f);
                // Matching the selected colour to the normal colour stops a clicked tab from
                // staying highlighted; the underline marks selection instead.
                colors.selectedColor = colors.normalColor;
                button.colors = colors;
                button.onClick.AddListener(() => ShowTab((Tab)index));
                // Click sounds are off for tabs because ShowTab plays its own tab sound.
                tab.gameObject.AddComponent<UiSoundHook>().playClick = false;

                var label = UiFactory.Text("Label", tab.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(width, 56f), 21, TextAnchor.MiddleCenter, FontStyle.Bold);
                label.text = TabNames[i];
                _tabLabels[i] = label;
                _tabRects[i] = tab.rectTransform;
                x += width + 8f;
            }

            // Placed on the first tab with the same 12 px inset and 24 px narrowing that Update
            // and EnterMenu use.
            _tabIndicator = UiFactory.Image("TabIndicator", holder, topLeft, topLeft,
                new Vector2(_tabRects[0].anchoredPosition.x + 12f, -80f),
                new Vector2(_tabRects[0].sizeDelta.x - 24f, 4f), Accent).rectTransform;

            // Quit button sits right after the tab bar.
            var quit = UiFactory.Image("Tab_Quit", holder, topLeft, topLeft, new Vector2(x + 24f, -26f),
                new Vector2(130f, 56f), new Color(1f, 1f, 1f, 0f), raycast: true);
            var quitButton = quit.gameObject.AddComponent<Button>();
            var quitColors = quitButton.colors;
            quitColors.normalColor = new Color(1f, 1f, 1f, 0f);
            quitColors.highlightedColor = new Color(0.25f, 0.08f, 0.08f, 0.80f);
            quitButton.colors = quitColors;
            quitButton.onClick.AddListener(Quit);
            quit.gameObject.AddComponent<UiSoundHook>();

            var quitText = UiFactory.Text("Label", quit.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(130f, 56f), 18, TextAnchor.MiddleCenter, FontStyle.Bold);
            quitText.text = "BEENDEN";
            quitText.color = UiFactory.Muted;

            // Thin separator line.
            var headerLine = UiFactory.Image("HeaderLine", holder, topLeft, topLeft, new Vector2(90f, -98f),
                new Vector2(1740f, 1f), new Color(1f, 1f, 1f, 0.12f));
            // Stretches the separator to the right edge with a 90 px inset, matching the left
            // margin.
            headerLine.rectTransform.anchorMax = new Vector2(1f, 1f);
            headerLine.rectTransform.offsetMax = new Vector2(-90f, headerLine.rectTransform.offsetMax.y);

            _playerName = UiFactory.Text("PlayerName", holder, topRight, topRight, new Vector2(-90f, -34f),
                new Vector2(420f, 30f), 22, TextAnchor.UpperRight, FontStyle.Bold);
            _playerName.text = savedName.ToUpperInvariant();
            _levelText = UiFactory.Text("Level", holder, topRight, topRight, new Vector2(-250f, -64f),
                new Vector2(360f, 22f), 15, TextAnchor.UpperRight, FontStyle.Bold);
            _rankIcon = Icons.Create("RankIcon", holder, topRight, topRight, new Vector2(-40f, -28f),
                new Vector2(48f, 48f));
            var xpBack = UiFactory.Image("XpBack", holder, topRight, topRight, new Vector2(-90f, -72f),
                new Vector2(150f, 4f), new Color(1f, 1f, 1f, 0.15f));
            // Starts with zero width; RefreshIdentity sets it from the level progress.
            _levelFill = UiFactory.Image("XpFill", xpBack.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(0f, 4f), Accent).rectTransform;

            var version = UiFactory.Text("Version", _root, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-90f, 40f), new Vector2(300f, 22f), 14, TextAnchor.LowerRight);
            version.text = Version;
            version.color = UiFactory.Muted;
            // Moved into the header so it is hidden together with it.
            version.transform.SetParent(holder, true);
        }

        private void BuildMultiplayer(string savedName)
        {
            var screen = UiFactory.Image("PlayScreen", _root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(90f, -50f), new Vector2(640f, 720f), UiFactory.Panel, raycast: true);
            _multiplayer = screen.gameObject;
            _multiplayer.AddComponent<UiSlideIn>();
            var panel = screen.transform;

            var top = new Vector2(0.5f, 1f);
            var topLeft = new Vector2(0f, 1f);
            UiFactory.Image("Accent", panel, top, top, Vector2.zero,
                new Vector2(640f, 5f), Accent);
            UiFactory.Text("Title", panel, topLeft, topLeft, new Vector2(40f, -28f), new Vector2(560f, 44f),
                34, TextAnchor.MiddleLeft, FontStyle.Bold).text = "MULTIPLAYER";

            Label(panel, "KONTO", -100f);
            _accountText = UiFactory.Text("Account", panel, topLeft, topLeft, new Vector2(40f, -130f),
                new Vector2(380f, 40f), 20, TextAnchor.MiddleLeft);
            UiFactory.Button("SignOut", panel, top, new Vector2(200f, -150f), new Vector2(160f, 44f),
                "ABMELDEN", SignOut);

            // The text child is kept so Matchmake and EndSearch can toggle the label between start
            // and cancel.
            var quick = UiFactory.Button("Matchmaking", panel, top, new Vector2(0f, -230f), new Vector2(560f, 58f),
                "MATCHMAKING", Matchmake, primary: true);
            _quickLabel = quick.GetComponentInChildren<Text>();

            var host = UiFactory.Button("HostOnline", panel, top, new Vector2(0f, -298f), new Vector2(560f, 52f),
                "ONLINE-LOBBY ERSTELLEN", HostOnline);

            Label(panel, "BEITRETEN MIT CODE", -360f);
            _codeField = UiFactory.Input("CodeField", panel, top, new Vector2(-95f, -408f), new Vector2(370f, 50f),
                "z.B. ABC123", "", 12);
            var join = UiFactory.Button("Join", panel, top, new Vector2(190f, -408f), new Vector2(180f, 50f),
                "BEITRETEN", JoinWithCode);

            Label(panel, "LOKAL (TRAINING / TEST AUF DIESEM PC)", -470f);
            var hostLocal = UiFactory.Button("HostLocal", panel, top, new Vector2(-142f, -518f),
                new Vector2(276f, 50f), "LOKAL HOSTEN", HostLocal);
            var joinLocal = UiFactory.Button("JoinLocal", panel, top, new Vector2(142f, -518f),
                new Vector2(276f, 50f), "LOKAL BEITRETEN", JoinLocal);
            UiFactory.Button("PracticeRange", panel, top, new Vector2(0f, -568f),
                new Vector2(560f, 44f), "SCHIESSSTAND", StartPracticeRange);

            _mpStatus = UiFactory.Text("Status", panel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 70f), new Vector2(560f, 80f), 18, TextAnchor.MiddleCenter);
            _mpStatus.horizontalOverflow = HorizontalWrapMode.Wrap;
            _mpStatus.text = "Matchmaking sucht Mitspieler. Eigene Lobbys starten ab 16 Spielern automatisch.";

            // Order matters: Matchmake addresses the matchmaking button as index 0. The sign-out
            // and practice range buttons are left out, so BeginConnect does not disable them.
            _mpButtons = new[] { quick, host, join, hostLocal, joinLocal };
            // This card's picture and texts are filled once here from Map and not kept; only the
            // lobby card gets updated later.
            BuildMapCard(_multiplayer, out _, out _, out _);
        }

        private void BuildLobby()
        {
            var screen = UiFactory.Image("LobbyScreen", _root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(90f, -50f), new Vector2(640f, 720f), UiFactory.Panel, raycast: true);
            _lobby = screen.gameObject;
            _lobby.AddComponent<UiSlideIn>();
            var panel = screen.transform;

            var top = new Vector2(0.5f, 1f);
            var topLeft = new Vector2(0f, 1f);
            UiFactory.Image("Accent", panel, top, top, Vector2.zero,
                new Vector2(640f, 5f), Accent);
            UiFactory.Text("Title", panel, topLeft, topLeft, new Vector2(40f, -28f), new Vector2(560f, 44f),
                34, TextAnchor.MiddleLeft, FontStyle.Bold).text = "LOBBY";
            _lobbyCode = UiFactory.Text("Code", panel, topLeft, topLeft, new Vector2(40f, -80f), new Vector2(560f, 36f),
                24, TextAnchor.MiddleLeft, FontStyle.Bold);

            Label(panel, "ABSTIMMUNG: NÄCHSTE KARTE", -116f);
            // One button per possible option; UpdateLobby hides the slots beyond the lobby's
            // current OptionTotal.
            _voteButtons = new Button[LobbyState.OptionCount];
            _voteLabels = new Text[LobbyState.OptionCount];
            for (var i = 0; i < LobbyState.OptionCount; i++)
            {
                var index = i;
                // Buttons stack 48 px apart starting at y = -160; the callback checks InLobby
                // again because the lobby may be gone by the time of the click.
                _voteButtons[i] = UiFactory.Button("Vote" + i, panel, top, new Vector2(0f, -160f - i * 48f),
                    new Vector2(560f, 42f), "",
                    () =>
                    {
                        if (InLobby)
                            LobbyState.Instance.Vote(index);
                    });
                _voteLabels[i] = _voteButtons[i].GetComponentInChildren<Text>();
                _voteLabels[i].fontSize = 18;
            }

            Label(panel, "SPIELER", -300f);
            // Two 280 px columns at x = 40 and x = 330; UpdateLobby puts nine players in the first
            // and the rest in the second.
            _lobbyPlayers = UiFactory.Text("Players", panel, topLeft, topLeft, new Vector2(40f, -322f),
                new Vector2(280f, 230f), 17, TextAnchor.UpperLeft);
            _lobbyPlayers2 = UiFactory.Text("Players2", panel, topLeft, topLeft, new Vector2(330f, -322f),
                new Vector2(280f, 230f), 17, TextAnchor.UpperLeft);

            _lobbyStatus = UiFactory.Text("Status", panel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 150f), new Vector2(560f, 80f), 18, TextAnchor.MiddleCenter);
            _lobbyStatus.horizontalOverflow = HorizontalWrapMode.Wrap;
            _lobbyStatus.color = UiFactory.Muted;

            var bottom = new Vector2(0.5f, 0f);
            UiFactory.Button("Leave", panel, bottom, new Vector2(0f, 70f), new Vector2(560f, 52f),
                "LOBBY VERLASSEN", LeaveLobby);

            // The lobby card's outputs are kept so UpdateLobby can show the leading vote option.
            BuildMapCard(_lobby, out _lobbyMapImage, out _lobbyMapTitle, out _lobbyMapMode);
            // Hidden until RefreshPlayPanel sees InLobby.
            _lobby.SetActive(false);
        }

        private void BuildOperator()
        {
            _operator = OperatorPanel.Build(_root);
            _operator.SetActive(false);
        }

        private void BuildPartyWidget()
        {
            var row = new Vector2(1f, 1f);
            // Anchored top-right below the header; UpdatePartyWidget adjusts its height and that
            // of its first child to the player count.
            var panel = UiFactory.Image("PartyWidget", _root, row, row, new Vector2(-90f, -118f),
                new Vector2(360f, 210f), new Color(0.03f, 0.05f, 0.09f, 0.75f));
            _partyWidget = panel.gameObject;

            UiFactory.Image("Accent", panel.transform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                Vector2.zero, new Vector2(4f, 210f), Accent);
            _partyText = UiFactory.Text("Party", panel.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(20f, -12f), new Vector2(330f, 190f), 18, TextAnchor.UpperLeft);
            _partyText.lineSpacing = 1.2f;
            _partyWidget.SetActive(false);
        }

        private void BuildMapCard(GameObject screen, out RawImage shot, out Text mapName, out Text mode)
        {
            var map = Map;
            var bottomRight = new Vector2(1f, 0f);
            // Parented to _root rather than inside the screen, with a FollowActive pointed at that
            // screen.
            var card = UiFactory.Image("MapCard", _root, bottomRight, bottomRight, new Vector2(-90f, 80f),
                new Vector2(500f, 360f), UiFactory.Panel);
            card.gameObject.AddComponent<FollowActive>().source = screen;
            var panel = card.transform;

            shot = UiFactory.RawImage("Shot", panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -10f), new Vector2(480f, 270f), map != null ? map.screenshot : null, Color.white);
            // Without a screenshot, the image is tinted dark blue so the card does not show a
            // white box.
            if (map == null || map.screenshot == null)
                shot.color = new Color(0.05f, 0.07f, 0.12f);

            mapName = UiFactory.Text("MapName", panel, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(18f, 40f), new Vector2(470f, 34f), 26, TextAnchor.LowerLeft, FontStyle.Bold);
            mapName.text = map != null ? map.displayName : "—";

            mode = UiFactory.Text("Mode", panel, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(18f, 14f), new Vector2(470f, 24f), 17, TextAnchor.LowerLeft, FontStyle.Bold);
            mode.text = map != null ? map.modeName : "";
            mode.color = Accent;
        }

        private static void Label(Transform parent, string text, float y)
        {
            // The label text also serves as the GameObject name; the text is drawn muted and bold.
            var label = UiFactory.Text(text, parent, new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(40f, y), new Vector2(560f, 24f), 16, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            label.text = text;
            label.color = UiFactory.Muted;
        }
    }
}
