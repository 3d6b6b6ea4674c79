/*
 * Periodic lightning. After an initial 6–14 s wait, a coroutine alternates flashes with pauses of
 * minDelay–maxDelay seconds. Each flash drives the optional Light and the global ambient intensity
 * together through Set, then plays a procedurally built thunder clip after a delay. The ambient
 * value captured in Start is the baseline that Set scales from and that OnDestroy restores.
 */
using System.Collections;
using UnityEngine;

namespace Nightfall.Effects
{
    public class LightningFlash : MonoBehaviour
    {
        public float minDelay = 15f;
        public float maxDelay = 45f;
        public Light lightning;
        public float flashIntensity = 1.6f;
        public float ambientBoost = 2.2f;
        [Range(0f, 1f)] public float thunderVolume = 0.55f;

        private AudioSource _audio;
        private AudioClip _thunder;
        /// <summary>
        /// Ambient intensity from Start; every flash scales from it.
        /// </summary>
        private float _ambient;

        private void Start()
        {
            _audio = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 plays the thunder as 2D sound, independent of listener position.
            _audio.spatialBlend = 0f;
            _audio.playOnAwake = false;
            _thunder = MakeThunder();
            _ambient = RenderSettings.ambientIntensity;
            // The light starts dark, so it only shows during flashes.
            if (lightning != null) lightning.intensity = 0f;
            StartCoroutine(Loop());
        }

        private void OnDestroy()
        {
            if (lightning != null) lightning.intensity = 0f;
            RenderSettings.ambientIntensity = _ambient;
        }

        private IEnumerator Loop()
        {
            yield return new WaitForSeconds(Random.Range(6f, 14f));
            while (true)
            {
                // Yielding the nested enumerator runs the whole flash, thunder delay included,
                // before the next pause starts.
                yield return Flash();
                yield return new WaitForSeconds(Random.Range(minDelay, maxDelay));
            }
        }

        private IEnumerator Flash()
        {
            if (lightning != null)
                lightning.transform.rotation = Quaternion.Euler(Random.Range(35f, 70f), Random.Range(0f, 360f), 0f);

            // 60% of flashes have two pulses, the rest three. Each pulse is a bright 0.7–1 burst
            // followed by a dim 0.05–0.2 glow.
            int pulses = Random.value < 0.6f ? 2 : 3;
            for (int i = 0; i < pulses; i++)
            {
                Set(Random.Range(0.7f, 1f));
                yield return new WaitForSeconds(Random.Range(0.04f, 0.09f));
                Set(Random.Range(0.05f, 0.2f));
                yield return new WaitForSeconds(Random.Range(0.05f, 0.12f));
            }
            // Fully dark again before the thunder delay.
            Set(0f);

            yield return new WaitForSeconds(Random.Range(0.5f, 2.8f));
            if (_audio != null && _thunder != null)
                _audio.PlayOneShot(_thunder, thunderVolume * Random.Range(0.6f, 1f));
        }

        private void Set(float strength)
        {
            if (lightning != null) lightning.intensity = flashIntensity * strength;
            // Ambient becomes base × (1 + (boost − 1) × strength): base 1, boost 2.2 and strength
            // 1 give 2.2, and strength 0 restores the base.
            RenderSettings.ambientIntensity = _ambient + (ambientBoost - 1f) * _ambient * strength;
        }

        private static AudioClip MakeThunder()
        {
            // 4.2 s of mono audio at 22050 Hz is ceil(92610) = 92610 samples. The fixed seed 7
            // makes the clip identical on every run.
            int rate = 22050;
            int len = Mathf.CeilToInt(rate * 4.2f);
            float[] data = new float[len];
            System.Random rnd = new System.Random(7);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)rate;
                float white = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Two one-pole low-pass filters on white noise: 0.018 keeps a deep rumble, and
                // 0.12 keeps a brighter crack.
                lp1 += (white - lp1) * 0.018f;
                lp2 += (white - lp2) * 0.12f;
                // The rumble decays as exp(−0.9t), modulated by a product of two sines so it
                // rolls. The crack dies much faster as exp(−18t).
                float env = Mathf.Exp(-t * 0.9f) * (0.7f + 0.3f * Mathf.Sin(t * 11f) * Mathf.Sin(t * 3.1f));
                float crack = Mathf.Exp(-t * 18f);
                float s = (lp1 * 3.2f) * env + (lp2 * 0.8f) * crack;
                // Clamped to −1..1 and faded in over the first 1/60 s, so playback doesn't start
                // with a click.
                data[i] = Mathf.Clamp(s, -1f, 1f) * Mathf.Min(1f, t * 60f);
            }
            AudioClip clip = AudioClip.Create("Donner", len, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
