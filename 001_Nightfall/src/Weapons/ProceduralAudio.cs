/*
 * Supplies every weapon sound as an AudioClip. Reload start, reload end and dry fire use clips
 * from AudioLibrary.Instance when it holds them. Otherwise, and for the gunshot, hitmarker and
 * killmarker, the clip is synthesized on first access and cached in a static field. All
 * synthesized clips are mono at SampleRate and go through Create.
 */
using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Sämtliche Waffen-Sounds. Bevorzugt GEKAUFTE Sounds aus der AudioLibrary
    /// (ScriptableObject im Inspector); fehlen sie, greift der prozedurale
    /// Synthesizer als funktionsfähiger Platzhalter.
    /// </summary>
    public static class ProceduralAudio
    {
        /// <summary>
        /// Every sample count and time value below is derived from this rate, so one second is
        /// 44100 samples.
        /// </summary>
        private const int SampleRate = 44100;

        private static AudioClip _gunshot, _hitmarker, _killmarker, _reloadClick, _dryFire;

        /// <summary>
        /// The cache check uses UnityEngine.Object's bool conversion, so a clip that was destroyed
        /// also counts as missing and is built again.
        /// </summary>
        public static AudioClip Gunshot => _gunshot ? _gunshot : _gunshot = MakeGunshot();
        /// <summary>
        /// Makes a 0.05 s blip (2205 samples) at a steady 2200 Hz, because the sweep is 0, fading
        /// at 70 per second.
        /// </summary>
        public static AudioClip Hitmarker => _hitmarker ? _hitmarker : _hitmarker = MakeTone("Hitmarker", 0.05f, 2200f, 0f, 70f, 0.35f);
        /// <summary>
        /// Makes a 0.16 s tone that glides from 900 Hz up to 1600 Hz (900 + 700) and fades more
        /// slowly, at 18 per second.
        /// </summary>
        public static AudioClip Killmarker => _killmarker ? _killmarker : _killmarker = MakeTone("Killmarker", 0.16f, 900f, 700f, 18f, 0.40f);
        // Fallbacks für Klassen/Waffen ohne eigenen Sound.
        public static AudioClip ReloadClick => _reloadClick ? _reloadClick : _reloadClick = MakeClick("ReloadClick", 0.06f, 0.5f);
        private static AudioLibrary Lib => AudioLibrary.Instance;
        /// <summary>
        /// ReloadStart and ReloadEnd share the same synthesized ReloadClick clip when the library
        /// has no clip for them.
        /// </summary>
        public static AudioClip ReloadStart => Lib != null && Lib.reloadStart != null ? Lib.reloadStart : ReloadClick;
        public static AudioClip ReloadEnd => Lib != null && Lib.reloadEnd != null ? Lib.reloadEnd : ReloadClick;
        /// <summary>
        /// The library is checked on every access. Only the synthesized fallback is cached.
        /// </summary>
        public static AudioClip DryFire => Lib != null && Lib.dryFire != null ? Lib.dryFire : (_dryFire ? _dryFire : _dryFire = MakeClick("DryFire", 0.04f, 0.3f));

        /// <summary>Knall + LowPass-Rumpeln + Mechanik-Klick.</summary>
        private static AudioClip MakeGunshot()
        {
            // 0.40 s gives 17640 samples.
            int n = (int)(SampleRate * 0.40f);
            var data = new float[n];
            // The fixed seed makes every build of the gunshot produce the same noise.
            var rnd = new System.Random(1337);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // This one-pole low-pass filter, with a coefficient of 0.07, smooths white noise
                // into the low rumble that boom uses.
                lp += (noise - lp) * 0.07f;
                // Three layers fade at different rates: crack at 70 per second, a 52 Hz body at 22
                // per second, and boom, the longest, at 14 per second.
                float crack = noise * Mathf.Exp(-t * 70f);
                float boom = lp * Mathf.Exp(-t * 14f) * 2.2f;
                float body = Mathf.Sin(2f * Mathf.PI * 52f * t) * Mathf.Exp(-t * 22f);
                // The sum is clamped to ±1 and then scaled, so peaks never go past ±0.85.
                data[i] = Mathf.Clamp(crack * 0.55f + boom + body * 0.6f, -1f, 1f) * 0.85f;
            }
            return Create("Gunshot", data);
        }

        private static AudioClip MakeTone(string name, float length, float freq, float sweep, float decay, float volume)
        {
            int n = (int)(SampleRate * length);
            var data = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                // Phase is added up sample by sample, so the frequency can rise linearly from freq
                // to freq + sweep over the clip without breaking the waveform.
                phase += 2f * Mathf.PI * (freq + sweep * (t / length)) / SampleRate;
                data[i] = Mathf.Sin(phase) * Mathf.Exp(-t * decay) * volume;
            }
            return Create(name, data);
        }

        private static AudioClip MakeClick(string name, float length, float volume)
        {
            int n = (int)(SampleRate * length);
            var data = new float[n];
            // Seeding from the name hash gives ReloadClick and DryFire different noise patterns.
            var rnd = new System.Random(name.GetHashCode());
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // A noise burst fading at 120 per second is mixed with a 1400 Hz ping at half
                // level that fades at 90 per second, and the sum is scaled by volume.
                data[i] = (noise * Mathf.Exp(-t * 120f) + Mathf.Sin(2f * Mathf.PI * 1400f * t) * Mathf.Exp(-t * 90f) * 0.5f) * volume;
            }
            return Create(name, data);
        }

        private static AudioClip Create(string name, float[] data)
        {
            // The clip is mono and not streamed. SetData then writes the samples from offset 0.
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
