/*
 * Builds a procedural pose for a humanoid rig every frame in place of the mesh Animator. Each
 * frame it smooths the velocity of the mover and offsets the aim pivot for aiming, sprinting and
 * reloading. It then sets every bone to identity and rebuilds the hips and spine from crouch, view
 * pitch and a walk phase. Legs and arms are placed with the two-bone solver in OperatorPose, and
 * the arms reach for the RightGrip/LeftGrip children of the first active weapon under the aim
 * pivot. Bones, components found on this object or its parents, and the aim pivot's rest position
 * are cached in Initialize.
 */
using UnityEngine;

namespace Nightfall.Operators
{
    [RequireComponent(typeof(OperatorRig))]
    public class OperatorAnimator : MonoBehaviour
    {
        [Tooltip("Kippt mit dem Blickwinkel und trägt die Waffe (mit Kindern RightGrip/LeftGrip).")]
        public Transform aimPivot;
        [Tooltip("Wird beim Ducken abgesenkt (lokale Y-Position).")]
        public Transform upperBody;
        [Tooltip("Bewegt sich mit dem Spieler (für Laufgeschwindigkeit).")]
        public Transform mover;

        /// <summary>
        /// Local Y of the hips when standing still and not crouching.
        /// </summary>
        const float HipHeight = 0.95f;
        /// <summary>
        /// Stride amplitude at full move speed; sprinting scales it by 1.5.
        /// </summary>
        const float StepLength = 0.24f;
        /// <summary>
        /// Maximum foot lift during the swing half of a step, reached at full move speed.
        /// </summary>
        const float StepHeight = 0.11f;

        OperatorRig _rig;
        Transform _hips, _spine, _chest, _upperChest, _neck, _head;
        Transform[] _armL, _armR, _legL, _legR;
        Transform[] _allBones;

        /// <summary>
        /// Mover position from the previous frame, and the world velocity smoothed from it.
        /// </summary>
        Vector3 _lastPos, _velocity;
        /// <summary>
        /// Walk-cycle angle in radians. The left leg uses sin(_phase) and the right leg uses
        /// sin(_phase + π), so they stay half a cycle apart.
        /// </summary>
        float _phase;
        Networking.PlayerNetwork _player;
        Weapons.PlayerLoadout _loadout;
        Equipment.PlayerEquipment _equipment;
        /// <summary>
        /// Aim pivot local position captured at init; the aim, sprint and reload offsets are added
        /// to this, so the position never drifts.
        /// </summary>
        Vector3 _aimRest;
        /// <summary>
        /// Blend from 0 to 1 toward the aiming pose. It moves 6 per second, so a full blend takes
        /// about 0.17 s.
        /// </summary>
        float _aim;

        /// <summary>Zusätzlicher vertikaler Versatz der Hüfte.</summary>
        public float IdleBreathOffset { get; set; }

        void Awake()
        {
            Initialize();
        }

        void Initialize()
        {
            // EvaluatePose checks this field to detect that Initialize has not run yet.
            _rig = GetComponent<OperatorRig>();
            _player = GetComponentInParent<Networking.PlayerNetwork>();
            _loadout = GetComponentInParent<Weapons.PlayerLoadout>();
            _equipment = GetComponentInParent<Equipment.PlayerEquipment>();
            if (aimPivot != null) _aimRest = aimPivot.localPosition;
            // Der Mesh-Animator darf Posen nicht überschreiben.
            var anim = GetComponent<Animator>();
            if (anim != null) anim.enabled = false;

            // EvaluatePose dereferences these six bones without null checks, so the rig needs each
            // of them.
            _hips = _rig.Bone(HumanBodyBones.Hips);
            _spine = _rig.Bone(HumanBodyBones.Spine);
            _chest = _rig.Bone(HumanBodyBones.Chest);
            _upperChest = _rig.Bone(HumanBodyBones.UpperChest);
            _neck = _rig.Bone(HumanBodyBones.Neck);
            _head = _rig.Bone(HumanBodyBones.Head);

            // Each chain is ordered root, middle, tip, which is the order OperatorPose.Solve
            // expects.
            _armL = Chain(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand);
            _armR = Chain(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand);
            _legL = Chain(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot);
            _legR = Chain(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);

            // When no mover is assigned, the hierarchy root's position is tracked for the walk
            // speed.
            if (mover == null) mover = transform.root;

            var bones = new System.Collections.Generic.List<Transform>();
            // Walks every HumanBodyBones value below LastBone and keeps only the bones the rig
            // returns. This list is reset to identity each frame.
            for (int i = 0; i < (int)HumanBodyBones.LastBone; i++)
            {
                var b = _rig.Bone((HumanBodyBones)i);
                if (b != null) bones.Add(b);
            }
            _allBones = bones.ToArray();
            // Seeding with the current position keeps the first frame from measuring a jump from
            // the origin.
            _lastPos = mover.position;
        }

        Transform[] Chain(HumanBodyBones a, HumanBodyBones b, HumanBodyBones c)
        {
            return new[] { _rig.Bone(a), _rig.Bone(b), _rig.Bone(c) };
        }

        void LateUpdate()
        {
            // Runs after all Update calls, so the pose uses this frame's movement and weapon
            // state.
            EvaluatePose(Time.deltaTime);
        }

        /// <summary>
        /// Computes the full pose for an explicit time step. The walk phase, the velocity smoothing
        /// and the aim blend all advance by that step.
        /// </summary>
        public void EvaluatePose(float deltaTime)
        {
            // Covers calls made before Awake has run.
            if (_rig == null) Initialize();
            // The floor keeps a zero delta from dividing by zero; velocity is then measured over
            // 0.0001 s.
            float dt = Mathf.Max(deltaTime, 0.0001f);

            // Bewegungsrichtung glätten
            Vector3 pos = mover.position;
            Vector3 rawVelocity = (pos - _lastPos) / dt;
            _lastPos = pos;
            // A squared speed above 400 means faster than 20 units per second in one frame, which
            // is zeroed so the body does not lurch.
            if (rawVelocity.sqrMagnitude > 400f) rawVelocity = Vector3.zero; // Teleport
            // Frame-rate-independent smoothing: at 60 fps, dt ≈ 0.0167, so the factor is 1 −
            // e^(−0.167) ≈ 0.15, moving about 15% toward the raw velocity per frame.
            _velocity = Vector3.Lerp(_velocity, rawVelocity, 1f - Mathf.Exp(-10f * dt));

            // Zielen, Sprinten und Nachladen verlagern die Waffe.
            if (_player != null && aimPivot != null)
            {
                bool reloading = _loadout != null && _loadout.IsReloading;
                // sin(progress·π) rises from 0 to 1 at half progress and falls back, so the reload
                // tilt peaks mid-reload.
                float reload = reloading ? Mathf.Sin(_loadout.ReloadProgress * Mathf.PI) : 0f;
                float sprint = _player.VisualSprinting ? 1f : 0f;
                // The aim blend only heads toward 1 while aiming and not sprinting; a sprint
                // always drives it back to 0.
                _aim = Mathf.MoveTowards(_aim,
                    _player.VisualAiming && sprint == 0f ? 1f : 0f, deltaTime * 6f);
                // This offset is multiplied onto the pivot's current local rotation rather than
                // replacing it.
                aimPivot.localRotation *= Quaternion.Euler(
                    25f * sprint + 20f * reload,
                    -25f * sprint,
                    -20f * reload + 4f * _aim);
                // Position is set absolutely from the rest pose. For example, a full sprint lowers
                // the pivot by 0.08, and a full aim lifts it by 0.035 and pulls it 0.02 left and
                // 0.06 back.
                aimPivot.localPosition = _aimRest + new Vector3(
                    -0.02f * _aim,
                    -0.08f * sprint - 0.06f * reload + 0.035f * _aim,
                    -0.06f * _aim);
            }

            // Basispose: jeder Knochen exakt auf seine Ruhehaltung.
            foreach (var b in _allBones) b.localRotation = Quaternion.identity;

            // A lowering of 0.45 on the upper body counts as a full crouch. For example, y =
            // −0.225 gives 0.5, and any positive y clamps to 0.
            float crouch = upperBody != null ? Mathf.Clamp01(-upperBody.localPosition.y / 0.45f) : 0f;
            // Converts euler X from the 0–360 range to a signed angle, so 350 becomes −10 and
            // looking up and down are distinguishable.
            float pitch = aimPivot != null ? Normalize(aimPivot.localEulerAngles.x) : 0f;

            // Laufbewegung
            Vector3 horizontal = Vector3.ProjectOnPlane(_velocity, Vector3.up);
            float speed = horizontal.magnitude;
            // A horizontal speed of 5.5 units per second gives full walk intensity.
            float move = Mathf.Clamp01(speed / 5.5f);
            // The phase advances 1.9 rad per unit travelled, so standing still freezes the cycle.
            _phase += speed * dt * 1.9f;
            float cycle = Mathf.Sin(_phase);

            // |sin| peaks twice per cycle, once per footfall, bobbing the hips up to 3.5 cm.
            float step = Mathf.Abs(cycle) * 0.035f * move;
            // For example, a full crouch at rest gives 0.95 − 0.45 = 0.5, plus the breath offset
            // and a 4 mm idle sine that only applies when a player component exists.
            _hips.localPosition = new Vector3(
                0f,
                HipHeight - 0.45f * crouch - 0.03f * move + step + IdleBreathOffset +
                (_player != null ? Mathf.Sin(Time.time * 1.7f) * 0.004f : 0f),
                -0.05f * crouch);
            bool sprinting = _player != null && _player.VisualSprinting;
            // Forward lean in degrees: up to 12 from crouching, 6 from moving and 10 from
            // sprinting, for at most 28.
            float lean = 12f * crouch + 6f * move + (sprinting ? 10f : 0f);
            // The hips yaw ±7° at full speed. Spine and chest counter-rotate by 0.6 and 0.4 of
            // that, twisting the torso against the hips.
            float sway = cycle * 7f * move;
            _hips.localRotation = Quaternion.Euler(0f, sway, cycle * 2f * move);
            // The view pitch is spread over five bones (0.2 + 0.2 + 0.15 + 0.15 + 0.2 = 0.9 of the
            // pitch). The lean is 0.5 + 0.3 on spine and chest and −0.4 on each of neck and head,
            // so the head cancels the lean.
            _spine.localRotation = Quaternion.Euler(pitch * 0.2f + lean * 0.5f, -sway * 0.6f, 0f);
            _chest.localRotation = Quaternion.Euler(pitch * 0.2f + lean * 0.3f, -sway * 0.4f, 0f);
            _upperChest.localRotation = Quaternion.Euler(pitch * 0.15f, 0f, 0f);
            _neck.localRotation = Quaternion.Euler(pitch * 0.15f - lean * 0.4f, 0f, 0f);
            _head.localRotation = Quaternion.Euler(
                pitch * 0.2f - lean * 0.4f + 6f * _aim, 0f, -8f * _aim);

            // Beine
            Vector3 local = transform.InverseTransformDirection(horizontal);
            Vector3 stepDir = local.sqrMagnitude > 0.01f ? local.normalized : Vector3.forward;
            SolveLeg(_legL, -1f, cycle, stepDir, move, crouch);
            SolveLeg(_legR, 1f, Mathf.Sin(_phase + Mathf.PI), stepDir, move, crouch);

            // Arme an die Waffengriffe.
            Transform right, left;
            // Grips are looked up every frame, so switching the active weapon needs no extra step.
            FindGrips(out right, out left);

            Vector3 down = -transform.up;
            if (right != null)
            {
                Vector3 target = right.position;
                // While priming or throwing, the right hand leaves the grip for a point fixed
                // relative to the shoulder, and a throw adds the keyed throw curve on top.
                if (_player != null && (_player.VisualPriming ||
                    (_equipment != null && _equipment.IsThrowing)))
                {
                    target = _armR[0].position + transform.TransformVector(
                        new Vector3(0.12f, -0.04f, 0.14f));
                    if (_equipment != null && _equipment.IsThrowing)
                        target += transform.TransformVector(
                            OperatorPose.ThrowOffset(_equipment.ThrowProgress));
                }
                // The pole sits below, behind and right of the elbow, so the elbow bends down and
                // outward.
                SolveTwoBone(_armR, target, _armR[1].position + down * 0.3f - transform.forward * 0.1f + transform.right * 0.2f);
                // The hand takes the grip's world rotation turned −90° about Y.
                _armR[2].rotation = right.rotation * Quaternion.Euler(0, -90, 0);
            }
            if (left != null)
            {
                Vector3 target = left.position;
                // WeaponMechanics is looked up on the weapon object that owns the grip.
                var mech = left.parent != null ? left.parent.GetComponent<Weapons.WeaponMechanics>() : null;
                if (mech != null && mech.HandWeight > 0f)
                {
                    // Die Waffe gibt Ziel und Gewicht der Stützhand vor.
                    target = Vector3.Lerp(target, mech.HandTarget, mech.HandWeight);
                }
                else if (mech == null && _loadout != null && _loadout.IsReloading)
                {
                    target += aimPivot.TransformVector(
                        OperatorPose.ReloadOffset(_loadout.ReloadProgress));
                }
                // The left pole lies below and to the left, bending the elbow out to that side.
                SolveTwoBone(_armL, target, _armL[1].position + down * 0.3f - transform.right * 0.25f);
                _armL[2].rotation = left.rotation * Quaternion.Euler(0, 90, 0);
            }
            else
            {
                // Ohne Stützgriff hängen beide Arme am Körper.
                SolveTwoBone(_armL, _armL[0].position + down * 0.5f + transform.forward * 0.08f, _armL[0].position + down * 0.3f - transform.forward * 0.3f);
                // This overrides the right-arm solve above, so a weapon without LeftGrip leaves
                // both arms hanging.
                SolveTwoBone(_armR, _armR[0].position + down * 0.5f + transform.forward * 0.08f, _armR[0].position + down * 0.3f - transform.forward * 0.3f);
            }
        }

        /// <summary>
        /// Places one foot in character space and solves the leg toward it; side is −1 for the left
        /// leg and +1 for the right.
        /// </summary>
        void SolveLeg(Transform[] leg, float side, float cycle, Vector3 stepDir, float move, float crouch)
        {
            // For example, at full speed while sprinting the stride swings ±0.36. Crouching moves
            // the left foot 0.12 forward and the right foot 0.1 back.
            float stride = cycle * StepLength * (_player != null && _player.VisualSprinting ? 1.5f : 1f) * move + (side < 0 ? 0.12f : -0.1f) * crouch;
            // −cos is a quarter cycle ahead of the stride sine and is clamped at zero, so each
            // foot lifts during only half of its cycle.
            float lift = Mathf.Max(0f, -Mathf.Cos(_phase + (side > 0 ? Mathf.PI : 0f))) * StepHeight * move;
            // The feet stand 0.1 to each side and 0.07 above the origin, and step along the
            // horizontal movement direction.
            Vector3 footTarget = new Vector3(side * 0.1f, 0.07f + lift, 0f) + new Vector3(stepDir.x, 0, stepDir.z) * stride;
            if (_player != null && !_player.VisualGrounded)
                footTarget += new Vector3(0f, 0.18f, side < 0 ? 0.12f : -0.08f); // angezogen im Sprung
            Vector3 foot = transform.TransformPoint(footTarget);
            // The pole sits 0.6 in front of the hip, so the knee always bends forward.
            Vector3 pole = leg[0].position + transform.forward * 0.6f + transform.right * side * 0.05f;
            SolveTwoBone(leg, foot, pole);
            // The foot pitches up to 18° in proportion to its lift, with the sign following the
            // stride direction.
            float footPitch = lift > 0.005f ? Mathf.Lerp(0f, 18f, lift / StepHeight) * Mathf.Sign(cycle) : 0f;
            // The foot rotation is set in world space from the character rotation, so it stays
            // level apart from the pitch.
            leg[2].rotation = transform.rotation * Quaternion.Euler(footPitch, 0, 0);
        }

        /// <summary>
        /// Picks the first active child of the aim pivot that has a direct RightGrip child. Its
        /// LeftGrip is optional, and both outputs stay null without an aim pivot.
        /// </summary>
        void FindGrips(out Transform right, out Transform left)
        {
            right = null; left = null;
            if (aimPivot == null) return;
            foreach (Transform c in aimPivot)
            {
                if (!c.gameObject.activeInHierarchy) continue;
                var r = c.Find("RightGrip");
                if (r == null) continue;
                right = r;
                left = c.Find("LeftGrip");
                return;
            }
        }

        static void SolveTwoBone(Transform[] chain, Vector3 target, Vector3 pole)
        {
            OperatorPose.Solve(chain[0], chain[1], chain[2], target, pole);
        }

        /// <summary>
        /// Maps 180–360 to −180–0 and leaves smaller angles unchanged.
        /// </summary>
        static float Normalize(float angle) => angle > 180f ? angle - 360f : angle;
    }
}
