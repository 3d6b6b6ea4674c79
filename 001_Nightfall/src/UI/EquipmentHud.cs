/*
 * Draws the local player's lethal and tactical counts, a cook-off bar while a throwable is primed,
 * markers pointing at nearby live Frag and Semtex grenades, and full-screen flash and stun
 * overlays with muffled audio and a synthesized ring. Start builds every UI object once, then
 * follows the local player through static spawn and despawn events, caching its equipment, health
 * and camera in Bind. Update runs the screen effects first on every frame, then returns early
 * unless spawned equipment is bound, and otherwise refreshes the slots, cook bar and warnings. Key
 * labels are cached and recomputed whenever input bindings change.
 */
using Nightfall.Equipment;
using Nightfall.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace Nightfall.UI
{
    /// <summary>Lethal/Tactical count, throw priming cooldown, grenade warnings and flash/stun effects.</summary>
    public class EquipmentHud : MonoBehaviour
    {
        /// <summary>
        /// Distance in canvas units from the screen centre at which each warning marker is placed,
        /// whatever the grenade's real distance.
        /// </summary>
        const float WarningRadius = 160f;
        /// <summary>
        /// Caps both the pooled marker objects built in Build and the grenades shown per frame; any
        /// beyond this get no marker.
        /// </summary>
        const int MaxWarnings = 4;

        GameObject _root;
        GameObject _equipRoot;
        (Text key, Image icon, Text count) _tacticalSlot;
        (Text key, Image icon, Text count) _lethalSlot;
        /// <summary>
        /// Last equipment type whose icon was loaded into each slot, so the sprite lookup runs only
        /// when the type changes; Bind resets both to None.
        /// </summary>
        EquipmentType _shownTactical;
        EquipmentType _shownLethal;
        string _lethalKeyLabel;
        string _tacticalKeyLabel;
        GameObject _cookRoot;
        RectTransform _cookFill;
        Text _cookText;
        RectTransform[] _warnings;
        Text[] _warningTexts;
        Image _flash;
        Image _stun;
        AudioSource _ringing;

        PlayerEquipment _equipment;
        Nightfall.Combat.Health _health;
        Camera _cam;
        string _lastLethal;

        void Start()
        {
            Build();
            // These handlers sit on static events and are detached in OnDestroy so a destroyed HUD
            // is not called back.
            PlayerNetwork.LocalSpawned += Bind;
            PlayerNetwork.LocalDespawned += Unbind;
            InputBindings.Changed += RefreshKeys;
            // Subscribing only catches later spawns, so an existing local player is bound at once;
            // otherwise the HUD stays hidden until one spawns.
            if (PlayerNetwork.Local != null) Bind(PlayerNetwork.Local);
            else _root.SetActive(false);
        }

        void OnDestroy()
        {
            PlayerNetwork.LocalSpawned -= Bind;
            PlayerNetwork.LocalDespawned -= Unbind;
            InputBindings.Changed -= RefreshKeys;
            LocalStatusEffects.Clear();
            // Hearing is a client setting; never leave a stunned or deafened ear
            // behind once the round is over.
            AudioListener.volume = GameSettings.MasterVolume;
        }

        void Bind(PlayerNetwork local)
        {
            // Components are looked up once per spawn; the camera search includes inactive
            // children so a disabled camera is still found.
            _equipment = local.GetComponent<PlayerEquipment>();
            _health = local.GetComponent<Nightfall.Combat.Health>();
            _cam = local.GetComponentInChildren<Camera>(true);
            _lastLethal = null;
            _shownTactical = _shownLethal = EquipmentType.None;
            // The HUD is shown only when the spawned player carries a PlayerEquipment.
            _root.SetActive(_equipment != null);
            RefreshKeys();
        }

        void Unbind(PlayerNetwork local)
        {
            _equipment = null;
            // Screen effects keep updating after this, because Update runs UpdateScreenEffects
            // before its bound check.
            _root.SetActive(false);
            LocalStatusEffects.Clear();
        }

        void RefreshKeys()
        {
            // Labels are cached here rather than built in Update; the Changed event refreshes them
            // after a rebind.
            _lethalKeyLabel = KeyLabel("lethal");
            _tacticalKeyLabel = KeyLabel("tactical");
            _lastLethal = null;
        }

        static string KeyLabel(string id)
        {
            foreach (var e in InputBindings.Entries)
                if (e.Id == id) return "[" + InputBindings.Display(e).ToUpperInvariant() + "]";
            return "?";
        }

        void Update()
        {
            // Flashbang/stun read the LOCAL eyes, so they have to run even while
            // no equipment is bound (spectator, between rounds).
            UpdateScreenEffects();

            if (_equipment == null || !_equipment.IsSpawned) return;
            // A missing Health component counts as alive.
            bool dead = _health != null && _health.IsDead;
            // The equipment slots are hidden while dead.
            if (_equipRoot.activeSelf == dead) _equipRoot.SetActive(!dead);

            UpdateSlot(_tacticalSlot, ref _shownTactical, _equipment.Tactical.Value,
                _equipment.TacticalCount.Value, _tacticalKeyLabel);
            UpdateSlot(_lethalSlot, ref _shownLethal, _equipment.Lethal.Value,
                _equipment.LethalCount.Value, _lethalKeyLabel);

            // Cook-off timer — the number that says "throw it now" or "it's in your face".
            float cook = _equipment.CookRemaining;
            // A negative CookRemaining means nothing is primed; zero still counts as cooking, so
            // the bar shows its last moment.
            bool cooking = cook >= 0f;
            if (_cookRoot.activeSelf != cooking) _cookRoot.SetActive(cooking);
            if (cooking)
            {
                // The floor keeps the division below defined when a fuse is zero.
                float fuse = Mathf.Max(0.01f, _equipment.PrimingInfo.Fuse);
                // Example: a 3 s fuse with 1.5 s left gives frac 0.5, so the fill spans half the
                // bar and its colour sits halfway between red and the accent, reaching full red as
                // time runs out.
                float frac = cook / fuse;
                _cookFill.anchorMax = new Vector2(frac, 1f);
                _cookFill.GetComponent<Image>().color = Color.Lerp(new Color(1f, .25f, .2f), UiFactory.Accent, frac);
                _cookText.text = $"KOCHEN  {cook:0.0}s";
            }

            UpdateWarnings(dead);
        }

        static void UpdateSlot((Text key, Image icon, Text count) slot, ref EquipmentType shown,
            EquipmentType type, int count, string key)
        {
            if (shown != type)
            {
                shown = type;
                slot.icon.sprite = Icons.Equipment(type);
                // Without a sprite the icon is disabled and the count text falls back to the
                // catalogue's short name plus the count.
                slot.icon.enabled = slot.icon.sprite != null;
            }
            slot.key.text = key;
            string text = slot.icon.enabled ? count.ToString()
                : $"{EquipmentCatalog.Get(type).ShortName} {count}";
            if (slot.count.text != text) slot.count.text = text;
            // Empty slots drop to 0.3 alpha on both icon and count; stocked ones use 0.95.
            var col = count > 0 ? new Color(1f, 1f, 1f, .95f) : new Color(1f, 1f, 1f, .3f);
            slot.icon.color = col;
            slot.count.color = col;
        }

        static (Text key, Image icon, Text count) BuildSlot(Transform parent, float x)
        {
            // Every element is anchored to the parent's right-middle and placed leftwards from x:
            // count at x, icon 26 units left, key 66 units left, so the key reads first.
            var a = new Vector2(1, .5f);
            var count = UiFactory.Text("Count", parent, a, a, new Vector2(x, 0), new Vector2(60, 34),
                18, TextAnchor.MiddleRight, FontStyle.Bold);
            var icon = Icons.Create("Icon", parent, a, a, new Vector2(x - 26, 0), new Vector2(36, 36));
            var key = UiFactory.Text("Key", parent, a, a, new Vector2(x - 66, 0), new Vector2(40, 34),
                13, TextAnchor.MiddleRight);
            key.color = new Color(.56f, .6f, .65f);
            return (key, icon, count);
        }

        void UpdateWarnings(bool dead)
        {
            int used = 0;
            if (!dead && _cam != null)
            {
                var t = _cam.transform;
                foreach (var p in ThrowableProjectile.Active)
                {
                    // Grenades later in the Active sequence than the pool size get no marker that
                    // frame.
                    if (used >= MaxWarnings) break;
                    if (p == null || p.Detonated) continue;
                    switch (p.Type.Value)
                    {
                        case EquipmentType.Frag:
                        case EquipmentType.Semtex: break;
                        default: continue;
                    }
                    Vector3 to = p.transform.position - t.position;
                    float dist = to.magnitude;
                    // A grenade counts only within its blast radius plus a 1.5 m margin.
                    if (dist > p.Info.Radius + 1.5f) continue;

                    Vector3 local = t.InverseTransformDirection(to);
                    // Angle from the camera's forward, positive to the right, with height ignored:
                    // straight ahead gives 0 and the marker sits directly above centre, directly
                    // right gives 90 degrees and puts it 160 units right, behind puts it below.
                    float a = Mathf.Atan2(local.x, local.z);
                    var rt = _warnings[used];
                    rt.anchoredPosition = new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * WarningRadius;
                    // The warning PULSES — the whole point of it is that
                    // it grabs the eye while you're busy pulling a trigger.
                    float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 18f);
                    // near runs from 0 at the edge of range to 1 on top of the grenade. Example:
                    // radius 6 gives range 7.5; at 3.75 m near is 0.5 and the scale is 1.05 times
                    // a pulse swinging between 0.5 and 1.0.
                    float near = 1f - Mathf.Clamp01(dist / (p.Info.Radius + 1.5f));
                    rt.localScale = Vector3.one * (0.85f + 0.4f * near) * pulse;
                    _warningTexts[used].text = $"{dist:0}m";
                    rt.gameObject.SetActive(true);
                    used++;
                }
            }
            // Unused markers are hidden, including all of them while dead or without a camera.
            for (int i = used; i < MaxWarnings; i++)
                if (_warnings[i].gameObject.activeSelf) _warnings[i].gameObject.SetActive(false);
        }

        void UpdateScreenEffects()
        {
            float flash = LocalStatusEffects.FlashAmount;
            float stun = LocalStatusEffects.StunAmount;
            // Flashbang: a white overlay that follows the flash amount.
            _flash.color = new Color(1f, 1f, .97f, Mathf.Clamp01(flash * 1.05f));
            // Stun: a dim blue wash.
            _stun.color = new Color(.55f, .65f, .9f, stun * .35f);

            float master = GameSettings.MasterVolume;
            // A full flash of 1.0 cuts the listener to 20% of master; at zero flash it returns to
            // master, the same value OnDestroy restores.
            AudioListener.volume = master * (1f - .8f * flash);
            // And the tinnitus, on top of the muffling.
            _ringing.volume = flash * 0.25f * master;
            // The 0.01 threshold starts the ring on any noticeable flash and stops it once faded,
            // without restarting it every frame.
            if (flash > 0.01f && !_ringing.isPlaying) _ringing.Play();
            else if (flash <= 0.01f && _ringing.isPlaying) _ringing.Stop();
        }

        // The tinnitus is synthesized, not a file: a 3.5 kHz sine with a slow
        // 4 Hz wobble. The ring is loudest exactly when you're deaf.
        static AudioClip RingingClip()
        {
            // One second of samples at this rate; 3520 and 4 both complete whole cycles in that
            // second, so the looping clip joins without a jump.
            const int Rate = 44100;
            const float TwoPi = 2f * Mathf.PI;
            var data = new float[Rate];
            for (int i = 0; i < data.Length; i++)
            {
                float t = (float)i / Rate;
                // The amplitude wobbles between 0.6 and 1.0.
                data[i] = Mathf.Sin(TwoPi * 3520f * t)
                          * (0.8f + 0.2f * Mathf.Sin(TwoPi * 4f * t));
            }
            var clip = AudioClip.Create("TinnitusRing", data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        void Build()
        {
            // _root is this first canvas, so hiding it leaves the separate status-effects canvas,
            // and its overlays, visible.
            var canvas = UiFactory.Canvas("Equipment HUD", transform, 12);
            _root = canvas.gameObject;
            var t = canvas.transform;
            var bottomRight = new Vector2(1, 0);

            // Lethal + Tactical, bottom right above the ammo counter.
            var group = UiFactory.Rect("Equipment", t, bottomRight, bottomRight, new Vector2(-270, 30), new Vector2(240, 40));
            _equipRoot = group.gameObject;
            _lethalSlot = BuildSlot(group, 0f);
            // The tactical slot sits 120 units left of the lethal one.
            _tacticalSlot = BuildSlot(group, -120f);

            // Cook-off timer below the crosshair.
            var center = new Vector2(.5f, .5f);
            var cook = UiFactory.Rect("Cook", t, center, center, new Vector2(0, -90), new Vector2(220, 34));
            _cookRoot = cook.gameObject;
            UiFactory.Image("Back", cook, new Vector2(.5f, 0), new Vector2(.5f, 0), Vector2.zero,
                new Vector2(220, 6), new Color(0, 0, 0, .55f));
            var fillArea = UiFactory.Rect("FillArea", cook, new Vector2(.5f, 0), new Vector2(.5f, 0), Vector2.zero, new Vector2(220, 6));
            _cookFill = UiFactory.Image("Fill", fillArea, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, UiFactory.Accent).rectTransform;
            // Stretching the fill across FillArea with zero offsets lets Update set its width
            // purely through anchorMax.x.
            _cookFill.anchorMin = Vector2.zero;
            _cookFill.anchorMax = Vector2.one;
            _cookFill.offsetMin = _cookFill.offsetMax = Vector2.zero;
            _cookText = UiFactory.Text("Label", cook, new Vector2(.5f, 1), new Vector2(.5f, 1),
                Vector2.zero, new Vector2(220, 22), 16, TextAnchor.MiddleCenter, FontStyle.Bold);
            _cookRoot.SetActive(false);

            // Warning diamonds around the crosshair.
            _warnings = new RectTransform[MaxWarnings];
            _warningTexts = new Text[MaxWarnings];
            for (int i = 0; i < MaxWarnings; i++)
            {
                var rt = UiFactory.Rect("GrenadeWarning" + i, t, center, center, Vector2.zero, new Vector2(54, 54));
                var ring = UiFactory.Image("Ring", rt, center, center, Vector2.zero, new Vector2(46, 46), new Color(.85f, .15f, .1f, .85f));
                // Rotating the square image by 45 degrees turns it into the diamond.
                ring.transform.localRotation = Quaternion.Euler(0, 0, 45);
                var icon = UiFactory.Text("Icon", rt, center, center, new Vector2(0, 2),
                    new Vector2(54, 54), 30, TextAnchor.MiddleCenter, FontStyle.Bold);
                icon.text = "!";
                _warningTexts[i] = UiFactory.Text("Distance", rt, center, new Vector2(.5f, 1),
                    new Vector2(0, -32), new Vector2(80, 20), 15, TextAnchor.MiddleCenter, FontStyle.Bold);
                _warnings[i] = rt;
                rt.gameObject.SetActive(false);
            }

            // Full-screen effects for flashbang and stun.
            var fx = UiFactory.Canvas("Status Effects", transform, 40);
            _stun = UiFactory.Image("Stun", fx.transform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Color.clear);
            UiFactory.Stretch(_stun.rectTransform);
            // Created after the stun image, so the flash draws over it.
            _flash = UiFactory.Image("Flash", fx.transform, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Color.clear);
            UiFactory.Stretch(_flash.rectTransform);

            _ringing = gameObject.AddComponent<AudioSource>();
            _ringing.clip = RingingClip();
            _ringing.loop = true;
            _ringing.playOnAwake = false;
            _ringing.spatialBlend = 0f; // it is IN your head
            // The ring ignores AudioListener.volume, which UpdateScreenEffects lowers during a
            // flash, so it stays audible while everything else is muffled; its own volume is
            // scaled by master instead.
            _ringing.ignoreListenerVolume = true;
            _ringing.volume = 0f;
        }
    }
}
