/*
 * Two independent HUD pieces share this file. WeaponPreview builds one static stage far below the
 * scene, with a camera, three point lights and a pivot holding the weapon models, and each
 * instance shows that camera's texture in a RawImage. Its Show switches on the one matching model,
 * applies its attachments and recenters and rescales it. UnlockToastHud subscribes to player and
 * weapon level-up events, turns each into a Toast and queues it. Its Update then plays queued
 * toasts strictly one after another, with Show rebuilding the chip row and a single timer driving
 * the fade, badge, glow and line.
 */
using System.Collections.Generic;
using Nightfall.Accounts;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Renders a weapon model on an off-screen stage into a texture shown in the UI. The model turns
    /// slowly on its own until the player drags it.
    /// </summary>
    public class WeaponPreview : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
    {
        /// <summary>
        /// Placed 2000 units below the origin so the stage's models and lights sit apart from
        /// ordinary scene content.
        /// </summary>
        static readonly Vector3 StagePosition = new Vector3(0, -2000, 0);
        /// <summary>
        /// These statics are shared by every instance: there is one stage, pivot, camera, texture
        /// and model set no matter how many previews exist.
        /// </summary>
        static Transform _stage, _pivot;
        static Camera _camera;
        static RenderTexture _texture;
        static GameObject _models;

        /// <summary>
        /// Set on the first drag and never cleared, so once the player drags, this instance stops
        /// the automatic spin for good.
        /// </summary>
        bool _dragged;
        Transform _model;

        /// <summary>
        /// Builds the stage on first use, then wraps the shared texture in a RawImage under parent.
        /// raycastTarget must be on, or the image would not receive the drag events that OnDrag
        /// handles.
        /// </summary>
        public static WeaponPreview Create(Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            EnsureStage();
            var raw = UiFactory.RawImage("WeaponPreview", parent, anchor, pivot, pos, size, _texture, Color.white);
            raw.raycastTarget = true;
            return raw.gameObject.AddComponent<WeaponPreview>();
        }

        static void EnsureStage()
        {
            // Already built: later calls reuse the stage the first call created.
            if (_stage != null) return;

            _stage = new GameObject("[WeaponPreviewStage]").transform;
            _stage.position = StagePosition;
            // Kept across scene loads, so the static references stay valid after a scene change.
            DontDestroyOnLoad(_stage.gameObject);

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(_stage, false);

            // The texture is 1024 by 512 with a 16-bit depth buffer, a 2:1 frame that suits long
            // weapon shapes.
            _texture = new RenderTexture(1024, 512, 16) { name = "WeaponPreview" };

            var cam = new GameObject("Camera");
            cam.transform.SetParent(_stage, false);
            cam.transform.localPosition = new Vector3(0, 0.12f, -1.55f);
            cam.transform.localRotation = Quaternion.Euler(4, 0, 0);
            _camera = cam.AddComponent<Camera>();
            _camera.targetTexture = _texture;
            _camera.fieldOfView = 30;
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 6;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.035f, 0.045f, 0.055f, 1);
            // Starts off, and OnEnable turns it on, so nothing renders while no preview is
            // enabled.
            _camera.enabled = false;

            // Three point lights from different sides in warm, cool and orange tints, each with
            // range 4 and no shadows.
            AddLight(new Vector3(-0.8f, 0.9f, -1.2f), 3.5f, new Color(1f, 0.92f, 0.82f));
            AddLight(new Vector3(1.1f, 0.3f, 0.6f), 2f, new Color(0.55f, 0.7f, 1f));
            AddLight(new Vector3(0f, -0.6f, -0.8f), 0.8f, new Color(1f, 0.62f, 0.22f));

            // All models come from one prefab placed under the pivot. If it fails to load, _models
            // stays null and Show returns at once.
            var root = Resources.Load<GameObject>("Weapons/WeaponModels");
            if (root != null)
            {
                _models = Instantiate(root, _pivot);
                _models.name = "Models";
            }
        }

        static void AddLight(Vector3 local, float intensity, Color color)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(_stage, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 4;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
        }

        public void Show(WeaponData data, ulong kit)
        {
            // Without the model set or weapon data, nothing changes and the previous model stays
            // as it was.
            if (_models == null || data == null) return;

            _model = null;
            // Each child is compared with "Model_" plus ModelKey. Matching children stay active
            // and all others are hidden, and _model ends on the last match.
            foreach (Transform child in _models.transform)
            {
                bool on = child.name == "Model_" + data.ModelKey;
                child.gameObject.SetActive(on);
                if (on) _model = child;
            }
            // No child matched: every model is now hidden and there is nothing to center.
            if (_model == null) return;

            AttachmentVisuals.Apply(_model, data, kit, true, false);
            // Centering runs after Apply, so the bounds see the renderers in the state Apply left
            // them.
            Center();
        }

        /// <summary>
        /// Weapon prefabs carry all sorts of scales and pivots, so measure the combined bounds and
        /// put their center on the spin axis; scale so the longest axis fills the frame.
        /// </summary>
        void Center()
        {
            // Reset first so offsets and the scale from a previous Show do not pile up across calls.
            _model.localPosition = Vector3.zero;
            _pivot.localScale = Vector3.one;
            var renderers = _model.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;

            var b = renderers[0].bounds;
            // Only enabled renderers are added, so hidden attachment meshes do not widen the box.
            foreach (var r in renderers) if (r.enabled) b.Encapsulate(r.bounds);
            // Moves the model in world space by the gap between the box center and the pivot,
            // putting the box center on the spin axis.
            _model.position -= b.center - _pivot.position;

            // Height is ignored: the size is the larger of the x and z extents.
            float size = Mathf.Max(b.size.x, b.size.z);
            // With a size of 0.5 the scale is 1.05 / 0.5 = 2.1. A size of 2 gives 0.525, which is
            // raised to 0.6. A size of 0.1 is first raised to 0.2, giving 5.25, which is capped at
            // 2.5.
            _pivot.localScale = Vector3.one * Mathf.Clamp(1.05f / Mathf.Max(0.2f, size), 0.6f, 2.5f);
        }

        void OnEnable()
        {
            // The camera is shared, so whichever instance was enabled or disabled last decides
            // whether it renders.
            if (_camera != null) _camera.enabled = true;
        }

        void OnDisable()
        {
            if (_camera != null) _camera.enabled = false;
        }

        /// <summary>
        /// Starting angle in degrees around the vertical axis.
        /// </summary>
        float _yaw = 200;

        void Update()
        {
            if (_pivot == null) return;
            // Advances 18 degrees per second of unscaled time, so the spin continues while the
            // time scale is zero.
            if (!_dragged) _yaw += Time.unscaledDeltaTime * 18;
            // The pivot is shared, so every active instance writes its own yaw to it each frame.
            _pivot.localRotation = Quaternion.Euler(0, _yaw, 0);
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            _dragged = true;
            // Turns 0.4 degrees per pixel of horizontal pointer movement; dragging right lowers
            // the yaw.
            _yaw -= eventData.delta.x * 0.4f;
        }
    }

    /// <summary>
    /// Queues level-ups of the player and of weapons and shows them one at a time as a toast at the
    /// top of the screen: a badge, a title and up to four of the new unlocks.
    /// </summary>
    public class UnlockToastHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds each toast stays up in total, fades included, so the fade-out begins at 3.7 s.
        /// </summary>
        const float ShowTime = 4.2f;
        const float FadeIn = 0.25f;
        const float FadeOut = 0.5f;

        static readonly Color Gold = new Color(1f, 0.85f, 0.3f);
        static readonly Color Blue = new Color(0.61f, 0.78f, 1f);
        static readonly Color Muted = new Color(0.62f, 0.66f, 0.7f);

        /// <summary>
        /// Toasts waiting their turn; Update takes the next one only after the current one ends.
        /// </summary>
        readonly Queue<Toast> _queue = new Queue<Toast>();
        /// <summary>
        /// Seconds since the current toast began; -1 means no toast is showing.
        /// </summary>
        float _time = -1;

        RectTransform _root;
        RectTransform _items;
        CanvasGroup _group;
        Image _badge;
        Image _glow;
        Image _line;
        Text _kicker;
        Text _title;
        Text _sub;

        /// <summary>
        /// One chip in the unlock row: Label is the small kind line, Name the larger text, and Tint
        /// colors the chip's top edge and its dot.
        /// </summary>
        struct Item
        {
            public Sprite Icon;
            public string Name;
            public string Label;
            public Color Tint;
        }

        struct Toast
        {
            public Sprite Badge;
            public string Kicker;
            public string Title;
            public string Sub;
            public Color Accent;
            public List<Item> Items;
            public bool Weapon;              // wider glow
            public Vector2 BadgeSize;        // weapon paintings are wide rects, ranks square
        }

        void Start()
        {
            Build();
            Progression.LevelUp += OnLevelUp;
            WeaponProgress.LevelUp += OnWeaponLevelUp;
        }

        /// <summary>
        /// Removes the same two handlers Start added, so the static events stop calling into a
        /// destroyed HUD.
        /// </summary>
        void OnDestroy()
        {
            Progression.LevelUp -= OnLevelUp;
            WeaponProgress.LevelUp -= OnWeaponLevelUp;
        }

        void Build()
        {
            var canvas = UiFactory.Canvas("Unlocks", transform, 16);

            var anchor = new Vector2(0.5f, 1);
            _root = UiFactory.Rect("Toast", canvas.transform, anchor, anchor, new Vector2(0, -90), new Vector2(700, 300));
            // Everything in the toast is drawn at three quarters of its laid-out size.
            _root.localScale = Vector3.one * 0.75f;
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0;
            // Alpha starts at 0 and the group never blocks raycasts, so clicks pass through the
            // toast to whatever lies beneath.
            _group.blocksRaycasts = false;

            _glow = UiFactory.Image("Glow", _root, anchor, new Vector2(0.5f, 0.5f), new Vector2(0, -56), new Vector2(220, 220),
                Gold.WithAlpha(0.35f));
            _glow.sprite = NfSprites.Glow(128);

            _badge = UiFactory.Image("Badge", _root, anchor, new Vector2(0.5f, 0.5f), new Vector2(0, -56), new Vector2(96, 96), Color.white);
            _badge.preserveAspect = true;

            _kicker = UiFactory.Text("Kicker", _root, anchor, anchor, new Vector2(0, -112), new Vector2(700, 22), 15, TextAnchor.UpperCenter, FontStyle.Bold, true);
            _title = UiFactory.Text("Title", _root, anchor, anchor, new Vector2(0, -132), new Vector2(700, 50), 40, TextAnchor.UpperCenter, FontStyle.Bold, true);
            _sub = UiFactory.Text("Sub", _root, anchor, anchor, new Vector2(0, -180), new Vector2(700, 22), 15, TextAnchor.UpperCenter, FontStyle.Bold, true);
            _sub.color = Muted;

            _line = UiFactory.Image("Line", _root, anchor, anchor, new Vector2(0, -208), new Vector2(420, 2), Gold);

            _items = UiFactory.Rect("Items", _root, anchor, anchor, new Vector2(0, -218), new Vector2(700, 70));
        }

        void OnLevelUp(int level, List<Unlock> unlocks)
        {
            // Levels 1, 6, 11 and so on count as a promotion and get the other kicker text.
            bool promote = level % 5 == 1;

            var items = new List<Item>();
            foreach (var u in unlocks)
            {
                // Upcoming unlocks are left out of the toast.
                if (u.Upcoming) continue;
                Sprite icon = null;
                if (u.Kind == UnlockKind.Weapon)
                    icon = Icons.Weapon(WeaponCatalog.Load()?.Get(u.WeaponId));
                else if (u.Equipment != Nightfall.Equipment.EquipmentType.None)
                    icon = Icons.Equipment(u.Equipment);

                // Icon stays null for other unlocks, and Show then draws a tinted diamond in its
                // place.
                items.Add(new Item { Icon = icon, Label = u.KindName, Name = u.Name.ToUpperInvariant(), Tint = Color.white });
            }

            // The toast is only queued here; Update shows it later. Weapon stays false, so the
            // square glow is used.
            _queue.Enqueue(new Toast
            {
                Badge = Icons.Rank(level),
                BadgeSize = new Vector2(96, 96),
                Accent = Gold,
                Kicker = promote ? "BEFÖRDERT" : "LEVEL AUFGESTIEGEN",
                Title = $"LEVEL {level}",
                Sub = Progression.RankName(level).ToUpperInvariant(),
                Items = items
            });
        }

        void OnWeaponLevelUp(int weaponId, int level, List<AttachmentData> unlocked)
        {
            // data is null when the catalog or the weapon is missing, and the title then falls
            // back to a generic word.
            var data = WeaponCatalog.Load()?.Get(weaponId);
            var items = new List<Item>();
            foreach (var a in unlocked)
            {
                // lasers show their own color; everything else uses the blue accent
                var tint = a.Look == AttachmentLook.Laser ? Normalize(a.Color) : Blue;
                // Attachment items never carry an icon, so each one shows the diamond in its tint.
                items.Add(new Item { Icon = null, Label = Attachments.SlotName(a.Slot), Name = a.Name.ToUpperInvariant(), Tint = tint });
            }

            // At or above MaxLevel the subtitle shows the max-level text. Otherwise it shows the
            // new-attachments text only when something was unlocked, and is empty if not.
            _queue.Enqueue(new Toast
            {
                Weapon = true,
                Badge = Icons.Weapon(data),
                BadgeSize = new Vector2(230, 80),
                Accent = Blue,
                Kicker = "WAFFENLEVEL AUFGESTIEGEN",
                Title = $"{(data != null ? data.displayName.ToUpperInvariant() : "WAFFE")}  ·  LEVEL {level}",
                Sub = level >= WeaponProgress.MaxLevel ? "HÖCHSTES WAFFENLEVEL" : (items.Count > 0 ? "NEUE AUFSÄTZE" : ""),
                Items = items
            });
        }

        /// <summary>
        /// Scales an over-bright color down so its largest channel is 1, keeping the hue. For
        /// example, (2, 1, 0.5) becomes (1, 0.5, 0.25) with alpha 1. Colors already in range come
        /// back unchanged, alpha included.
        /// </summary>
        static Color Normalize(Color c)
        {
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return m <= 1 ? c : new Color(c.r / m, c.g / m, c.b / m, 1);
        }

        void Update()
        {
            // Waits until Build has created the UI.
            if (_root == null) return;

            // When idle, the next toast starts if one is queued.
            if (_time < 0)
            {
                if (_queue.Count == 0) return;
                Show(_queue.Dequeue());
                _time = 0;
            }

            _time += Time.unscaledDeltaTime;
            // Alpha ramps from 0 to 1 over the first 0.25 s, holds at 1, then falls to 0 over the
            // last 0.5 s. At 0.1 s alpha is 0.4; at 4.0 s it is (4.2 − 4.0) / 0.5 = 0.4.
            float alpha = _time < FadeIn ? _time / FadeIn
                        : _time > ShowTime - FadeOut ? (ShowTime - _time) / FadeOut : 1;
            _group.alpha = Mathf.Clamp01(alpha);

            // the badge drops in with a little overshoot, the glow breathes
            float p = Ease.OutBack(Mathf.Clamp01(_time / 0.45f));
            // The badge grows from 40% to full size over 0.45 s.
            _badge.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.4f, 1f, p);
            // The glow pulses by ±8% of its size.
            _glow.rectTransform.localScale = Vector3.one * (1 + 0.08f * Mathf.Sin(_time * 4));

            // the line draws itself out from the middle
            _line.rectTransform.sizeDelta = new Vector2(420f * Ease.OutCubic(Mathf.Clamp01((_time - 0.15f) / 0.4f)), 2);

            // Back to idle; the next toast, if any, starts on the following frame.
            if (_time >= ShowTime) { _time = -1; _group.alpha = 0; }
        }

        void Show(Toast t)
        {
            _badge.sprite = t.Badge;
            // The badge image is hidden when the toast has no sprite.
            _badge.enabled = t.Badge != null;
            _badge.rectTransform.sizeDelta = t.BadgeSize;

            _glow.color = t.Accent.WithAlpha(0.35f);
            _glow.rectTransform.sizeDelta = t.Weapon ? new Vector2(300, 160) : new Vector2(220, 220);
            _kicker.text = t.Kicker;
            _kicker.color = t.Accent;
            _title.text = t.Title;
            _sub.text = t.Sub;
            _line.color = t.Accent;

            // Removes the previous toast's chips and its overflow label. Destroy takes effect at
            // the end of the frame.
            for (int i = _items.childCount - 1; i >= 0; i--) Destroy(_items.GetChild(i).gameObject);

            // At most four chips are built; the rest are only counted in the overflow line.
            int shown = Mathf.Min(t.Items.Count, 4);
            // Chips are 160 wide with 10-unit gaps and are centered as a row. For three chips the
            // row is 500 wide and x0 = -170, so the centers sit at -170, 0 and 170. With no items
            // the loop does not run.
            float rowWidth = shown * 160 + (shown - 1) * 10;
            float x0 = -rowWidth / 2 + 80;
            for (int i = 0; i < shown; i++)
            {
                var it = t.Items[i];
                var chip = UiFactory.Image("Unlock", _items, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(x0 + i * 170, -6),
                                           new Vector2(160, 60), new Color(0, 0, 0, 0.45f));
                UiFactory.Image("Edge", chip.transform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), Vector2.zero, new Vector2(160, 2), it.Tint);

                if (it.Icon != null)
                    Icons.Create("Icon", chip.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 2), new Vector2(54, 30), it.Icon, Color.white);
                else
                    UiFactory.Image("Dot", chip.transform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(14, 2), new Vector2(14, 14), it.Tint)
                        .sprite = NfSprites.Diamond(64);

                // badged rows leave the icon its own column so it never reaches the words
                float left = it.Icon != null ? 66f : 36f;

                var kind = UiFactory.Text("Label", chip.transform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(left, -8),
                                          new Vector2(160 - left - 4, 16), 11, TextAnchor.UpperLeft, FontStyle.Bold, true);
                kind.text = "NEU · " + it.Label;
                kind.color = Muted;

                var name = UiFactory.Text("Name", chip.transform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(left, 8),
                                          new Vector2(160 - left - 4, 34), 13, TextAnchor.LowerLeft, FontStyle.Bold, true);
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                name.text = it.Name;
            }

            // Overflow line below the chips; six items give "+ 2".
            if (t.Items.Count > shown)
            {
                var more = UiFactory.Text("More", _items, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -70), new Vector2(300, 18), 12, TextAnchor.UpperCenter, FontStyle.Bold, true);
                more.text = $"+ {t.Items.Count - shown} WEITERE";
                more.color = Muted;
            }

            // A sound plays as each toast appears.
            UiSounds.LobbyJoined();
        }
    }
}
