using UnityEngine;
using UnityEngine.Rendering;

namespace Nightfall.Equipment
{
    /// <summary>
    /// World effects of detonating equipment, built from primitives: fireball, smoke, flash and
    /// stun bursts with their light and sound. Purely visual; damage and the blinding of the local
    /// player are worked out by ThrowableProjectile.
    /// </summary>
    public static class EquipmentEffects
    {
        static readonly Color Fire = new Color(1f, 0.55f, 0.15f, 0.95f);
        static readonly Color Soot = new Color(0.18f, 0.17f, 0.16f, 0.8f);
        static readonly Color Smoke = new Color(0.72f, 0.74f, 0.76f, 0.92f);
        static readonly Color FlashWhite = new Color(1f, 1f, 0.95f, 1f);
        static readonly Color StunBlue = new Color(0.55f, 0.7f, 1f, 0.9f);

        const int SmokePuffs = 9;
        /// <summary>Seconds a smoke cloud takes to billow up and to thin out again.</summary>
        const float SmokeGrow = 1.5f, SmokeFade = 3f;

        static Material _material;

        public static void Explosion(Vector3 position, float radius)
        {
            // Shell arguments: start size, end size, grow, hold and fade seconds, drift per
            // second. The fireball reaches 0.7 × radius within 0.12 s.
            Shell(position, Fire, 0.3f, radius * 0.7f, 0.12f, 0.05f, 0.3f, Vector3.zero);
            Shell(position + Vector3.up * 0.3f, Soot, 0.5f, radius * 0.9f, 0.6f, 0.4f, 1.6f, Vector3.up * 0.6f);
            Flare(position + Vector3.up * 0.5f, new Color(1f, 0.6f, 0.25f), 8f, radius * 3f, 0.4f);

            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(AudioLibrary.Pick(lib.explosion), position, 1f, 0.08f, 150f);
        }

        public static void SmokeCloud(Vector3 position, float radius, float duration)
        {
            // The puffs hold for the duration less their build-up and fade.
            float hold = Mathf.Max(0f, duration - SmokeGrow - SmokeFade);
            for (int i = 0; i < SmokePuffs; i++)
            {
                // Puffs start within 0.55 × radius of the centre, so with sizes near radius the
                // cloud's edge reaches roughly 1.5 × radius across.
                Vector2 spread = Random.insideUnitCircle * radius * 0.55f;
                Vector3 at = position + new Vector3(spread.x, Random.Range(0.6f, 2.2f), spread.y);
                float size = radius * Random.Range(0.8f, 1.1f);
                // Growth time is jittered to 1.05–1.8 s so the puffs do not swell in step.
                Shell(at, Smoke, 0.4f, size, SmokeGrow * Random.Range(0.7f, 1.2f), hold, SmokeFade,
                    Vector3.up * Random.Range(0.02f, 0.08f));
            }

            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.smokeHiss, position, 0.8f, 0.05f, 40f);
        }

        public static void FlashBurst(Vector3 position)
        {
            Shell(position, FlashWhite, 0.2f, 1.6f, 0.06f, 0.04f, 0.25f, Vector3.zero);
            Flare(position + Vector3.up * 0.3f, Color.white, 14f, 25f, 0.35f);

            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.flashBang, position, 1f, 0.04f, 90f);
        }

        public static void StunBurst(Vector3 position)
        {
            Shell(position, StunBlue, 0.2f, 2.4f, 0.1f, 0.05f, 0.4f, Vector3.zero);
            Flare(position + Vector3.up * 0.3f, new Color(0.6f, 0.75f, 1f), 8f, 16f, 0.5f);

            var lib = AudioLibrary.Instance;
            if (lib != null) AudioLibrary.PlayAt(lib.flashBang, position, 0.75f, 0.1f, 70f);
        }

        static Material ShellMaterial
        {
            get
            {
                if (_material != null) return _material;
                _material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                // Transparent surface, so the shells can fade through their colour's alpha.
                _material.SetFloat("_Surface", 1f);
                _material.SetFloat("_Blend", 0f);
                // 5 and 10 are BlendMode.SrcAlpha and OneMinusSrcAlpha: ordinary alpha blending.
                _material.SetFloat("_SrcBlend", 5f);
                _material.SetFloat("_DstBlend", 10f);
                // No depth writes, so overlapping shells do not hide one another.
                _material.SetFloat("_ZWrite", 0f);
                _material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                _material.SetColor("_BaseColor", Color.white);
                return _material;
            }
        }

        static void Shell(Vector3 position, Color color, float fromSize, float toSize, float grow, float hold,
            float fade, Vector3 drift)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "EffectShell";
            // No collider: an effect never blocks shots, throws or movement.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.position = position;
            var r = go.GetComponent<Renderer>();
            // Every shell shares this one material; per-shell colour comes from a
            // MaterialPropertyBlock in EffectFade.
            r.sharedMaterial = ShellMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.AddComponent<EffectFade>().Play(r, null, color, fromSize, toSize, grow, hold, fade, drift);
        }

        static void Flare(Vector3 position, Color color, float intensity, float range, float fade)
        {
            var go = new GameObject("EffectLight");
            go.transform.position = position;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            // Size 1 to 1 with no grow or hold: the light starts fading at once.
            go.AddComponent<EffectFade>().Play(null, light, color, 1f, 1f, 0f, 0f, fade, Vector3.zero);
        }
    }

    /// <summary>
    /// Grows a shell from one size to another, holds it, then fades its colour (and light) out and
    /// removes the object.
    /// </summary>
    public class EffectFade : MonoBehaviour
    {
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        Renderer _renderer;
        Light _light;
        MaterialPropertyBlock _block;
        Color _color;
        Vector3 _drift;
        float _fromSize, _toSize, _grow, _hold, _fade, _intensity, _start;

        public void Play(Renderer renderer, Light light, Color color, float fromSize, float toSize,
            float grow, float hold, float fade, Vector3 drift)
        {
            _renderer = renderer;
            _light = light;
            _color = color;
            _fromSize = fromSize;
            _toSize = toSize;
            _grow = grow;
            _hold = hold;
            // Kept above zero because Apply divides by _fade.
            _fade = Mathf.Max(0.01f, fade);
            _drift = drift;
            _intensity = light != null ? light.intensity : 0f;
            _block = new MaterialPropertyBlock();
            // Time.time is scaled time, so effects freeze while timeScale is 0.
            _start = Time.time;
            Apply(0f);
        }

        void Update()
        {
            float t = Time.time - _start;
            if (t >= _grow + _hold + _fade)
            {
                Destroy(gameObject);
                return;
            }
            transform.position += _drift * Time.deltaTime;
            Apply(t);
        }

        void Apply(float t)
        {
            // Fading begins once the shell has grown and held.
            float alpha = 1f - Mathf.Clamp01((t - _grow - _hold) / _fade);
            // A grow of 0 means full size at once and avoids dividing by zero.
            float grown = _grow > 0f ? Ease.OutCubic(t / _grow) : 1f;
            transform.localScale = Vector3.one * Mathf.Lerp(_fromSize, _toSize, grown);
            if (_renderer != null)
            {
                // alpha multiplies the colour's own alpha, e.g. smoke never exceeds 0.92.
                _block.SetColor(BaseColorId, new Color(_color.r, _color.g, _color.b, _color.a * alpha));
                _renderer.SetPropertyBlock(_block);
            }
            // The light drops off faster than the shell, as a flash does.
            if (_light != null) _light.intensity = _intensity * alpha * alpha;
        }
    }
}
