/*
 * Animates a Light's intensity every frame around baseIntensity. It blends two Perlin noise
 * samples at different speeds and can add short random dropouts that cut the light to 12%.
 */
using UnityEngine;

namespace Nightfall.Effects
{
    [RequireComponent(typeof(Light))]
    public class FlickerLight : MonoBehaviour
    {
        public float baseIntensity = 1f;
        [Range(0f, 1f)] public float amount = 0.3f;
        public float speed = 7f;

        [Tooltip("Wahrscheinlichkeit pro Sekunde, dass das Licht kurz fast ausgeht.")]
        public float dropoutChance;

        private Light _light;
        private float _seed;
        private float _dropoutUntil;

        private void Awake()
        {
            _light = GetComponent<Light>();
            // A random seed row gives each light its own noise pattern.
            _seed = Random.value * 100f;
            // A non-positive baseIntensity adopts the intensity already set on the Light.
            if (baseIntensity <= 0f) baseIntensity = _light.intensity;
        }

        private void Update()
        {
            float t = Time.time;
            float noise = Mathf.PerlinNoise(t * speed, _seed) * 2f - 1f;
            float fastNoise = Mathf.PerlinNoise(t * speed * 2.7f, _seed + 9f) * 2f - 1f;
            // Both noises are mapped to -1..1 and weighted 0.7/0.3, so the factor stays within 1 ±
            // amount: 0.7 to 1.3 at amount 0.3.
            float intensity = 1f + amount * (noise * 0.7f + fastNoise * 0.3f);

            // Chance per second times deltaTime gives a per-frame probability. A new dropout only
            // starts after the previous one ends and lasts 0.08–0.35 s.
            if (dropoutChance > 0f && t > _dropoutUntil && Random.value < dropoutChance * Time.deltaTime)
                _dropoutUntil = t + Random.Range(0.08f, 0.35f);
            if (t < _dropoutUntil) intensity *= 0.12f;

            _light.intensity = Mathf.Max(0f, baseIntensity * intensity);
        }
    }
}
