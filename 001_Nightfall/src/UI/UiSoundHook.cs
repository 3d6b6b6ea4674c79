/*
 * Attaches UI sounds to selectables: a hover sound on pointer enter or on non-pointer selection,
 * and a click sound for buttons. UiSounds plays every sound through one lazily created, persistent
 * 2D AudioSource. It takes clips from AudioLibrary where an entry exists and otherwise builds a
 * procedural fallback, which is cached for hover, click, tab and back.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>
    /// Gemeinsames UI-Sounddesign: hängt an einer Selectable und spielt den
    /// Hover-Ton beim Betreten (Maus sowie Tastatur-/Stick-Auswahl). Bei Buttons
    /// wird im Start zusätzlich der Klick-Sound angehängt.
    /// </summary>
    [RequireComponent(typeof(Selectable))]
    public class UiSoundHook : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        [Tooltip("Klick-Sound abspielen (aus bei Tabs, die einen eigenen Sound haben).")]
        public bool playClick = true;

        private Selectable _selectable;

        private void Awake()
        {
            _selectable = GetComponent<Selectable>();
        }

        /// <summary>
        /// Subscribing in Start, not Awake, means playClick can still be switched off right after
        /// AddComponent and be respected.
        /// </summary>
        private void Start()
        {
            if (!playClick) return;
            // Only Buttons get the click sound. Other selectables such as sliders or input fields
            // only play the hover sound.
            if (_selectable is Button button)
            {
                button.onClick.AddListener(UiSounds.Click);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_selectable.IsInteractable()) UiSounds.Hover();
        }

        public void OnSelect(BaseEventData eventData)
        {
            // Selection with pointer event data is skipped because OnPointerEnter already covers
            // the mouse. Keyboard or stick navigation triggers the hover sound here.
            if (!(eventData is PointerEventData) && _selectable.IsInteractable()) UiSounds.Hover();
        }
    }

    /// <summary>
    /// Hover-/Klick-Sounds aus der AudioLibrary (uiHover/uiClick/uiTab/uiBack);
    /// fehlt ein Eintrag, wird ein prozeduraler Ton erzeugt und gecacht.
    /// Statics werden bei der Subsystem-Registrierung zurückgesetzt.
    /// </summary>
    public static class UiSounds
    {
        private const int SampleRate = 44100;
        private static AudioSource _source;
        private static AudioClip _hover;
        private static AudioClip _click;
        private static AudioClip _tab;
        private static AudioClip _back;
        private static float _lastHover;

        /// <summary>
        /// Runs at subsystem registration when play starts and clears the cached source and the
        /// hover timer. The procedural clips are not cleared.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _source = null;
            _lastHover = 0f;
        }

        /// <summary>
        /// A spatialBlend of 0 makes the source non-spatial. ignoreListenerPause keeps UI sounds
        /// audible while the AudioListener is paused.
        /// </summary>
        private static AudioSource Source
        {
            get
            {
                if (_source != null) return _source;
                GameObject go = new GameObject("[UiSounds]");
                Object.DontDestroyOnLoad(go);
                _source = go.AddComponent<AudioSource>();
                _source.playOnAwake = false;
                _source.spatialBlend = 0f;
                _source.ignoreListenerPause = true;
                return _source;
            }
        }

        public static void Hover()
        {
            // Hover requests within 40 ms of the last one are dropped, which thins out sound when
            // sweeping across several buttons. Unscaled time keeps this working when timeScale is
            // 0.
            if (Time.unscaledTime - _lastHover < 0.04f) return;
            _lastHover = Time.unscaledTime;
            // A library clip always wins. Otherwise a 0.035 s tone (1543 samples) is built once
            // and cached in _hover.
            AudioClip clip = Lib?.uiHover ?? (_hover != null ? _hover : _hover = Tone("UiHover", 0.035f, 2600f, 400f, 110f, 0.1f));
            Play(clip, 0.45f);
        }

        public static void Click()
        {
            AudioClip clip = Lib?.uiClick ?? (_click != null ? _click : _click = NoiseClick("UiClick"));
            Play(clip, 0.7f);
        }

        public static void Tab()
        {
            AudioClip clip = Lib?.uiTab ?? (_tab != null ? _tab : _tab = Tone("UiTab", 0.09f, 700f, 900f, 35f, 0.22f));
            Play(clip, 0.7f);
        }

        public static void Back()
        {
            AudioClip clip = Lib?.uiBack ?? (_back != null ? _back : _back = Tone("UiBack", 0.09f, 900f, -500f, 35f, 0.2f));
            Play(clip, 0.7f);
        }

        public static void Error()
        {
            // Error, LobbyJoined and MatchStart have no fallback, so without the library entry
            // Play returns silently.
            Play(Lib?.uiError, 0.6f);
        }

        public static void LobbyJoined()
        {
            Play(Lib?.lobbyJoined, 0.6f);
        }

        public static void MatchStart()
        {
            Play(Lib?.matchStart, 0.7f);
        }

        private static AudioLibrary Lib => AudioLibrary.Instance;

        private static void Play(AudioClip clip, float volume)
        {
            if (clip == null) return;
            // The pitch is set on the shared source for each play, giving a small random 0.97–1.03
            // variation.
            Source.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
            Source.PlayOneShot(clip, volume);
        }

        // --- Prozedurale Töne (nur ohne AudioLibrary-Eintrag) ---------

        /// <summary>Abklingender Sinuston mit linearem Frequenz-Sweep.</summary>
        private static AudioClip Tone(string name, float length, float freq, float sweep, float decay, float volume)
        {
            int len = (int)(SampleRate * length);
            float[] data = new float[len];
            float phase = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / SampleRate;
                // The phase is accumulated instead of computed as sin(2πft), so the sweep stays
                // continuous. For UiBack, the frequency falls linearly from 900 Hz to 400 Hz over
                // 0.09 s.
                phase += 2f * Mathf.PI * (freq + sweep * t / length) / SampleRate;
                float a = Mathf.Exp(-t * decay);
                // At 44100 Hz the 3 ms ramp covers the first 132 samples.
                float soft = Mathf.Clamp01(t / 0.003f); // 3 ms Attack gegen Klicks
                data[i] = Mathf.Sin(phase) * a * soft * volume;
            }
            return Create(name, data);
        }

        /// <summary>Klick aus gefiltertem Rauschen und kurzem Sinuskern.</summary>
        private static AudioClip NoiseClick(string name)
        {
            // The clip is 0.08 s long (3528 samples). The fixed seed 7 produces the same noise,
            // and so the same click, every time.
            int len = (int)(SampleRate * 0.08f);
            float[] data = new float[len];
            System.Random rnd = new System.Random(7);
            float lp = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / SampleRate;
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // This is a one-pole low-pass with coefficient 0.25, smoothing the white noise
                // before the envelopes are applied.
                lp += (noise - lp) * 0.25f;                       // Tiefpass-Rauschen
                float env = Mathf.Exp(-t * 180f);                 // Anschlagklick
                // A second, smaller burst begins at 22 ms and decays faster than the first.
                float pop = t > 0.022f ? Mathf.Exp(-(t - 0.022f) * 220f) * 0.6f : 0f;
                float body = Mathf.Sin(2f * Mathf.PI * 1200f * t) * Mathf.Exp(-t * 90f) * 0.4f;
                data[i] = (lp * (env + pop) + body) * 0.35f;
            }
            return Create(name, data);
        }

        private static AudioClip Create(string name, float[] data)
        {
            // Creates a mono, non-streamed clip at 44100 Hz whose length is the sample count.
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
