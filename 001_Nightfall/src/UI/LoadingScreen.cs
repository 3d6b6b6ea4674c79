using Nightfall.Content;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Full-screen loading screen for the way from the lobby through the Loading scene to the map:
    /// map, mode, description and a status line. It lives on across scene loads and hides itself
    /// once the map is up.
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        /// <summary>Shown when the loading screen comes up without a map (the Loading scene on its own).</summary>
        public static MapDefinition DefaultMap;

        /// <summary>The maps of the build; a loaded scene with one of their scene names is a map.</summary>
        public static MapDefinition[] KnownMaps;

        private const float FadeTime = 0.5f;

        private static LoadingScreen _instance;

        private GameObject _canvas;
        private CanvasGroup _group;
        private RawImage _shot;
        private Text _title, _mode, _description, _status;
        private RectTransform _bar;
        private float _shownAt;
        private float _fadeFrom = -1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            DefaultMap = null;
            KnownMaps = null;
            _instance = null;
        }

        /// <summary>Creates the (hidden) loading screen once; it survives scene loads.</summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("LoadingScreen");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LoadingScreen>();
            _instance.Build();
        }

        /// <summary>Covers the screen with the map (or DefaultMap) and the status line.</summary>
        public static void Show(string status, MapDefinition map)
        {
            Ensure();
            _instance.Present(status, map != null ? map : DefaultMap);
        }

        private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;

        private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The Loading scene is the way in: the screen stays (or comes up) over it.
            if (scene.name == SceneNames.Loading)
            {
                if (!_canvas.activeSelf) Present("KARTE WIRD GELADEN …", DefaultMap);
                return;
            }
            if (!_canvas.activeSelf) return;
            MapDefinition map = Find(scene.name);
            if (map == null)
            {
                // Not a map (back in the menu): nothing to wait for.
                _canvas.SetActive(false);
                return;
            }
            // The map is up: name it, then fade out.
            Fill(map);
            _status.text = "BEREIT";
            _fadeFrom = Time.unscaledTime;
        }

        private static MapDefinition Find(string sceneName)
        {
            if (KnownMaps == null) return null;
            foreach (MapDefinition map in KnownMaps)
            {
                if (map != null && map.sceneName == sceneName) return map;
            }
            return null;
        }

        private void Update()
        {
            if (!_canvas.activeSelf) return;
            // The bar sweeps across once a second while loading.
            float t = Mathf.Repeat(Time.unscaledTime - _shownAt, 1f);
            _bar.anchorMin = new Vector2(Mathf.Clamp01(t * 1.4f - 0.4f), 0f);
            _bar.anchorMax = new Vector2(Mathf.Clamp01(t * 1.4f), 1f);

            if (_fadeFrom >= 0f)
            {
                float k = (Time.unscaledTime - _fadeFrom) / FadeTime;
                _group.alpha = 1f - Mathf.Clamp01(k);
                if (k >= 1f) _canvas.SetActive(false);
            }
        }

        private void Present(string status, MapDefinition map)
        {
            Fill(map);
            _status.text = status;
            _group.alpha = 1f;
            _fadeFrom = -1f;
            _shownAt = Time.unscaledTime;
            _canvas.SetActive(true);
        }

        private void Fill(MapDefinition map)
        {
            _shot.texture = map != null ? map.screenshot : null;
            _shot.color = map != null && map.screenshot != null ? new Color(0.55f, 0.55f, 0.6f) : new Color(0.05f, 0.07f, 0.12f);
            _title.text = map != null ? map.displayName : "";
            _mode.text = map != null ? map.modeName : "";
            _description.text = map != null ? map.description : "";
        }

        private void Build()
        {
            Canvas canvas = UiFactory.Canvas("Loading Canvas", transform, 500);
            _canvas = canvas.gameObject;
            _group = _canvas.AddComponent<CanvasGroup>();
            Transform root = canvas.transform;

            // Blocks every click to the scene below while shown.
            Image back = UiFactory.Image("Backdrop", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                new Color(0.02f, 0.03f, 0.05f, 1f), raycast: true);
            UiFactory.Stretch(back.rectTransform);
            _shot = UiFactory.RawImage("Screenshot", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, null, Color.white);
            UiFactory.Stretch(_shot.rectTransform);
            RawImage fade = UiFactory.RawImage("Fade", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
                UiFactory.VerticalFade, new Color(0f, 0f, 0f, 0.9f));
            fade.rectTransform.anchorMin = Vector2.zero;
            fade.rectTransform.anchorMax = new Vector2(1f, 0.55f);
            fade.rectTransform.offsetMin = fade.rectTransform.offsetMax = Vector2.zero;

            Vector2 bottomLeft = Vector2.zero;
            UiFactory.Text("Logo", root, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(90f, -60f), new Vector2(600f, 40f),
                30, TextAnchor.UpperLeft, FontStyle.Bold).text = $"<color=#{UiFactory.Accent.ToHex()}>NIGHT</color>FALL";
            UiFactory.Image("Accent", root, bottomLeft, bottomLeft, new Vector2(90f, 236f), new Vector2(6f, 96f), UiFactory.Accent);
            _title = UiFactory.Text("Map", root, bottomLeft, bottomLeft, new Vector2(114f, 270f), new Vector2(1200f, 70f),
                64, TextAnchor.LowerLeft, FontStyle.Bold);
            _mode = UiFactory.Text("Mode", root, bottomLeft, bottomLeft, new Vector2(116f, 236f), new Vector2(1200f, 30f),
                22, TextAnchor.LowerLeft, FontStyle.Bold);
            _mode.color = UiFactory.Accent;
            _description = UiFactory.Text("Description", root, bottomLeft, bottomLeft, new Vector2(116f, 150f), new Vector2(900f, 70f),
                20, TextAnchor.UpperLeft);
            _description.horizontalOverflow = HorizontalWrapMode.Wrap;
            _description.color = UiFactory.Muted;

            _status = UiFactory.Text("Status", root, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-90f, 96f), new Vector2(800f, 30f),
                20, TextAnchor.LowerRight, FontStyle.Bold);
            Image track = UiFactory.Image("Track", root, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-90f, 80f),
                new Vector2(420f, 4f), new Color(1f, 1f, 1f, 0.12f));
            _bar = UiFactory.Image("Bar", track.transform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, UiFactory.Accent).rectTransform;
            UiFactory.Stretch(_bar);

            _canvas.SetActive(false);
        }
    }
}
