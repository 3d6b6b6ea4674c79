/*
 * Draws the local player's HUD on a screen-space overlay canvas and keeps it in step with the
 * bound player's weapon and health. Start builds the canvas and keeps it hidden, subscribes to
 * static network and progression events, then binds a player. Bind attaches per-player weapon and
 * health events and shows the canvas, and Unbind detaches them and hides it again. Each frame,
 * Update reads weapon and health state to drive the crosshair, hitmarker, ammo, reload bar, hints,
 * health bar, vignette and damage readout. Medal events collect into a kill feed that clears
 * itself once it has been idle for FeedLife seconds.
 */
using Nightfall.Combat;
using Nightfall.Networking;
using Nightfall.Player;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Spielerbildschirm: markantes Fadenkreuz mit Dot, XP und Abschussanzeigen,
    /// erlittener Schaden, Waffeninfo mit Icon, Leben, Nachlade- und Todeshinweise.
    /// </summary>
    public class PlayerHud : MonoBehaviour
    {
        /// <summary>
        /// Start binds to this object when it is set, otherwise to PlayerNetwork.Local; Bind
        /// overwrites it and Unbind sets it to null.
        /// </summary>
        [SerializeField] private GameObject player;

        private static readonly Color HudWhite = new Color(1f, 1f, 1f, 0.92f);
        private static readonly Color KillRed = new Color(1f, 0.25f, 0.2f, 1f);
        private static readonly Color HeadYellow = new Color(1f, 0.85f, 0.3f, 1f);
        /// <summary>
        /// Half of the 1080 reference height set on the CanvasScaler, used to turn a spread angle
        /// into canvas units.
        /// </summary>
        private const float RefHalfHeight = 540f;

        private Weapon _weapon;
        private Health _health;
        private PlayerMotor _motor;
        private Camera _cam;
        private Font _font;

        private RectTransform[] _crossLines;
        private Image[] _crossImages;
        private Image _crossDot;
        private RectTransform _hitmarker;
        private Image[] _hitImages;
        private Text _ammoText, _weaponText, _healthText, _deathText, _hintText, _help;
        private Image _weaponIcon;
        /// <summary>
        /// Display name whose icon is currently shown; Update compares it each frame so the icon
        /// lookup only runs when the name changes.
        /// </summary>
        private string _iconFor;
        private RectTransform _healthFill, _reloadFill;
        private GameObject _reloadRoot;
        private Image _vignette;
        private GameObject _canvasRoot;
        /// <summary>
        /// Crosshair opacity from 0 to 1, moved gradually toward its target by UpdateCrosshair.
        /// </summary>
        private float _crossAlpha = 1f;

        /// <summary>
        /// Counts down from _hitDuration; the hitmarker alpha is _hitTimer / _hitDuration.
        /// </summary>
        private float _hitTimer;
        private float _hitDuration;
        private Color _hitColor;
        /// <summary>
        /// Reset to -1 in Bind so the first Update after binding rebuilds the ammo text even when
        /// the counts match the previous player's.
        /// </summary>
        private int _lastAmmo = -1, _lastReserve = -1;

        // Abschussanzeige rechts neben dem Fadenkreuz: Totenkopf-Icon, aufpoppende XP-Summe und bis zu sechs
        // gestapelte Medaillenzeilen. Assists landen in derselben Anzeige.
        private class MedalLine
        {
            public Text Text;
            /// <summary>
            /// Time.time when the line was added, used to fade the line in over 0.12 s.
            /// </summary>
            public float Born;
        }

        /// <summary>
        /// Ordered oldest first; a line's index sets its vertical slot at 22 units per row.
        /// </summary>
        private readonly System.Collections.Generic.List<MedalLine> _medals = new System.Collections.Generic.List<MedalLine>();
        private RectTransform _medalRoot;
        private Text _xpText;
        private Image _skull;
        /// <summary>
        /// Seconds since the last feed entry before the feed is cleared; the last 0.5 s of this
        /// span is a fade-out.
        /// </summary>
        private const float FeedLife = 3.2f;
        private CanvasGroup _feedGroup;
        /// <summary>
        /// Starts at negative infinity so the feed counts as expired until the first entry arrives.
        /// </summary>
        private float _feedLast = float.NegativeInfinity;
        /// <summary>
        /// Negative infinity makes the first kill always start a streak at 1.
        /// </summary>
        private float _lastKillTime = float.NegativeInfinity;
        /// <summary>
        /// XP summed over the current feed run; ClearFeed resets it.
        /// </summary>
        private int _xpSum;
        /// <summary>
        /// Set to 1 on each XP gain and decayed at 6 per second, so the XP text scales from 1.25
        /// back to 1 in about 0.17 s.
        /// </summary>
        private float _xpPop;
        /// <summary>
        /// Kills in the current streak, where each kill came within 4 s of the one before.
        /// </summary>
        private int _multiKill;

        // Eigener Schaden
        private Text _damageText;
        /// <summary>
        /// Damage summed over the current streak from one source; the timer restarts at 1.5 s on
        /// every hit.
        /// </summary>
        private float _damageTimer, _damageSum;
        private string _damageSource;

        /// <summary>
        /// Time of the last Bind; the controls bar fades relative to this time.
        /// </summary>
        private float _boundAt;

        private void Start()
        {
            // The font must be set before BuildUi, because Txt assigns _font to every text it
            // creates.
            _font = UiFactory.Font;
            BuildUi();
            _canvasRoot.SetActive(false);

            // Adds each companion HUD component only if it is missing, so no duplicates appear.
            if (GetComponent<EquipmentHud>() == null) gameObject.AddComponent<EquipmentHud>();
            if (GetComponent<NameplateHud>() == null) gameObject.AddComponent<NameplateHud>();
            if (GetComponent<KillCam>() == null) gameObject.AddComponent<KillCam>();
            if (GetComponent<ClassSelectHud>() == null) gameObject.AddComponent<ClassSelectHud>();
            if (GetComponent<GadgetHud>() == null) gameObject.AddComponent<GadgetHud>();
            if (GetComponent<StaminaHud>() == null) gameObject.AddComponent<StaminaHud>();
            if (GetComponent<UnlockToastHud>() == null) gameObject.AddComponent<UnlockToastHud>();

            // Das HUD hängt an der Szene, nicht am spawnenden Objekt – Abmeldung erst in OnDestroy.
            PlayerNetwork.LocalSpawned += OnLocalSpawned;
            PlayerNetwork.LocalDespawned += OnLocalDespawned;
            PlayerNetwork.LocalMedal += OnMedal;
            Accounts.Progression.LevelUp += OnLevelUp;
            Accounts.WeaponProgress.LevelUp += OnWeaponLevelUp;

            // BuildUi has already run at this point, which Bind needs because it toggles
            // _deathText, _help and _canvasRoot.
            if (player != null)
                Bind(player);
            else if (PlayerNetwork.Local != null)
                Bind(PlayerNetwork.Local.gameObject);
        }

        private void OnLocalSpawned(PlayerNetwork local) => Bind(local.gameObject);

        private void OnLocalDespawned(PlayerNetwork local) => Unbind();

        /// <summary>Hängt das HUD an einen Spieler (Netzwerk- oder lokaler Spieler).</summary>
        public void Bind(GameObject target)
        {
            // Unbinding first stops a rebind from subscribing the same handlers twice. A null
            // target leaves the HUD unbound with the canvas hidden.
            Unbind();
            if (target == null) return;
            player = target;
            _boundAt = Time.time;
            _multiKill = 0;
            _lastAmmo = _lastReserve = -1;
            _deathText.gameObject.SetActive(false);
            _help.gameObject.SetActive(true);
            _canvasRoot.SetActive(true);
            // The weapon and camera can sit on child objects; Health and PlayerMotor must sit on
            // the target itself.
            _weapon = target.GetComponentInChildren<Weapon>();
            _health = target.GetComponent<Health>();
            _motor = target.GetComponent<PlayerMotor>();
            _cam = target.GetComponentInChildren<Camera>();
            // If the target has no Weapon or no Health, the canvas is still shown, but Update
            // returns early and nothing refreshes.
            if (_weapon != null) _weapon.HitConfirmed += OnHitConfirmed;
            if (_health != null)
            {
                _health.Damaged += OnPlayerDamaged;
                _health.Died += OnPlayerDied;
                _health.Revived += OnPlayerRevived;
            }
        }

        private void Unbind()
        {
            if (_weapon != null) _weapon.HitConfirmed -= OnHitConfirmed;
            if (_health != null)
            {
                _health.Damaged -= OnPlayerDamaged;
                _health.Died -= OnPlayerDied;
                _health.Revived -= OnPlayerRevived;
            }
            _weapon = null;
            _health = null;
            player = null;
            // Unity's implicit bool check also covers a canvas object that has already been
            // destroyed during teardown.
            if (_canvasRoot) _canvasRoot.SetActive(false);
        }

        private void OnDestroy()
        {
            PlayerNetwork.LocalSpawned -= OnLocalSpawned;
            PlayerNetwork.LocalDespawned -= OnLocalDespawned;
            PlayerNetwork.LocalMedal -= OnMedal;
            Accounts.Progression.LevelUp -= OnLevelUp;
            Accounts.WeaponProgress.LevelUp -= OnWeaponLevelUp;
            // Unbinding here removes the per-player subscriptions, which would otherwise keep this
            // destroyed HUD referenced from the weapon and health objects.
            Unbind();
        }

        /// <summary>
        /// Kills outrank head hits: a kill gives red, 0.45 s and a 1.5 pop; a head hit gives
        /// yellow; any other hit gives white. Non-kills use 0.22 s and a 1.15 pop. Update eases the
        /// scale back to 1.
        /// </summary>
        private void OnHitConfirmed(HitResult hit)
        {
            _hitDuration = hit.Killed ? 0.45f : 0.22f;
            _hitTimer = _hitDuration;
            _hitColor = hit.Killed ? KillRed : hit.Zone == HitZone.Head ? HeadYellow : Color.white;
            _hitmarker.localScale = Vector3.one * (hit.Killed ? 1.5f : 1.15f);
        }

        /// <summary>
        /// The XP value goes only on the first line. Flag lines such as headshot are added with 0
        /// XP, so the sum counts the medal once.
        /// </summary>
        private void OnMedal(KillMedal medal, string victim)
        {
            int xp = Accounts.Progression.MedalXp(medal);
            // Assists add their XP line and return early, so the kill streak is left untouched.
            if ((medal & KillMedal.Assist) != 0) { AddFeed("ASSIST", xp); return; }

            // A gap of exactly 4 s still counts. Kills at 10, 13 and 16.5 s give 1, 2 and 3; a
            // next kill at 21 s restarts at 1.
            _multiKill = Time.time - _lastKillTime <= 4f ? _multiKill + 1 : 1;
            _lastKillTime = Time.time;

            AddFeed("ABSCHUSS", xp);
            if ((medal & KillMedal.Headshot) != 0) AddFeed("KOPFSCHUSS", 0);
            if ((medal & KillMedal.Melee) != 0) AddFeed("TIEFSCHLAG", 0);
            if ((medal & KillMedal.Thrown) != 0) AddFeed("WURFMESSER", 0);
            if ((medal & KillMedal.Explosive) != 0) AddFeed("SPRENGUNG", 0);
            if ((medal & KillMedal.Longshot) != 0) AddFeed("WEITSCHUSS", 0);
            if (_multiKill == 2) AddFeed("DOPPELABSCHUSS", 0);
            else if (_multiKill == 3) AddFeed("DREIFACHABSCHUSS", 0);
            else if (_multiKill > 3) AddFeed($"SERIE ×{_multiKill}", 0);
        }

        private void OnLevelUp(int level, System.Collections.Generic.List<Accounts.Unlock> unlocks)
        {
            // Mitteilung übernimmt der UnlockToastHud.
        }

        private void OnWeaponLevelUp(int weaponId, int level, System.Collections.Generic.List<Weapons.AttachmentData> unlocked)
        {
            // Mitteilung übernimmt der UnlockToastHud.
        }

        /// <summary>
        /// A gap longer than FeedLife since the last entry clears the old lines and XP first, so a
        /// new run starts from zero.
        /// </summary>
        private void AddFeed(string label, int xp)
        {
            if (Time.time - _feedLast > FeedLife) ClearFeed();
            _feedLast = Time.time;
            // Entries with 0 XP leave the XP text and its pop untouched.
            if (xp > 0)
            {
                _xpSum += xp;
                _xpText.text = $"{_xpSum} <color=#FFB45A>XP</color>";
                _xpPop = 1f;
            }
            // The new line goes into the next free row, below the existing lines, at -Count × 22.
            var line = Txt("Medal", _medalRoot, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -_medals.Count * 22f),
                new Vector2(320, 22), 16, TextAnchor.MiddleLeft, FontStyle.Bold);
            line.text = label;
            _medals.Add(new MedalLine { Text = line, Born = Time.time });
            // The feed keeps at most six lines. A seventh removes the oldest and moves every
            // remaining line up one row.
            while (_medals.Count > 6)
            {
                Destroy(_medals[0].Text.gameObject);
                _medals.RemoveAt(0);
                for (int i = 0; i < _medals.Count; i++)
                    _medals[i].Text.rectTransform.anchoredPosition = new Vector2(0, -i * 22f);
            }
        }

        private void ClearFeed()
        {
            // Line objects are destroyed, not pooled; UpdateMedals hides the skull once the list
            // is empty.
            foreach (var m in _medals) Destroy(m.Text.gameObject);
            _medals.Clear();
            _xpSum = 0;
            _xpText.text = "";
        }

        private void UpdateMedals(float dt)
        {
            // UpdateMedals only runs from Update, so the feed fades and expires only while a
            // player is bound.
            float age = Time.time - _feedLast;
            bool any = _medals.Count > 0 || _xpSum > 0;
            if (!any) { _feedGroup.alpha = 0f; return; }
            if (age > FeedLife)
            {
                ClearFeed();
                _feedGroup.alpha = 0f;
                return;
            }
            // The feed is fully visible until 2.7 s and then fades to zero at 3.2 s; at an age of
            // 3.0 s the alpha is 0.4.
            _feedGroup.alpha = Mathf.Clamp01((FeedLife - age) / 0.5f);
            _skull.enabled = _medals.Count > 0;
            _xpPop = Mathf.MoveTowards(_xpPop, 0f, dt * 6f);
            _xpText.rectTransform.localScale = Vector3.one * (1f + 0.25f * _xpPop);
            foreach (var m in _medals)
            {
                // Each line fades in over 0.12 s from its own Born time, keeping its RGB color.
                float a = Mathf.Clamp01((Time.time - m.Born) / 0.12f);
                var color = m.Text.color;
                m.Text.color = new Color(color.r, color.g, color.b, a);
            }
        }

        /// <summary>Totenkopf aus Pixeln: kräftiger Cartoon-Schädel mit Augenlöchern und Zähnen.</summary>
        private static Sprite SkullSprite()
        {
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    Vector2 p = new Vector2((x + 0.5f) / s, (y + 0.5f) / s);
                    bool head = (p - new Vector2(0.5f, 0.58f)).magnitude < 0.36f;
                    bool jaw = p.x > 0.3f && p.x < 0.7f && p.y > 0.12f && p.y < 0.36f;
                    bool eyeL = (p - new Vector2(0.36f, 0.56f)).magnitude < 0.10f;
                    bool eyeR = (p - new Vector2(0.64f, 0.56f)).magnitude < 0.10f;
                    bool nose = Mathf.Abs(p.x - 0.5f) < 0.04f && p.y > 0.36f && p.y < 0.46f;
                    bool teeth = p.y > 0.12f && p.y < 0.26f && (Mathf.Abs(p.x - 0.43f) < 0.015f || Mathf.Abs(p.x - 0.57f) < 0.015f);
                    bool skull = (head || jaw) && !eyeL && !eyeR && !nose && !teeth;
                    tex.SetPixel(x, y, skull ? Color.white : Color.clear);
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
        }

        /// <summary>
        /// Hits from the same source add up while the 1.5 s timer runs. For example, 12 then 7.5
        /// shows "-20" (CeilToInt of 19.5). A new source or an expired timer resets the sum and
        /// logs once per streak.
        /// </summary>
        private void OnPlayerDamaged(DamageInfo info)
        {
            // A null or empty source is shown as "Unbekannt", which also stops ToUpperInvariant
            // below from receiving null.
            string source = string.IsNullOrEmpty(info.Source) ? "Unbekannt" : info.Source;
            if (_damageTimer <= 0f || source != _damageSource)
            {
                _damageSum = 0f;
                _damageSource = source;

                string instigator = info.Instigator != null ? info.Instigator.name : "-";
                Debug.Log($"[Nightfall] Spieler erhält Schaden: Quelle={source}, Verursacher={instigator}, Position={info.Point}");
            }
            _damageSum += info.Amount;
            _damageTimer = 1.5f;
            _damageText.text = $"-{Mathf.CeilToInt(_damageSum)}  {source.ToUpperInvariant()}";
            _damageText.color = KillRed;
        }

        private void OnPlayerDied(DamageInfo info)
        {
            _deathText.gameObject.SetActive(true);
            // Bei PvP zeigt der Todesbildschirm den Namen des Gegners vor der Schadensquelle.
            string by = info.Instigator != null && info.Instigator.TryGetComponent<PlayerNetwork>(out var pn) && pn != PlayerNetwork.Local
                ? pn.DisplayName.ToUpperInvariant() + " · " : "";
            _deathText.text = $"ELIMINIERT\n<size=18><color=#C8CED8>{by}{info.Source}</color></size>";
        }

        private void OnPlayerRevived()
        {
            _deathText.gameObject.SetActive(false);
        }

        // ----------------------------------------------------------------- per-frame

        private void Update()
        {
            // Both references are cleared together by Unbind; without either one, nothing in the
            // frame can be computed.
            if (_weapon == null || _health == null) return;
            float dt = Time.deltaTime;
            UpdateCrosshair(dt);
            UpdateMedals(dt);
            // Hilfeleiste (WASD/Maus/Leertaste) blendet nach acht Sekunden sanft aus.
            float help = Mathf.Clamp01(1f - (Time.time - _boundAt - 8f) / 2f) * 0.5f;
            // Comparing before assigning avoids writing the color every frame once it has settled.
            if (_help.color.a != help) _help.color = new Color(1, 1, 1, help);

            // Treffermarker
            if (_hitTimer > 0f)
            {
                _hitTimer -= dt;
                float a = Mathf.Clamp01(_hitTimer / _hitDuration);
                foreach (var img in _hitImages)
                    img.color = new Color(_hitColor.r, _hitColor.g, _hitColor.b, a);
                // Eases the pop scale from OnHitConfirmed back to 1 while the marker fades.
                _hitmarker.localScale = Vector3.Lerp(_hitmarker.localScale, Vector3.one, NfMath.Damp(18f, dt));
            }
            else if (_hitImages[0].color.a > 0f)
            {
                foreach (var img in _hitImages) img.color = Color.clear;
            }

            // Waffeninfo
            _weaponText.text = _weapon.DisplayName.ToUpperInvariant();
            // An icon lookup happens only when the displayed name differs from the cached one, for
            // example after a weapon switch.
            if (_iconFor != _weapon.DisplayName)
            {
                // Pro DisplayName gecacht – Icons.Weapon findet/erzeugt das Sprite, nicht jeden Frame neu.
                _iconFor = _weapon.DisplayName;
                _weaponIcon.sprite = Icons.Weapon(_weapon.Data);
                // The icon is hidden when no sprite is found for the weapon's data.
                _weaponIcon.enabled = _weaponIcon.sprite != null;
            }
            // The rich-text ammo string is rebuilt only when one of the two counts changes.
            if (_weapon.AmmoInMagazine != _lastAmmo || _weapon.ReserveAmmo != _lastReserve)
            {
                _lastAmmo = _weapon.AmmoInMagazine;
                _lastReserve = _weapon.ReserveAmmo;
                // Magazin mit Reserve; bei leerem Magazin wird rot, bei fast leerem gelb markiert.
                bool low = _lastAmmo <= _weapon.Stats.magazineSize / 4;
                string col = _lastAmmo == 0 ? "#FF4A3D" : low ? "#FFC14A" : "#FFFFFF";
                _ammoText.text = $"<color={col}><size=44>{_lastAmmo}</size></color> <size=20><color=#C8CED8>/ {_lastReserve}</color></size>";
                _weaponText.text = _weapon.DisplayName.ToUpperInvariant();
            }

            // Nachladebalken
            bool reloading = _weapon.IsReloading;
            // The bar's background object is the root, so toggling it shows or hides the fill and
            // the label together.
            if (_reloadRoot.activeSelf != reloading) _reloadRoot.SetActive(reloading);
            // While reloading, ShowHint is not called, so the hint keeps whatever state it had
            // before the reload.
            if (reloading)
                _reloadFill.sizeDelta = new Vector2(200f * _weapon.ReloadProgress, _reloadFill.sizeDelta.y);
            else if (_weapon.AmmoInMagazine == 0 && _weapon.ReserveAmmo == 0)
                ShowHint("KEINE MUNITION");
            else if (_weapon.AmmoInMagazine <= _weapon.Stats.magazineSize / 4)
                ShowHint("[R] NACHLADEN");
            else
                ShowHint(null);

            // Leben
            float hp = _health.Normalized;
            _healthFill.sizeDelta = new Vector2(200f * hp, _healthFill.sizeDelta.y);
            // White above half health. Below half it blends from red toward white; at hp 0.25 the
            // blend factor is 0.5, halfway between them.
            _healthFill.GetComponent<Image>().color = hp > 0.5f ? HudWhite : Color.Lerp(KillRed, HudWhite, hp * 2f);
            _healthText.text = Mathf.CeilToInt(_health.Current).ToString();

            // Schadensvignette
            _vignette.color = new Color(0.6f, 0f, 0f, Mathf.Clamp01(1f - hp) * 0.45f);

            // Eigener Schaden ausklingen lassen
            if (_damageTimer > 0f)
            {
                _damageTimer -= dt;
                // Alpha is the timer divided by 0.5, so the text stays solid for the first second
                // of its 1.5 s and fades in the last half second. The timer goes below zero, which
                // OnPlayerDamaged treats as an expired streak.
                _damageText.color = new Color(KillRed.r, KillRed.g, KillRed.b, Mathf.Clamp01(_damageTimer / 0.5f));
            }

        }

        /// <summary>
        /// Null or empty hides the hint. The active state and text are written only when they
        /// change.
        /// </summary>
        private void ShowHint(string text)
        {
            bool on = !string.IsNullOrEmpty(text);
            if (_hintText.gameObject.activeSelf != on) _hintText.gameObject.SetActive(on);
            if (on && _hintText.text != text) _hintText.text = text;
        }

        private void UpdateCrosshair(float dt)
        {
            // Falls back to 60° when no camera was found on the bound player.
            float fov = _cam != null ? _cam.fieldOfView : 60f;
            // Streuung der Waffe in Bildschirm-Pixeln;
            // beim Zielen, Sprinten oder im Tod sanft ausblendend.
            float pix = Mathf.Tan(_weapon.CurrentSpread * Mathf.Deg2Rad) / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * RefHalfHeight + 5f;
            // Indices 0 and 1 are the vertical bars created in BuildUi. The extra 6 is half a
            // bar's 12-unit length, so each bar's inner end sits at the gap.
            _crossLines[0].anchoredPosition = new Vector2(0, pix + 6);     // oben
            _crossLines[1].anchoredPosition = new Vector2(0, -pix - 6);    // unten
            _crossLines[2].anchoredPosition = new Vector2(-pix - 6, 0);    // links
            _crossLines[3].anchoredPosition = new Vector2(pix + 6, 0);     // rechts

            bool hide = _weapon.AimProgress > 0.4f || _weapon.IsSprinting || _health.IsDead;
            // At 10 per second, a full fade in or out takes 0.1 s.
            _crossAlpha = Mathf.MoveTowards(_crossAlpha, hide ? 0f : 1f, dt * 10f);
            Color c = new Color(HudWhite.r, HudWhite.g, HudWhite.b, HudWhite.a * _crossAlpha);
            foreach (var ln in _crossImages) ln.color = c;
            _crossDot.color = c;
        }

        // ----------------------------------------------------------------- UI-Aufbau

        private void BuildUi()
        {
            var go = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            _canvasRoot = go;
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching height only means one canvas unit is always 1/1080 of the screen height,
            // which is what RefHalfHeight relies on.
            scaler.matchWidthOrHeight = 1f;
            Transform root = go.transform;

            // Schadensvignette
            _vignette = Img("DamageVignette", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Color.clear);
            var vrt = _vignette.rectTransform;
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.sizeDelta = Vector2.zero;

            // Fadenkreuz: vier Balken mit kleinem Mittelpunkt; Abstand wird laufend eingestellt
            Vector2 center = new Vector2(0.5f, 0.5f);
            _crossLines = new RectTransform[4];
            _crossImages = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                // The first two bars are vertical, matching the top and bottom slots that
                // UpdateCrosshair positions.
                bool vertical = i < 2;
                var img = Img($"Cross{i}", root, center, center, Vector2.zero,
                    vertical ? new Vector2(2.5f, 12f) : new Vector2(12f, 2.5f), HudWhite);
                img.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.5f);
                _crossImages[i] = img;
                _crossLines[i] = img.rectTransform;
            }
            _crossDot = Img("CrossDot", root, center, center, Vector2.zero, new Vector2(3, 3), HudWhite);

            // Treffermarker
            _hitmarker = Rect("Hitmarker", root, center, center, Vector2.zero, new Vector2(60, 60));
            // Rotating the container by 45° turns the plus-shaped bars into an X. The children
            // start clear and only get color from OnHitConfirmed.
            _hitmarker.localRotation = Quaternion.Euler(0, 0, 45);
            _hitImages = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                bool vertical = i < 2;
                // Even indices sit on the positive side, so 0 is on top, 1 below, 2 to the right
                // and 3 to the left before the rotation.
                float side = (i % 2 == 0) ? 1f : -1f;
                Vector2 pos = vertical ? new Vector2(0, side * 15f) : new Vector2(side * 15f, 0);
                _hitImages[i] = Img($"Hit{i}", _hitmarker, center, center, pos,
                    vertical ? new Vector2(3, 12) : new Vector2(12, 3), Color.clear);
            }

            // Munition unten rechts:
            // Zahl für das Magazin, dezente Nummer für die Reserve.
            Vector2 lowerRight = new Vector2(1f, 0f);
            _ammoText = Txt("Ammo", root, lowerRight, lowerRight, new Vector2(-40, 26), new Vector2(220, 56),
                20, TextAnchor.LowerRight, FontStyle.Bold);
            _weaponText = Txt("WeaponName", root, lowerRight, lowerRight, new Vector2(-40, 84), new Vector2(300, 20),
                14, TextAnchor.LowerRight, FontStyle.Bold);
            _weaponText.color = new Color(1, 1, 1, 0.7f);

            // Kleines Waffen-Icon über dem Waffennamen
            _weaponIcon = Icons.Create("WeaponIcon", root, lowerRight, lowerRight, new Vector2(-40, 106),
                new Vector2(120, 40), null, new Color(1, 1, 1, 0.8f));

            // Lebensbalken mit Zahl
            var hpBack = Img("HealthBack", root, Vector2.zero, Vector2.zero, new Vector2(48, 38), new Vector2(200, 4),
                new Color(0, 0, 0, 0.45f));
            // The left-edge anchor and pivot make width changes grow the fill to the right from
            // the bar's start; the reload fill works the same way.
            _healthFill = Img("HealthFill", hpBack.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(200, 4), HudWhite).rectTransform;
            _healthText = Txt("HealthText", root, Vector2.zero, Vector2.zero, new Vector2(48, 48), new Vector2(100, 26),
                18, TextAnchor.LowerLeft, FontStyle.Bold);

            // Erlittener Schaden: Summe und Quelle der laufenden Serie (wird in Update ausgeblendet)
            _damageText = Txt("DamageTaken", root, Vector2.zero, Vector2.zero, new Vector2(100, 48), new Vector2(400, 26),
                15, TextAnchor.LowerLeft, FontStyle.Bold);
            // The text starts clear, so nothing shows until the first damage event gives it color.
            _damageText.color = Color.clear;

            // Nachladebalken (unter der Mitte)
            var rlBack = Img("ReloadBack", root, center, center, new Vector2(0, -70), new Vector2(200, 5),
                new Color(0, 0, 0, 0.45f));
            // This reference is the background object; Update toggles it to show or hide the
            // reload bar.
            _reloadRoot = rlBack.gameObject;
            _reloadFill = Img("ReloadFill", rlBack.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(0, 5), HudWhite).rectTransform;
            Txt("ReloadLabel", rlBack.transform, center, center, new Vector2(0, 18), new Vector2(300, 30),
                18, TextAnchor.MiddleCenter, FontStyle.Bold).text = "NACHLADEN";
            _reloadRoot.SetActive(false);

            // Hinweistext unter dem Nachladebalken (Munition/Nachladen)
            _hintText = Txt("Hint", root, center, center, new Vector2(0, -110), new Vector2(400, 30),
                20, TextAnchor.MiddleCenter, FontStyle.Bold);
            _hintText.color = new Color(1f, 0.8f, 0.3f, 0.95f);
            _hintText.gameObject.SetActive(false);

            // Abschuss-Rückmeldung: XP-Summe, Totenkopf und Medaillenzeilen daneben
            var feed = Rect("KillFeedback", root, center, new Vector2(0, 1), new Vector2(48, 30), new Vector2(480, 160));
            _feedGroup = feed.gameObject.AddComponent<CanvasGroup>();
            _feedGroup.alpha = 0f;
            _xpText = Txt("Xp", feed, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 2), new Vector2(110, 26),
                22, TextAnchor.MiddleRight, FontStyle.Bold);
            _skull = Img("Skull", feed, new Vector2(0, 1), new Vector2(0, 1), new Vector2(118, -2), new Vector2(18, 18),
                new Color(1, 1, 1, 0.95f));
            _skull.sprite = SkullSprite();
            // Medal rows start 142 units right of the feed's left edge, after the XP text and the
            // skull.
            _medalRoot = Rect("Medals", feed, new Vector2(0, 1), new Vector2(0, 1), new Vector2(142, 0), new Vector2(320, 160));
            _deathText = Txt("DeathText", root, center, center, new Vector2(0, 120), new Vector2(900, 100),
                32, TextAnchor.MiddleCenter, FontStyle.Bold);
            _deathText.color = KillRed;
            _deathText.gameObject.SetActive(false);

            _help = Txt("Controls", root, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 14), new Vector2(1400, 24),
                13, TextAnchor.LowerCenter, FontStyle.Normal);
            _help.text = "WASD Bewegen   Shift Sprinten   Strg/C Ducken   Leertaste Springen   R Nachladen   G/Q Ausrüstung   F Feldausrüstung   V Messer   B Klasse   Tab Punkte   Esc Menü";
            _help.color = new Color(1, 1, 1, 0.5f);
            // The controls bar stays hidden until Bind enables it.
            _help.gameObject.SetActive(false);
        }

        /// <summary>
        /// With both anchors at one point, sizeDelta is the absolute size. SetParent with false
        /// keeps the local values set afterwards as they are.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        private static Image Img(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Color color)
        {
            var img = Rect(name, parent, anchor, pivot, pos, size).gameObject.AddComponent<Image>();
            img.color = color;
            // Raycasting is turned off so the HUD never blocks pointer input meant for other UI.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// This is an instance method because it reads _font. Text overflows instead of wrapping or
        /// clipping, and rich text carries the inline colors and sizes used for ammo, XP and death
        /// messages.
        /// </summary>
        private Text Txt(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size,
            int fontSize, TextAnchor align, FontStyle style)
        {
            var t = Rect(name, parent, anchor, pivot, pos, size).gameObject.AddComponent<Text>();
            t.font = _font;
            t.fontSize = fontSize;
            t.fontStyle = style;
            t.alignment = align;
            t.color = HudWhite;
            t.raycastTarget = false;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }
    }
}
