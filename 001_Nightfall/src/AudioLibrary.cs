/*
 * Holds every sound-effect reference in one ScriptableObject asset that is loaded from Resources
 * on first access, and plays positional one-shot sounds through a shared ring of 24 pooled
 * AudioSources. Instance remembers that it has tried to load, so a missing asset gives null once
 * and is not searched for again. ResetStatics clears the cached asset and the pool before the
 * first scene of a play session, so the next access reloads and rebuilds them. PlayAt creates the
 * pool on its first call.
 */
using UnityEngine;

namespace Nightfall
{
    /// Alle Soundeffekte des Spiels an einer Stelle – austauschbar gegen echte Audio-Dateien, ohne
    /// den übrigen Code anzufassen. Die Bibliothek wird aus Resources/NightfallAudio geladen;
    /// fehlt die Datei, bleibt das Spiel stumm statt abzustürzen. Für Felder mit mehreren Clips
    /// zieht Pick zufällig einen davon.
    [CreateAssetMenu(menuName = "Nightfall/Audio-Bibliothek", fileName = ResourceName)]
    public class AudioLibrary : ScriptableObject
    {
        public const string ResourceName = "NightfallAudio";

        [Header("Menü")]
        public AudioClip uiHover;
        public AudioClip uiClick;
        public AudioClip uiTab;
        public AudioClip uiBack;
        public AudioClip uiError;
        public AudioClip lobbyJoined;
        public AudioClip matchStart;

        [Header("Waffe")]
        public AudioClip reloadStart;
        public AudioClip reloadEnd;
        public AudioClip dryFire;

        [Header("Einschläge")]
        public AudioClip[] impactConcrete;
        public AudioClip[] impactMetal;
        public AudioClip[] impactWood;
        public AudioClip[] impactFlesh;

        [Header("Schritte")]
        public AudioClip[] footstepConcrete;
        public AudioClip[] footstepWood;

        [Header("Ausrüstung")]
        public AudioClip[] explosion;
        public AudioClip flashBang;
        public AudioClip smokeHiss;
        public AudioClip[] grenadeBounce;
        public AudioClip pinPull;
        public AudioClip throwWhoosh;
        public AudioClip knifeHit;
        public AudioClip claymoreArm;
        public AudioClip meleeSwing;
        public AudioClip meleeHit;

        private static AudioLibrary _instance;
        private static bool _loaded;

        public static AudioLibrary Instance
        {
            get
            {
                // The separate _loaded flag records that the lookup ran, so a null result stays
                // cached instead of repeating Resources.Load on every access; callers must cope
                // with a null Instance.
                if (!_loaded) { _instance = Resources.Load<AudioLibrary>(ResourceName); _loaded = true; }
                return _instance;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Setting _pool to null makes the next PlayAt build a fresh set of sources.
            _instance = null; _loaded = false; _pool = null;
        }

        /// <summary>
        /// Null or empty arrays give null, which PlayAt ignores; Random.Range with int bounds
        /// excludes the upper bound, so three clips yield index 0, 1 or 2.
        /// </summary>
        public static AudioClip Pick(AudioClip[] clips)
            => (clips == null || clips.Length == 0) ? null : clips[Random.Range(0, clips.Length)];

        private const int PoolSize = 24;
        private static AudioSource[] _pool;
        private static int _next;

        /// Räumlicher Einmal-Ton an einem Punkt – für fremde Schüsse, Detonationen, Einschläge.
        public static void PlayAt(AudioClip clip, Vector3 position, float volume = 1f,
                                  float pitchVariance = 0.06f, float maxDistance = 60f)
        {
            if (clip == null) return;
            // Unity's == null is also true for destroyed objects, so the pool is rebuilt when it
            // was never created or its first source has been destroyed; only element 0 is checked.
            if (_pool == null || _pool[0] == null)
            {
                var host = new GameObject("[WorldAudio]");
                // The pooled sources live under one host that survives scene loads.
                Object.DontDestroyOnLoad(host);
                _pool = new AudioSource[PoolSize];
                for (int i = 0; i < PoolSize; i++)
                {
                    var source = new GameObject("Source").AddComponent<AudioSource>();
                    source.transform.SetParent(host.transform, false);
                    source.playOnAwake = false;
                    // Fully 3D with linear rolloff: full volume within 1.5 m, falling to silence
                    // at the per-call maxDistance.
                    source.spatialBlend = 1f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.minDistance = 1.5f;
                    _pool[i] = source;
                }
            }
            var s = _pool[_next];
            // Round robin: from _next 23 it wraps to (23 + 1) % 24 = 0, so the 25th sound reuses
            // the first source.
            _next = (_next + 1) % PoolSize;
            s.transform.position = position;
            s.maxDistance = maxDistance;
            // With the default variance of 0.06 the pitch lands between 0.94 and 1.06.
            s.pitch = 1f + Random.Range(-pitchVariance, pitchVariance);
            s.PlayOneShot(clip, volume);
        }
    }
}
