/*
 * Poses named parts of a procedural weapon model from the current reload progress and publishes a
 * left-hand target and weight. Ensure adds the component once per model. Setup picks an animation
 * kind from the weapon class, then gathers magazine, bolt and feed-cover parts under pivot groups
 * and records their rest pose. Each LateUpdate resets the parts to rest; while a reload runs, the
 * kind's routine then builds the pose from progress p through Phase windows, and the shared
 * magazine routine hands the end of the reload to a bolt routine. Reload state comes from a
 * spawned PlayerLoadout, else from a parent Weapon.
 */
using UnityEngine;

namespace Nightfall.Weapons
{
    // Animiert sichtbare, benannte Bauteile eines prozeduralen Waffenmodells von Hand – so ist das Nachladen
    // auch in der Ego-Ansicht und bei Mitspielern sichtbar, und jeder Waffentyp hat sein eigenes Bild:
    // Magazin-Wechsel, Verschluss-Ziehen, Patronenkette, gefüllter Schlauch oder Schritt-für-Schritt-Ladung.
    [DefaultExecutionOrder(-10)]
    public class WeaponMechanics : MonoBehaviour
    {
        enum Kind { Magazine, Pistol, BoltAction, Shotgun, Belt }

        Transform _mag;
        Transform _bolt;
        Transform _cover;
        Transform _loadPort;
        /// <summary>
        /// Rest poses are captured in Setup. Rest restores them every frame, so each frame's pose
        /// is computed from rest rather than added to the last frame's.
        /// </summary>
        Vector3 _magRest;
        Vector3 _boltRest;
        Quaternion _boltRot;
        Quaternion _coverRot;
        Renderer[] _magRenderers;
        Kind _kind;

        // Von der Animation festgelegte Zielstelle der linken Hand und ihr Gewicht (0..1).
        public Vector3 HandTarget { get; private set; }
        public float HandWeight { get; private set; }
        public Transform MagGroup => _mag;

        /// <summary>
        /// Returns an existing component unchanged, so Setup runs once per model and data passed
        /// later is ignored; a null model gives null.
        /// </summary>
        public static WeaponMechanics Ensure(Transform model, WeaponData data)
        {
            if (model == null)
            {
                return null;
            }
            WeaponMechanics existing = model.GetComponent<WeaponMechanics>();
            if (existing != null)
            {
                return existing;
            }
            WeaponMechanics mechanics = model.gameObject.AddComponent<WeaponMechanics>();
            mechanics.Setup(data);
            return mechanics;
        }

        /// <summary>
        /// Matching is by case-sensitive name prefix. Belt parts count as magazine, so the
        /// machine-gun belt moves with the magazine group.
        /// </summary>
        static bool IsMag(string n) =>
            n.StartsWith("Magazine") || n.StartsWith("MagBase") || n.StartsWith("AmmoBox") || n.StartsWith("Belt");

        /// <summary>
        /// Slide, sights and ejection port join the bolt group only for pistols, so they travel
        /// with the slide.
        /// </summary>
        static bool IsBolt(string n, bool pistol) =>
            n.StartsWith("ChargingHandle") || n.StartsWith("CockingLever") || n.StartsWith("OperatingRod") ||
            n.StartsWith("Bolt") || n.StartsWith("Pump") ||
            (pistol && (n.StartsWith("Slide") || n.StartsWith("Serration") || n.StartsWith("EjectionPort") ||
                        n.StartsWith("RearSight") || n.StartsWith("FrontSightPost")));

        /// <summary>
        /// Null data falls back to the magazine kind. The load port is the child MagTube if
        /// present, otherwise EjectionPort.
        /// </summary>
        void Setup(WeaponData data)
        {
            bool pistol = data != null && data.weaponClass == WeaponClass.Pistol;
            _kind = data == null ? Kind.Magazine
                : data.weaponClass == WeaponClass.Pistol ? Kind.Pistol
                : data.weaponClass == WeaponClass.SniperRifle ? Kind.BoltAction
                : data.weaponClass == WeaponClass.Shotgun ? Kind.Shotgun
                : data.weaponClass == WeaponClass.LightMachineGun ? Kind.Belt
                : Kind.Magazine;

            _mag = Group("MagGroup", c => IsMag(c.name));
            _bolt = Group("BoltGroup", c => IsBolt(c.name, pistol));
            // The feed cover gets a hinge pivot, so rotating the group swings it open from the
            // back.
            _cover = Group("CoverGroup", c => c.name.StartsWith("FeedCover"), hingeAtBack: true);

            if (_mag != null)
            {
                _magRest = _mag.localPosition;
                _magRenderers = _mag.GetComponentsInChildren<Renderer>(true);
            }
            if (_bolt != null)
            {
                _boltRest = _bolt.localPosition;
                _boltRot = _bolt.localRotation;
            }
            if (_cover != null)
            {
                _coverRot = _cover.localRotation;
            }
            _loadPort = transform.Find("MagTube") ?? transform.Find("EjectionPort");
        }

        // Vorhandene Gruppe nehmen; sonst die passenden Bauteile unter einer neuen Gruppe sammeln, die in ihrer
        // Mitte liegt (oder als Scharnier hinten oben).
        Transform Group(string name, System.Func<Transform, bool> match, bool hingeAtBack = false)
        {
            // A child already carrying this name is reused as is, and no parts are moved into it.
            Transform existing = transform.Find(name);
            if (existing != null)
            {
                return existing;
            }
            System.Collections.Generic.List<Transform> parts = new System.Collections.Generic.List<Transform>();
            // Only direct children are tested. Matches are collected first so the hierarchy does
            // not change while it is enumerated, and the group is created afterwards so it cannot
            // match itself.
            foreach (Transform child in transform)
            {
                if (match(child))
                {
                    parts.Add(child);
                }
            }
            if (parts.Count == 0)
            {
                return null;
            }
            // The pivot comes from the parts' local positions, not their mesh bounds. For a hinge
            // it is centred in x, at the top in y and 3 cm behind the rearmost part.
            Bounds bounds = new Bounds(parts[0].localPosition, Vector3.zero);
            foreach (Transform p in parts)
            {
                bounds.Encapsulate(p.localPosition);
            }
            Transform g = new GameObject(name).transform;
            g.SetParent(transform, false);
            g.gameObject.layer = gameObject.layer;
            g.localPosition = hingeAtBack
                ? new Vector3(bounds.center.x, bounds.max.y, bounds.min.z - 0.03f)
                : bounds.center;
            foreach (Transform p in parts)
            {
                // Reparenting with worldPositionStays keeps every part where it was, so the model
                // looks unchanged until the group moves.
                p.SetParent(g, true);
            }
            return g;
        }

        PlayerLoadout _loadout;
        Weapon _weapon;

        void Awake()
        {
            _loadout = GetComponentInParent<PlayerLoadout>();
            // Fallback-Pfad ohne Netcode: die Waffe trägt die Ladezeit selbst.
            _weapon = GetComponentInParent<Weapon>();
        }

        /// <summary>
        /// A spawned PlayerLoadout takes priority; without one, the parent Weapon is used, and with
        /// neither there is no reload.
        /// </summary>
        bool Reloading => _loadout != null && _loadout.IsSpawned ? _loadout.IsReloading
            : _weapon != null && _weapon.IsReloading;

        float Progress => _loadout != null && _loadout.IsSpawned ? _loadout.ReloadProgress
            : _weapon != null ? _weapon.ReloadProgress : 0f;

        /// <summary>
        /// Defaults to 1 when there is no source, so a reload is never treated as starting empty.
        /// </summary>
        int Mag => _loadout != null && _loadout.IsSpawned ? _loadout.Magazine.Value
            : _weapon != null ? _weapon.AmmoInMagazine : 1;

        bool _wasReloading;
        /// <summary>
        /// Sampled only when a reload begins, because the magazine count may change during the
        /// reload.
        /// </summary>
        bool _empty;

        /// <summary>
        /// Execution order -10 runs this ahead of the LateUpdate of default-order scripts in the
        /// same frame.
        /// </summary>
        void LateUpdate()
        {
            bool reloading = Reloading;
            if (reloading && !_wasReloading)
            {
                _empty = Mag == 0;
            }
            _wasReloading = reloading;
            float p = reloading ? Progress : 0f;
            // HandWeight is cleared every frame and set only by the active routine; HandTarget
            // keeps its last value while the weight is 0.
            HandWeight = 0f;
            // Resetting before posing returns all parts to rest as soon as reloading stops.
            Rest();
            if (!reloading)
            {
                return;
            }
            switch (_kind)
            {
                case Kind.Magazine:
                    MagazineSwap(p, 0.78f, BoltPull);
                    break;
                case Kind.Pistol:
                    MagazineSwap(p, 0.80f, SlideRack);
                    break;
                case Kind.BoltAction:
                    MagazineSwap(p, 0.76f, BoltCycle);
                    break;
                case Kind.Belt:
                    BeltSwap(p);
                    break;
                case Kind.Shotgun:
                    ShellLoad(p);
                    break;
            }
        }

        void Rest()
        {
            if (_mag != null)
            {
                _mag.localPosition = _magRest;
                _mag.localRotation = Quaternion.identity;
                SetMagVisible(true);
            }
            if (_bolt != null)
            {
                _bolt.localPosition = _boltRest;
                _bolt.localRotation = _boltRot;
            }
            if (_cover != null)
            {
                _cover.localRotation = _coverRot;
            }
        }

        // Blendet das Magazin über seine Skalierung aus und wieder ein.
        void SetMagVisible(bool visible)
        {
            if (_mag != null)
            {
                _mag.localScale = visible ? Vector3.one : Vector3.zero;
            }
        }

        /// <summary>
        /// Smooth 0→1 ramp across [a, b], clamped outside it. For example, p = 0.20 with a = 0.10
        /// and b = 0.30 gives 0.5.
        /// </summary>
        static float Phase(float p, float a, float b) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, p));

        // Magazin raus (nach unten unter die Waffe, dann kippend fallen), neues von unten nachschieben,
        // optional den Verschluss ziehen; die linke Hand greift, holt das Magazin, setzt es ein.
        void MagazineSwap(float p, float boltStart, System.Action<float> bolt)
        {
            if (_mag == null)
            {
                return;
            }
            Vector3 grip = new Vector3(0f, -0.22f, -0.02f);
            Vector3 drop = new Vector3(-0.12f, -0.50f, -0.18f);
            Vector3 offset;
            float tilt;
            // The magazine stays still until 0.10, goes down to the grip point by 0.30, out to the
            // drop point by 0.42, back to grip by 0.58 and home by 0.70. At p = 0.36 the second
            // leg has t = 0.5, giving the offset (-0.06, -0.36, -0.10) with a 35° tilt.
            if (p < 0.30f)
            {
                float t = Phase(p, 0.10f, 0.30f);
                offset = Vector3.Lerp(Vector3.zero, grip, t);
                tilt = 15f * t;
            }
            else if (p < 0.42f)
            {
                float t = Phase(p, 0.30f, 0.42f);
                offset = Vector3.Lerp(grip, drop, t);
                tilt = 15f + 40f * t;
            }
            else if (p < 0.58f)
            {
                float t = Phase(p, 0.42f, 0.58f);
                offset = Vector3.Lerp(drop, grip, t);
                tilt = 55f - 40f * t;
            }
            else
            {
                float t = Phase(p, 0.58f, 0.70f);
                offset = Vector3.Lerp(grip, Vector3.zero, t);
                tilt = 15f * (1f - t);
            }
            // The bump peaks at 1.2 cm at p = 0.73 and is zero outside 0.70 to 0.76.
            offset.y += 0.012f * Mathf.Sin(Phase(p, 0.70f, 0.76f) * Mathf.PI); // einrasten
            _mag.localPosition = _magRest + offset;
            _mag.localRotation = Quaternion.Euler(tilt, 0f, 0f);
            // Hidden only between 0.39 and 0.45, around the drop point, so the old magazine
            // vanishes and the new one appears there.
            SetMagVisible(p <= 0.39f || p >= 0.45f); // unterwegs verdecken

            if (p > 0.08f && p < 0.74f)
            {
                // The hand aims 0.03 down the model's local y axis from the magazine. Its weight
                // ramps in over 0.08–0.14, ramps out over 0.70–0.74 and is zero outside 0.08–0.74.
                HandTarget = _mag.position + transform.TransformVector(new Vector3(0f, -0.03f, 0f));
                HandWeight = Mathf.Min(Phase(p, 0.08f, 0.14f), 1f - Phase(p, 0.70f, 0.74f));
            }
            // The bolt routine runs after this one, so its hand values override the magazine's.
            // Bolt-action rifles cycle after every reload; other kinds cycle only when the reload
            // started empty.
            if (_empty && p >= boltStart)
            {
                bolt(p);
            }
            else if (_kind == Kind.BoltAction && p >= boltStart)
            {
                bolt(p); // Repetierer: nach jedem Magazin einmal umladen
            }
        }

        // Magazinwaffe: Ladehebel hinten anfassen, zurück und loslassen, der Verschluss schnappt vor.
        void BoltPull(float p)
        {
            if (_bolt == null)
            {
                return;
            }
            // The handle goes 7 cm back over 0.78–0.86 and snaps forward over 0.90–0.93, faster
            // than it was pulled.
            float t = Phase(p, 0.78f, 0.86f) * (1f - Phase(p, 0.90f, 0.93f));
            _bolt.localPosition = _boltRest + new Vector3(0f, 0f, -0.07f * t);
            HandTarget = _bolt.position + transform.TransformVector(new Vector3(0f, 0.02f, 0f));
            HandWeight = Phase(p, 0.76f, 0.80f) * (1f - Phase(p, 0.92f, 0.97f));
        }

        // Pistole: Schlitten mit der Hand abziehen (kleiner Weg) und loslassen.
        void SlideRack(float p)
        {
            if (_bolt == null)
            {
                return;
            }
            // Same shape as BoltPull with 4 cm of travel: back over 0.80–0.87, forward over
            // 0.90–0.92.
            float t = Phase(p, 0.80f, 0.87f) * (1f - Phase(p, 0.90f, 0.92f));
            _bolt.localPosition = _boltRest + new Vector3(0f, 0f, -0.04f * t);
            HandTarget = _bolt.position + transform.TransformVector(new Vector3(0f, 0.01f, -0.02f));
            HandWeight = Phase(p, 0.78f, 0.82f) * (1f - Phase(p, 0.92f, 0.97f));
        }

        // Repetierer: Kammergriff hoch, zurück, vor, runter.
        void BoltCycle(float p)
        {
            if (_bolt == null)
            {
                return;
            }
            // Lifts 60° about z over 0.76–0.80, goes 8 cm back over 0.80–0.85, forward over
            // 0.87–0.92 and down over 0.92–0.96. No hand target is set, and MagazineSwap stops
            // setting the hand at 0.74, so the weight stays 0.
            float up = Phase(p, 0.76f, 0.80f) * (1f - Phase(p, 0.92f, 0.96f));
            float back = Phase(p, 0.80f, 0.85f) * (1f - Phase(p, 0.87f, 0.92f));
            _bolt.localRotation = _boltRot * Quaternion.Euler(0f, 0f, 60f * up);
            _bolt.localPosition = _boltRest + new Vector3(0f, 0f, -0.08f * back);
        }

        // MG: Deckel auf, alter Gurt fällt ab, neuer wird eingelegt, Deckel zu.
        void BeltSwap(float p)
        {
            // The cover opens 75° over 0.06–0.18 and closes over 0.74–0.84.
            float coverOpen = Phase(p, 0.06f, 0.18f) * (1f - Phase(p, 0.74f, 0.84f));
            if (_cover != null)
            {
                _cover.localRotation = _coverRot * Quaternion.Euler(-75f * coverOpen, 0f, 0f);
            }
            if (_mag != null)
            {
                // Alter Gurt fällt nach unten weg, neuer kommt von unten zurück.
                Vector3 up = new Vector3(-0.05f, -0.25f, -0.05f);
                Vector3 drop = new Vector3(-0.15f, -0.50f, -0.15f);
                // Same four legs as MagazineSwap with later windows and no tilt.
                Vector3 off = p < 0.32f ? Vector3.Lerp(Vector3.zero, up, Phase(p, 0.18f, 0.32f))
                    : p < 0.44f ? Vector3.Lerp(up, drop, Phase(p, 0.32f, 0.44f))
                    : p < 0.56f ? Vector3.Lerp(drop, up, Phase(p, 0.44f, 0.56f))
                    : Vector3.Lerp(up, Vector3.zero, Phase(p, 0.56f, 0.70f));
                _mag.localPosition = _magRest + off;
                SetMagVisible(p <= 0.41f || p >= 0.47f);
            }
            Vector3 coverGrip = _cover != null ? _cover.position : transform.position;
            // The hand holds the cover before 0.18 (fading in over 0.02–0.08) and after 0.72
            // (fading out over 0.84–0.90); in between it holds the belt at full weight. Without a
            // cover it aims at the model origin, and without a belt the middle phase keeps weight
            // 0.
            if (p < 0.18f || p > 0.72f)
            {
                HandTarget = coverGrip;
                HandWeight = p < 0.18f ? Phase(p, 0.02f, 0.08f) : 1f - Phase(p, 0.84f, 0.90f);
            }
            else if (_mag != null)
            {
                HandTarget = _mag.position;
                HandWeight = 1f;
            }
        }

        // Schrotflinte: die Hand schiebt Patronen durch den Lade-Schlitz in die Röhre,
        // danach Pumpe (wenn leer).
        void ShellLoad(float p)
        {
            // Without a load port nothing is posed, including the pump.
            if (_loadPort == null)
            {
                return;
            }
            float shell = Phase(p, 0.06f, 0.12f) * (1f - Phase(p, 0.74f, 0.80f));
            // Three push cycles over 0.12–0.74: the input wraps 0..1 three times, and sin gives
            // 0→1→0 on each. For example, p ≈ 0.223 gives push 1.
            float push = Mathf.Sin(Mathf.Repeat(Mathf.InverseLerp(0.12f, 0.74f, p) * 3f, 1f) * Mathf.PI);
            // At push 0 the offset is (0, -0.11, -0.04), and at push 1 it is (0, -0.05, 0.01), in
            // the model's local axes.
            Vector3 shellPos = _loadPort.position
                + transform.TransformVector(new Vector3(0f, -0.05f - 0.06f * (1f - push), -0.04f + 0.05f * push));
            HandTarget = shellPos;
            HandWeight = shell;

            // Leer: die Pumpe einziehen.
            if (_empty && _bolt != null)
            {
                // The pump goes 7 cm back over 0.80–0.87 and returns over 0.88–0.95.
                float pump = Phase(p, 0.80f, 0.87f) * (1f - Phase(p, 0.88f, 0.95f));
                _bolt.localPosition = _boltRest + new Vector3(0f, 0f, -0.07f * pump);
            }
        }
    }
}
