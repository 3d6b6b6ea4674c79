/*
 * Builds and removes the visible attachment geometry of a weapon model from a packed kit value.
 * Apply makes sure mechanics and mounts exist, then attaches or reuses one component per model and
 * calls Show. Show scans the model once, restores every recorded transform and renderer state,
 * destroys previously built parts and then builds one look per filled slot. New parts are
 * primitives parented to named mounts or to the model, and every root is recorded so the next Show
 * can remove it. Magazine, stock and barrel looks rescale existing renderers from their recorded
 * originals, while barrel and muzzle looks push the muzzle point and muzzle mount forward.
 */
using System.Collections.Generic;
using Nightfall.Networking;
using UnityEngine;
using UnityEngine.Rendering;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Baut die sichtbaren Anbauteile einer Waffe aus ihrem Zubehör-Kit.
    ///
    /// Optik, Licht und Laser entstehen an den <c>Mount_*</c>-Punkten — genau wie jedes
    /// andere Anbauteil. Magazin, Schaft und Lauf werden nicht ersetzt, sondern die
    /// vorhandene Geometrie wird skaliert und verschoben.
    /// </summary>
    [DisallowMultipleComponent]
    public class AttachmentVisuals : MonoBehaviour
    {
        /// <summary>
        /// Last kit shown; it starts at ulong.MaxValue so a first Show with any other kit rebuilds.
        /// A first call with exactly that value and visible true returns without building anything.
        /// </summary>
        private ulong _kit = ulong.MaxValue;
        private bool _visible = true;
        /// <summary>
        /// Root objects of every generated part; the next Show destroys them all.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Local position and scale of magazine, stock and barrel renderers as found by Scan. Each
        /// Show writes them back before any scaling, so factors from successive kits never
        /// compound.
        /// </summary>
        private readonly Dictionary<Transform, (Vector3 pos, Vector3 scale)> _original =
            new Dictionary<Transform, (Vector3, Vector3)>();
        /// <summary>
        /// Renderers sorted by name prefix in Scan. Optic looks only switch iron sights off; the
        /// other three lists are resized or hidden by their looks.
        /// </summary>
        private readonly List<Renderer> _iron = new List<Renderer>();
        private readonly List<Renderer> _mag = new List<Renderer>();
        private readonly List<Renderer> _stock = new List<Renderer>();
        private readonly List<Renderer> _barrel = new List<Renderer>();

        // Getönte Kopien des Kunststoffmaterials, je Farbe nur einmal angelegt.
        private static readonly Dictionary<Color, Material> Tints = new Dictionary<Color, Material>();

        /// <summary>
        /// Gleiche Farbe, gleiches Material. Für Griffkörper der Zubehörblöcke — die brauchen
        /// nur den Ton des Original-Kunststoffs.
        /// </summary>
        private Material Tinted(Color color)
        {
            // The null check also catches cached materials that were destroyed, because Unity's
            // overloaded comparison treats them as null; a fresh copy then replaces the entry. The
            // dictionary is static, so every component shares one material per color.
            if (Tints.TryGetValue(color, out Material m) && m != null) return m;
            // Copies _polymer, so Scan must already have run; Show calls Scan before any builder
            // can reach this.
            m = new Material(_polymer) { name = "AttachmentTint" };
            m.SetColor("_BaseColor", color);
            Tints[color] = m;
            return m;
        }
        /// <summary>
        /// Mount and hand-grip transforms, with the local positions they had at scan time; every
        /// Show puts them back there.
        /// </summary>
        private Transform _muzzleMount, _rightGrip, _leftGrip;
        private Vector3 _leftGripOrigin, _muzzleMountOrigin;
        /// <summary>
        /// Total forward shift of the muzzle point from barrel growth and muzzle devices in the
        /// current Show; reset to zero before building.
        /// </summary>
        private float _muzzleExtra;
        private Transform _muzzlePoint;
        private Vector3 _muzzleOrigin;
        private Material _steel, _polymer, _glow;
        private int _layer;
        /// <summary>
        /// Scan works only once per component, so children added to the model later are never
        /// classified.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// Set by Apply before Show and read only by Tube. Because Show returns early for an
        /// unchanged kit and visibility, changing only this flag does not rebuild.
        /// </summary>
        private bool _firstPerson;

        /// <summary>
        /// Stellt sicher, dass Mechanik und Mounts am Modell vorhanden sind, und zeigt das Kit.
        /// </summary>
        public static void Apply(Transform model, WeaponData data, ulong kit,
                                 bool visible = true, bool firstPerson = false)
        {
            // With no model or no data, nothing is built and no component is added.
            if (model == null || data == null) return;
            // Mechanics and mounts must exist before Show, because Scan looks up MuzzlePoint, the
            // grips and the mount transforms by name.
            WeaponMechanics.Ensure(model, data);
            // Die Schienenhalter gehören zum Waffenmodell — stecken sie da noch nicht, hole ich sie nach.
            WeaponMounts.Ensure(model, data.weaponClass == WeaponClass.Pistol);
            // One component per model; later calls reuse it, including its scanned lists and
            // recorded originals.
            var av = model.GetComponent<AttachmentVisuals>();
            if (av == null) av = model.gameObject.AddComponent<AttachmentVisuals>();
            av._firstPerson = firstPerson;
            av.Show(kit, visible);
        }

        private void Scan()
        {
            if (_scanned) return;
            _scanned = true;
            _layer = gameObject.layer;

            // Inactive children are included, so parts hidden right now are still classified. A
            // renderer matching no prefix can still supply the steel or polymer material.
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                string n = mr.name;
                if (n.StartsWith("RearSight") || n.StartsWith("FrontSight"))
                    _iron.Add(mr);
                else if (n.StartsWith("Magazine") || n.StartsWith("MagBase"))
                    Remember(mr, _mag);
                else if (n.StartsWith("Stock"))
                    Remember(mr, _stock);
                else if (n.StartsWith("Barrel"))
                    Remember(mr, _barrel);

                var shared = mr.sharedMaterial;
                if (shared == null) continue;
                // The first material whose name contains Steel or Polymer wins; later matches are
                // ignored.
                if (_steel == null && shared.name.Contains("Steel")) _steel = shared;
                if (_polymer == null && shared.name.Contains("Polymer")) _polymer = shared;
            }
            // Fallbacks: steel comes from the first mesh renderer found, polymer from steel. With
            // no named materials every part shares one material.
            var anyMesh = GetComponentInChildren<MeshRenderer>(true);
            if (_steel == null && anyMesh != null) _steel = anyMesh.sharedMaterial;
            if (_polymer == null) _polymer = _steel;
            // May be null; Glow then draws no dot, but the rest of the sight is still built.
            _glow = Effects.LaserBeam.SharedDotMaterial;

            // Origins are recorded here so Show can undo the shifts made by ExtendMuzzle,
            // ScaleBarrel and GripHand.
            _muzzlePoint = transform.Find("MuzzlePoint");
            if (_muzzlePoint != null) _muzzleOrigin = _muzzlePoint.localPosition;
            _muzzleMount = WeaponMounts.Get(transform, WeaponMounts.Muzzle);
            if (_muzzleMount != null) _muzzleMountOrigin = _muzzleMount.localPosition;

            _rightGrip = transform.Find("RightGrip");
            _leftGrip  = transform.Find("LeftGrip");
            if (_leftGrip != null) _leftGripOrigin = _leftGrip.localPosition;
        }

        private void Remember(Renderer r, List<Renderer> list)
        {
            list.Add(r);
            _original[r.transform] = (r.transform.localPosition, r.transform.localScale);
        }

        // ------------------------------------------------------------------

        private void Show(ulong kit, bool visible)
        {
            // Scan runs before the early return, so the cached state exists even when nothing
            // changes.
            Scan();
            if (kit == _kit && visible == _visible) return;
            _kit = kit;
            _visible = visible;

            // Destroy only takes effect at the end of the frame; deactivating first hides old
            // parts at once, so they never overlap the new ones.
            foreach (var go in _spawned)
                if (go != null) { go.SetActive(false); Destroy(go); }
            _spawned.Clear();
            // Restoring originals before building is what lets the scale looks work from base
            // values.
            foreach (var kv in _original)
            { kv.Key.localPosition = kv.Value.pos; kv.Key.localScale = kv.Value.scale; }
            // Renderers hidden by NoStock, Drum or an optic are switched back on here, or all off
            // when hidden. Barrel renderers are only rescaled and never toggled.
            foreach (var r in _mag)  r.enabled = visible;
            foreach (var r in _stock) r.enabled = visible;
            foreach (var r in _iron)  r.enabled = visible;
            if (_muzzlePoint != null) _muzzlePoint.localPosition = _muzzleOrigin;
            if (_muzzleMount != null) _muzzleMount.localPosition = _muzzleMountOrigin;
            if (_leftGrip != null) _leftGrip.localPosition = _leftGripOrigin;
            _muzzleExtra = 0f;

            // Der Lauf verschiebt die Mündung und muss deshalb zuerst stehen.
            var barrel = Attachments.GetIn(kit, AttachmentSlot.Barrel);
            // The barrel is built first because ScaleBarrel moves the muzzle mount and adds to
            // _muzzleExtra, so a muzzle device built afterwards sits at the new barrel end.
            // Example: LongBarrel grows by 0.09 and a suppressor adds 0.16, which puts the muzzle
            // point 0.25 forward of its origin.
            if (barrel != null) Build(barrel);
            // Slots 0 to 7 are tried in numeric order; an empty slot yields null and builds
            // nothing.
            for (int s = 0; s < 8; s++)
            {
                if (s == (int)AttachmentSlot.Barrel) continue;
                var a = Attachments.GetIn(kit, (AttachmentSlot)s);
                if (a != null) Build(a);
            }

            // Hidden kits are still built, so transforms and muzzle offsets stay current; only
            // renderers and laser components are disabled.
            if (!visible)
            {
                // Unsichtbar werden die gebauten Teile nur ausgeblendet, der Laser eingeschlossen.
                foreach (var go in _spawned)
                {
                    if (go == null) continue;
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    foreach (var laser in go.GetComponentsInChildren<Effects.LaserBeam>(true)) laser.enabled = false;
                }
            }
        }

        // ------------------------------------------------------------------

        private void Build(AttachmentData a)
        {
            // Each look chooses a builder and its dimensions; a look not listed here builds
            // nothing.
            switch (a.Look)
            {
                case AttachmentLook.RedDot:         RedDot(a, holo: false); break;
                case AttachmentLook.Holo:           RedDot(a, holo: true); break;
                case AttachmentLook.Prism:          Tube(a, 0.021f, 0.090f, 0f, crosshair: false); break;
                case AttachmentLook.Scope:          Tube(a, 0.017f, 0.200f, 0.026f, crosshair: true); break;
                case AttachmentLook.Suppressor:     MuzzleDevice(a, 0.034f, 0.16f, false); break;
                case AttachmentLook.Compensator:    MuzzleDevice(a, 0.026f, 0.055f, true); break;
                case AttachmentLook.Brake:          Brake(); break;
                case AttachmentLook.Choke:          MuzzleDevice(a, 0.034f, 0.04f, false); break;
                case AttachmentLook.VerticalGrip:   VerticalGrip(); break;
                case AttachmentLook.AngledGrip:     AngledGrip(); break;
                case AttachmentLook.Bipod:          Bipod(); break;
                case AttachmentLook.Laser:          Laser(a); break;
                case AttachmentLook.ExtendedMag:    ScaleMagazine(1.4f); break;
                case AttachmentLook.FastMag:        FastMag(); break;
                case AttachmentLook.Drum:           Drum(); break;
                case AttachmentLook.LightStock:     ScaleStock(new Vector3(0.70f, 0.75f, 0.85f)); break;
                case AttachmentLook.HeavyStock:     ScaleStock(new Vector3(1.20f, 1.12f, 1.08f)); break;
                // This only hides the stock; the next Show switches its renderers back on.
                case AttachmentLook.NoStock: foreach (var r in _stock) r.enabled = false; break;
                case AttachmentLook.LongBarrel:     ScaleBarrel(1.3f, 1.0f); break;
                case AttachmentLook.ShortBarrel:    ScaleBarrel(0.75f, 1.0f); break;
                case AttachmentLook.HeavyBarrel:    ScaleBarrel(1.12f, 1.4f); break;
                case AttachmentLook.RubberGrip:     GripSleeve(a, stippled: false); break;
                case AttachmentLook.StippledGrip:   GripSleeve(a, stippled: true); break;
            }
        }

        // -------- Baugruppen --------

        private Transform Root(string mount, string name)
        {
            // Fehlt der Mount, hängt das Teil direkt am Modell.
            var m = WeaponMounts.Get(transform, mount) ?? transform;
            // Generated parts take the model's layer, which is read once in Scan.
            var go = new GameObject("Att_" + name) { layer = _layer };
            go.transform.SetParent(m, worldPositionStays: false);
            // Registering only the root is enough for cleanup, because destroying it removes its
            // child primitives too.
            _spawned.Add(go);
            return go.transform;
        }

        private GameObject Part(Transform parent, Vector3 pos, Vector3 size, Material mat,
                                Vector3 euler = default, PrimitiveType type = PrimitiveType.Cube)
        {
            // Primitives are created with a collider. DestroyImmediate removes it within the same
            // frame, so the visual parts stay out of physics.
            var go = GameObject.CreatePrimitive(type);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.layer = _layer;
            go.transform.SetParent(parent, worldPositionStays: false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Zylinderlänge liegt in Unity in Y, Waffen zeigen aber längs +Z. Deshalb wird
        /// um X gedreht; der Unity-Zylinder ist zwei Einheiten hoch, daher die halbe Länge.
        /// </summary>
        private GameObject Cylinder(Transform parent, Vector3 pos, float diameter, float length, Material mat)
        {
            return Part(parent, pos, new Vector3(diameter, length * 0.5f, diameter),
                        mat, new Vector3(90f, 0f, 0f), PrimitiveType.Cylinder);
        }

        /// <summary>
        /// Leuchtpunkt: ein Quad mit dem geteilten Punktmaterial des Lasers; Farbe und
        /// Kern kommen über einen MaterialPropertyBlock.
        /// </summary>
        private void Glow(Transform parent, Vector3 pos, float size, Color color, float intensity = 1.2f)
        {
            // Without the shared dot material, no dot is created.
            if (_glow == null) return;
            var go = Part(parent, pos, Vector3.one * size, _glow, default, PrimitiveType.Quad);
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Nur der Farbton zählt; die Helligkeit setzt intensity.
            float peak = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (peak > 0f) color = new Color(color.r / peak, color.g / peak, color.b / peak, 1f) * intensity;
            // A property block gives each dot its own color while all dots keep sharing _glow, so
            // the shared material itself is never altered.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", color);
            mpb.SetColor("_CoreColor", Color.Lerp(color, Color.white * intensity, 0.35f));
            mr.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Hohles Rohr aus acht Platten rund um die Achse. Jede Platte ist so breit wie
        /// eine Achteckseite, plus etwas Überlappung gegen Spalten.
        /// </summary>
        private void Hollow(Transform parent, float z, float radius, float length, float wall, Material mat)
        {
            // 2·r·tan(22.5°) is the side of a regular octagon with inner radius r. For example, r
            // 0.021 gives about 0.0174, or 0.0184 with the 0.001 overlap.
            float plateWidth = 2f * radius * Mathf.Tan(180f / 8f * Mathf.Deg2Rad) + 0.001f;
            for (int i = 0; i < 8; i++)
            {
                // The half-step offset places plates at 22.5°, 67.5° and so on.
                float angle = (i + 0.5f) * 360f / 8f;
                float rad = angle * Mathf.Deg2Rad;
                Vector3 p = new Vector3(Mathf.Cos(rad) * radius, Mathf.Sin(rad) * radius, z);
                // Rotating by angle − 90 around Z turns the cube's Y, the wall thickness, along
                // the radius and its X width along the tangent. Z stays the tube length.
                Part(parent, p, new Vector3(plateWidth, wall, length), mat,
                     new Vector3(0f, 0f, angle - 90f), PrimitiveType.Cube);
            }
        }

        private void RedDot(AttachmentData a, bool holo)
        {
            var root = Root(WeaponMounts.Optic, a.Name);
            // Offener Rahmen: Boden, zwei Seitenwände, Dach und vorderer Rahmen.
            // Ein geschlossener Kasten würde die Sicht verdecken.
            float w = holo ? 0.046f : 0.034f, h = holo ? 0.036f : 0.030f, d = holo ? 0.060f : 0.035f;
            // The base plate's centre is at −h/2 − 0.006 and it is 0.012 thick, so its top face
            // meets the side walls' lower edge at −h/2.
            Part(root, new Vector3(0f, -h * 0.5f - 0.006f, 0f), new Vector3(w, 0.012f, d + 0.01f), _polymer);
            Part(root, new Vector3(-w * 0.5f, 0f, 0f), new Vector3(0.004f, h, d), _polymer);
            Part(root, new Vector3( w * 0.5f, 0f, 0f), new Vector3(0.004f, h, d), _polymer);
            Part(root, new Vector3(0f, h * 0.5f, 0f), new Vector3(w + 0.004f, 0.004f, d), _polymer);
            // The steel front frame lies at z = d/2, the same plane where the dot is placed.
            Part(root, new Vector3(0f, h * 0.5f, d * 0.5f), new Vector3(w + 0.006f, 0.006f, 0.004f), _steel);
            // Der Punkt sitzt im vorderen Fenster; Holo bekommt dazu einen kleinen Kern davor.
            Glow(root, new Vector3(0f, 0f, d * 0.5f), holo ? 0.009f : 0.0045f, a.Color);
            if (holo) Glow(root, new Vector3(0f, 0f, d * 0.5f - 0.0005f), 0.0025f, a.Color);
            // Any optic hides the iron sights; Show re-enables them when the next kit has none.
            HideIron();
        }

        private void Tube(AttachmentData a, float radius, float length, float bell, bool crosshair)
        {
            var root = Root(WeaponMounts.Optic, a.Name);
            // Das Rohr ist hohl, damit Fadenkreuz und Leuchtpunkt darin sichtbar bleiben.
            Hollow(root, 0f, radius, length, 0.004f, _polymer);
            if (bell > 0f)
            {
                // Only the scope passes a bell. The front bell reaches 0.005 past the tube's front
                // end, and the smaller rear bell reaches 0.0025 past its rear end.
                Hollow(root, length * 0.5f - 0.02f, bell, 0.050f, 0.004f, _polymer);
                Hollow(root, -length * 0.5f + 0.015f, bell * 0.85f, 0.035f, 0.004f, _polymer);
            }
            // Zwei Montageringe an der Unterseite.
            float bottom = -radius - 0.004f;
            Part(root, new Vector3(0f, bottom - 0.006f, -length * 0.25f), new Vector3(0.022f, 0.014f, 0.016f), _steel);
            Part(root, new Vector3(0f, bottom - 0.006f,  length * 0.25f), new Vector3(0.022f, 0.014f, 0.016f), _steel);

            float glass = length * 0.5f - 0.002f;                      // vorderes Ende des Rohrs
            // In der Ich-Ansicht sitzt hinten im Rohr eine Zoomlinse; Fadenkreuz und
            // Punkt rücken dann an sie heran.
            if (_firstPerson && a.LensZoom > 0f)
            {
                var lensGo = new GameObject("ScopeLens") { layer = _layer };
                lensGo.transform.SetParent(root, worldPositionStays: false);
                lensGo.transform.localPosition = new Vector3(0f, 0f, -length * 0.5f + 0.006f);
                var lens = lensGo.AddComponent<ScopeLens>();
                lens.zoom   = a.LensZoom;
                // Ninety-five percent of the radius keeps the lens inside the walls.
                lens.radius = radius * 0.95f;
                // The reticle then sits 0.003 from the rear end, between the lens and the rear
                // opening.
                glass = -length * 0.5f + 0.003f;
            }

            if (crosshair)
            {
                // Dünnes Fadenkreuz über den ganzen Rohrdurchmesser, der Leuchtpunkt knapp davor.
                Part(root, new Vector3(0f, 0f, glass), new Vector3(radius * 2f, 0.0006f, 0.0006f), _polymer);
                Part(root, new Vector3(0f, 0f, glass), new Vector3(0.0006f, radius * 2f, 0.0006f), _polymer);
                // The dot sits 0.001 behind the crosshair, toward the rear.
                Glow(root, new Vector3(0f, 0f, glass - 0.001f), 0.0018f, a.Color);
            }
            else
            {
                // Prisma: Leuchtpunkt und ein feiner Pfosten darunter.
                Glow(root, new Vector3(0f, 0f, glass), 0.003f, a.Color);
                // The post runs downward from near the dot, about 0.05 to 0.85 of the radius below
                // the axis.
                Part(root, new Vector3(0f, -radius * 0.45f, glass), new Vector3(0.0008f, radius * 0.8f, 0.0008f), _polymer);
            }
            HideIron();
        }

        private void HideIron()
        {
            // Iron sights are only disabled here; they are never destroyed.
            foreach (var r in _iron) r.enabled = false;
        }

        private void MuzzleDevice(AttachmentData a, float diameter, float length, bool ports)
        {
            var root = Root(WeaponMounts.Muzzle, a.Name);
            // The body is centred at length/2, so its rear face is at the mount and it reaches
            // forward by exactly length.
            Cylinder(root, new Vector3(0f, 0f, length * 0.5f), diameter, length, _polymer);
            // A narrower, thin steel cap sits just past the front face.
            Cylinder(root, new Vector3(0f, 0f, length + 0.001f), diameter * 0.55f, 0.003f, _steel);
            if (ports)
                for (int i = 0; i < 3; i++)
                    Part(root, new Vector3(0f, diameter * 0.45f, 0.012f + i * 0.014f),
                         new Vector3(diameter * 0.6f, 0.004f, 0.006f), _steel);
            // The muzzle point moves by the body length, so it ends at the device's front face.
            ExtendMuzzle(length);
        }

        private void Brake()
        {
            var root = Root(WeaponMounts.Muzzle, "Mündungsbremse");
            // Körper vor dem Lauf, dazu zwei Paar seitliche Leitbleche.
            Part(root, new Vector3(0f, 0f, 0.028f), new Vector3(0.036f, 0.024f, 0.056f), _steel);
            for (int i = 0; i < 2; i++)
            {
                Part(root, new Vector3(-0.019f, 0f, 0.016f + i * 0.022f), new Vector3(0.004f, 0.016f, 0.008f), _polymer);
                Part(root, new Vector3( 0.019f, 0f, 0.016f + i * 0.022f), new Vector3(0.004f, 0.016f, 0.008f), _polymer);
            }
            ExtendMuzzle(0.056f);
        }

        private void ExtendMuzzle(float length)
        {
            // This accumulates within one Show, so a barrel and a muzzle device add up; Show
            // resets the total to zero.
            _muzzleExtra += length;
            if (_muzzlePoint != null)
                _muzzlePoint.localPosition = _muzzleOrigin + Vector3.forward * _muzzleExtra;
        }

        private void ScaleBarrel(float length, float thickness)
        {
            // grow keeps the change of largest magnitude over all barrel renderers. Shortening
            // yields a negative value: ShortBarrel on a barrel of length 0.3 gives −0.075 and
            // pulls the mount back.
            float grow = 0f;
            foreach (var r in _barrel)
            {
                // Every barrel renderer went through Remember, so the lookup always finds an
                // entry.
                var (pos, scale) = _original[r.transform];
                // The renderer's Y scale times 2 is the real length of a 2-unit-tall cylinder.
                // Example: scale.y 0.15 means a length of 0.3; a factor
                // of 1.3 grows it by 0.09 and shifts the centre 0.045 forward, so the rear end
                // stays in place.
                float barrelLength = scale.y * 2f;
                r.transform.localScale = new Vector3(scale.x * thickness, scale.y * length, scale.z * thickness);
                r.transform.localPosition = pos + Vector3.forward * (barrelLength * (length - 1f) * 0.5f);
                // Only the largest change moves the mount, so thinner sub-parts of the barrel do
                // not move it twice.
                if (Mathf.Abs(barrelLength * (length - 1f)) > Mathf.Abs(grow)) grow = barrelLength * (length - 1f);
            }
            // With no measurable change, the mount and muzzle point stay where Show put them.
            if (Mathf.Abs(grow) < 0.0001f) return;
            if (_muzzleMount != null)
                _muzzleMount.localPosition = _muzzleMountOrigin + Vector3.forward * grow;
            ExtendMuzzle(grow);
        }

        /// <summary>
        /// Griffhülse am Pistolengriff als getönter Block; die gepunktete Ausführung
        /// bekommt drei Querrippen.
        /// </summary>
        private void GripSleeve(AttachmentData a, bool stippled)
        {
            // Without a RightGrip transform, no sleeve is built.
            if (_rightGrip == null) return;
            // Root records the object for cleanup; the optic mount is only a temporary parent
            // before it moves under the model root.
            var root = Root(WeaponMounts.Optic, a.Name);
            root.SetParent(transform, worldPositionStays: false);
            // The sleeve is placed from the grip's local position, slightly up and forward, and
            // tilted back by 14°.
            root.localPosition = _rightGrip.localPosition + new Vector3(0f, 0.010f, 0.005f);
            root.localRotation = Quaternion.Euler(-14f, 0f, 0f);
            // Each of the two tones is cached once by Tinted and shared by all sleeves of that
            // tone.
            var mat = Tinted(stippled ? new Color(0.55f, 0.47f, 0.34f) : new Color(0.03f, 0.03f, 0.035f));
            Part(root, Vector3.zero, new Vector3(0.034f, 0.075f, 0.042f), mat, default);
            if (stippled)
                for (int i = 0; i < 3; i++)
                    Part(root, new Vector3(0f, -0.025f + i * 0.025f, 0.022f), new Vector3(0.030f, 0.006f, 0.004f), _polymer);
        }

        /// <summary>
        /// Skaliert die Teile des Schafts; ihre Position bleibt unverändert.
        /// </summary>
        private void ScaleStock(Vector3 factor)
        {
            // The position is written back as well, repeating the restore done in Show.
            foreach (var r in _stock)
            {
                var (pos, scale) = _original[r.transform];
                r.transform.localScale = Vector3.Scale(scale, factor);
                r.transform.localPosition = pos;
            }
        }

        // -------- Anbauteile --------

        private void VerticalGrip()
        {
            var root = Root(WeaponMounts.Underbarrel, "Vertikalgriff");
            // The left-hand point moves to −0.050, the centre of the grip body built below.
            GripHand(new Vector3(0f, -0.050f, 0f));
            Part(root, new Vector3(0f, -0.004f, 0f), new Vector3(0.024f, 0.010f, 0.040f), _steel);
            Part(root, new Vector3(0f, -0.050f, 0f), new Vector3(0.026f, 0.040f, 0.026f), _polymer, default, PrimitiveType.Cylinder);
            Part(root, new Vector3(0f, -0.092f, 0f), new Vector3(0.030f, 0.006f, 0.030f), _polymer, default, PrimitiveType.Cylinder);
        }

        private void AngledGrip()
        {
            var root = Root(WeaponMounts.Underbarrel, "Winkelgriff");
            // This offset puts the hand on the tilted body, slightly low and behind the mount.
            GripHand(new Vector3(0f, -0.026f, -0.010f));
            Part(root, new Vector3(0f, -0.004f, 0f), new Vector3(0.024f, 0.010f, 0.060f), _steel);
            Part(root, new Vector3(0f, -0.022f, -0.006f), new Vector3(0.022f, 0.022f, 0.070f), _polymer, new Vector3(-28f, 0f, 0f));
        }

        private void Bipod()
        {
            var root = Root(WeaponMounts.Underbarrel, "Zweibein");
            // Joch, zwei Beine längs des Laufs, zwei Fußkappen.
            Part(root, new Vector3(0f, -0.006f, 0.020f), new Vector3(0.030f, 0.014f, 0.030f), _steel);
            Cylinder(root, new Vector3(-0.011f, -0.016f, 0.09f), 0.008f, 0.15f, _polymer);
            Cylinder(root, new Vector3( 0.011f, -0.016f, 0.09f), 0.008f, 0.15f, _polymer);
            Part(root, new Vector3(-0.011f, -0.016f, 0.168f), new Vector3(0.012f, 0.012f, 0.010f), _steel);
            Part(root, new Vector3( 0.011f, -0.016f, 0.168f), new Vector3(0.012f, 0.012f, 0.010f), _steel);
        }

        private void Laser(AttachmentData a)
        {
            var side = WeaponMounts.Get(transform, WeaponMounts.Laser);
            // The mount counts as a side mount when it is more than 0.005 off centre in X; the
            // housing is then shifted 0.008 along +X.
            bool sideMount = side != null && Mathf.Abs(side.localPosition.x) > 0.005f;
            var root = Root(WeaponMounts.Laser, a.Name);
            float right = sideMount ? 0.008f : 0f;
            Part(root, new Vector3(right, 0f, 0f), new Vector3(0.016f, 0.018f, 0.050f), _polymer);
            Part(root, new Vector3(right, 0f, 0.026f), new Vector3(0.012f, 0.012f, 0.004f), _steel);

            // The emitter sits at 0.030, just in front of the steel front cap that reaches to
            // 0.028.
            var go = new GameObject("Emitter") { layer = _layer };
            go.transform.SetParent(root, worldPositionStays: false);
            go.transform.localPosition = new Vector3(right, 0f, 0.030f);
            var beam = go.AddComponent<Effects.LaserBeam>();
            float peak = Mathf.Max(a.Color.r, Mathf.Max(a.Color.g, a.Color.b));
            // As in Glow, the brightest channel becomes 1: (0, 0.6, 0.2) turns into (0, 1, 0.33).
            // Black is kept unchanged to avoid dividing by zero.
            beam.color = peak > 0f ? a.Color / peak : a.Color;
            beam.width = 0.0012f;
            beam.dotDiameter = 0.006f;
            beam.maxLength = 60f;
            // The owning player's root is ignored, or the weapon itself when there is no player,
            // so the beam is not stopped by its own carrier.
            var net = GetComponentInParent<PlayerNetwork>();
            beam.ignoredRoot = net != null ? net.transform : transform;
            // The beam hits world geometry and hitboxes.
            beam.mask = NfLayers.WorldMask | (1 << NfLayers.Hitbox);
        }

        private void ScaleMagazine(float factor)
        {
            // Only the height is scaled; width and depth keep their originals.
            foreach (var r in _mag)
            {
                var (pos, scale) = _original[r.transform];
                r.transform.localScale = new Vector3(scale.x, scale.y * factor, scale.z);
                // Das Magazin wächst nur nach unten; das obere Ende bleibt im Schacht.
                r.transform.localPosition = pos + r.transform.localRotation * Vector3.down * (scale.y * (factor - 1f) * 0.5f);
            }
        }

        private void FastMag()
        {
            // With no magazine renderers, nothing is built.
            if (_mag.Count == 0) return;
            var body = _mag[0].transform;
            // The renderer with the lowest local y is taken as the body, and the plate hangs under
            // it.
            foreach (var r in _mag) if (r.transform.localPosition.y < body.localPosition.y) body = r.transform;
            var root = Root(WeaponMounts.Optic, "Schnellmagazin");
            // Parenting to the body's parent makes body.localPosition and localRotation usable
            // directly as placement values.
            root.SetParent(body.parent, worldPositionStays: false);
            // Half the body's height plus a 0.006 gap along the body's own down puts the plate
            // just under its bottom face.
            root.localPosition = body.localPosition + body.localRotation * Vector3.down * (body.localScale.y * 0.5f + 0.006f);
            root.localRotation = body.localRotation;
            Part(root, Vector3.zero, new Vector3(body.localScale.x * 0.8f, 0.012f, 0.030f), _steel);
            Part(root, new Vector3(0f, -0.006f, -0.020f), new Vector3(0.006f, 0.006f, 0.030f), _polymer, new Vector3(20f, 0f, 0f));
        }

        private void Drum()
        {
            if (_mag.Count == 0) return;
            var body = _mag[0].transform;
            // Here the highest renderer is taken as the reference, and every magazine renderer is
            // hidden behind the drum.
            foreach (var r in _mag)
            {
                if (r.transform.localPosition.y > body.localPosition.y) body = r.transform;
                r.enabled = false;
            }
            var root = Root(WeaponMounts.Optic, "Trommelmagazin");
            root.SetParent(body.parent, worldPositionStays: false);
            // The drum hangs 0.060 straight down in the parent's space, ignoring the magazine's
            // tilt.
            root.localPosition = body.localPosition + Vector3.down * 0.060f;
            // A 90° turn around Z lays the disc's axis along X, so the round face points sideways.
            Part(root, Vector3.zero, new Vector3(0.120f, 0.025f, 0.120f), _polymer, new Vector3(0f, 0f, 90f), PrimitiveType.Cylinder);
            Part(root, new Vector3(0f, 0.05f, 0f), new Vector3(0.030f, 0.05f, 0.05f), _polymer);
            Part(root, new Vector3(0.026f, 0f, 0f), new Vector3(0.05f, 0.004f, 0.05f), _steel, new Vector3(0f, 0f, 90f), PrimitiveType.Cylinder);
        }

        /// <summary>
        /// Setzt den Griffpunkt der linken Hand relativ zum Unterlauf-Mount.
        /// </summary>
        private void GripHand(Vector3 offsetFromMount)
        {
            var mount = WeaponMounts.Get(transform, WeaponMounts.Underbarrel);
            // The hand point moves only when both transforms exist; Show restores it before each
            // build.
            if (_leftGrip != null && mount != null)
                _leftGrip.localPosition = mount.localPosition + offsetFromMount;
        }
    }
}
