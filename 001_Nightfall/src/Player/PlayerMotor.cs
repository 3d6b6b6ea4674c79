/*
 * Drives a CharacterController from PlayerInputReader input every frame. Update settles the stance
 * first: prone toggles, crouch, and a forced crouch or prone when a ceiling blocks rising. It then
 * decides sprinting against stamina and eases horizontal velocity toward a stance-dependent target
 * speed. Jump and gravity are applied next, the controller is moved, and the capsule height and
 * camera pivot ease toward the stance height. During the TeamDeathmatch warmup state, movement,
 * prone toggling and jumping are suppressed. Teleport moves the body and resets stance, velocity
 * and stamina.
 */
using System;
using UnityEngine;

namespace Nightfall.Player
{
    /// <summary>
    /// Controller movement: walk, sprint, crouch, prone, jump, gravity and movement speed
    /// state, based on a CharacterController.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerMotor : MonoBehaviour
    {
        [Header("Geschwindigkeit (m/s)")]
        [SerializeField] private float walkSpeed = 4.6f;
        [SerializeField] private float sprintSpeed = 7.2f;
        [SerializeField] private float crouchSpeed = 2.4f;
        /// <summary>
        /// Maximum change of horizontal velocity per second: from rest, walk speed 4.6 is reached
        /// in about 0.084 s on the ground at 55, or 0.46 s in the air at 10.
        /// </summary>
        [SerializeField] private float groundAcceleration = 55f;
        [SerializeField] private float airAcceleration = 10f;

        [Header("Sprung & Schwerkraft")]
        [SerializeField] private float jumpHeight = 1.1f;
        /// <summary>
        /// Must stay negative: jump speed is sqrt(jumpHeight * -2 * gravity), about 6.96 m/s with
        /// 1.1 and -22.
        /// </summary>
        [SerializeField] private float gravity = -22f;

        [Header("Ducken")]
        [SerializeField] private float standHeight = 1.8f;
        [SerializeField] private float crouchHeight = 1.15f;
        [SerializeField] private float standEyeHeight = 1.62f;
        [SerializeField] private float crouchEyeHeight = 1.0f;
        /// <summary>
        /// Height change in metres per second: standing to crouching (0.65 m) takes about 0.072 s.
        /// The rate is cut to 45% while prone or below crouch height.
        /// </summary>
        [SerializeField] private float crouchTransitionSpeed = 9f;

        [SerializeField] private Transform cameraPivot;
        private CharacterController _cc;
        private PlayerInputReader _input;
        private Vector3 _velocity;
        /// <summary>
        /// Live capsule height, eased toward the stance height; ApplyHeight derives the collider
        /// and eye height from it.
        /// </summary>
        private float _currentHeight;

        /// <summary>Stamina: sprinting drains, resting refills, exhaustion stops sprinting.</summary>
        public float Stamina { get; private set; } = 1f;
        public bool IsGrounded { get; private set; }
        public bool IsSprinting { get; private set; }
        public bool IsCrouching { get; private set; }

        /// <summary>Modifier that scales the target horizontal speed.</summary>
        public float SpeedMultiplier { get; set; } = 1f;
        public bool IsProne { get; private set; }
        /// <summary>
        /// Set when stamina hits 0 and cleared only at 0.35, blocking sprint in between.
        /// </summary>
        public bool Exhausted { get; private set; }
        [Header("Hinlegen")]
        [SerializeField] private float proneHeight = 0.75f;
        [SerializeField] private float proneEyeHeight = 0.45f;
        [SerializeField] private float proneSpeed = 1.1f;

        [Header("Ausdauer (Sprinten)")]
        [Tooltip("So viele Sekunden kann man am Stück sprinten.")]
        [SerializeField] private float sprintDuration = 5.5f;
        [Tooltip("So viele Sekunden dauert das volle Auffüllen.")]
        [SerializeField] private float staminaRecovery = 4f;
        [SerializeField] private float staminaRegenDelay = 0.9f;
        /// <summary>
        /// Prone toggle request; IsProne can stay true after it clears while a ceiling blocks
        /// rising to crouch height.
        /// </summary>
        private bool _wantProne;
        /// <summary>
        /// Time.time before which stamina doesn't refill.
        /// </summary>
        private float _staminaRegenAt;
        public Vector3 Velocity => _velocity;
        public float HorizontalSpeed => new Vector3(_velocity.x, 0f, _velocity.z).magnitude;
        public float WalkSpeed => walkSpeed;

        /// <summary>Wenn gesetzt, ist Sprinten gesperrt — z. B. beim Zielen.</summary>
        public bool SprintBlocked { get; set; }
        /// <summary>Sprung ausgeführt.</summary>
        public event Action Jumped;

        /// <summary>Auftreffgeschwindigkeit (positiv), für Fallschaden auf dem Host.</summary>
        public event Action<float> Landed;

        private void Awake()
        {
            _cc = GetComponent<CharacterController>();
            _input = GetComponent<PlayerInputReader>();
            if (!cameraPivot) cameraPivot = transform.Find("CameraPivot");
            _currentHeight = standHeight;
            ApplyHeight();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Während des Countdowns steht der Operator (zielen ist erlaubt, laufen nicht).
            var tdm = Game.TeamDeathmatch.Instance;
            bool warmup = tdm != null && tdm.IsSpawned
                          && tdm.State.Value == Game.MatchState.Warmup;
            // Clamped so diagonal input isn't faster; (1, 1) becomes length 1.
            Vector2 rawMove = warmup ? Vector2.zero : Vector2.ClampMagnitude(_input.Move, 1f);

            bool wasGrounded = IsGrounded;
            float vyBefore = _velocity.y;
            IsGrounded = _cc.isGrounded;
            // vyBefore holds the previous frame's vertical velocity, which is negative while
            // falling, so the event gets a positive impact speed.
            if (IsGrounded && !wasGrounded) Landed?.Invoke(-vyBefore);

            if (_input.PronePressed && !warmup) _wantProne = !_wantProne;
            // Aufstehen: Springen, Sprinten oder Ducken hebt das Hinlegen auf.
            if (_wantProne && (_input.JumpPressed
                               || (_input.SprintHeld && rawMove.y > 0.5f)
                               || _input.CrouchHeld))
                _wantProne = false;
            // Leaving the ground cancels a pending prone request unless the player is already
            // prone.
            if (!IsGrounded && !IsProne) _wantProne = false;

            // Remains prone while the sphere cast finds no room for crouch height.
            bool wantProneNow = _wantProne || (IsProne && !CanRiseTo(crouchHeight));
            IsProne = wantProneNow;
            bool wantCrouch = !IsProne && _input.CrouchHeld;
            // Aus dem Hinlegen erst über die Zwischenstufe Ducken; Decke beachten.
            if (!IsProne && !wantCrouch && _currentHeight < standHeight - 0.01f && !CanRiseTo(standHeight))
                wantCrouch = true;
            IsCrouching = wantCrouch;
            // Sprinten nur im Stehen (in der Luft nur fortsetzen, nicht beginnen) und mit Ausdauer.
            bool sprintIntent = _input.SprintHeld && rawMove.y > 0.5f
                                && !IsCrouching && !IsProne && !SprintBlocked && !Exhausted;
            // In the air, sprinting can only continue, never start.
            IsSprinting = IsGrounded ? sprintIntent : IsSprinting && sprintIntent;

            UpdateStamina(dt);

            float targetSpeed = IsProne ? proneSpeed
                                : IsCrouching ? crouchSpeed
                                : IsSprinting ? sprintSpeed : walkSpeed;
            // Example: walk 4.6 with a multiplier of 0.5 and a move factor of 1 gives 2.3 m/s.
            targetSpeed *= SpeedMultiplier * Equipment.LocalStatusEffects.MoveFactor;

            Vector3 wishDir = transform.right * rawMove.x + transform.forward * rawMove.y;
            Vector3 horizontal = new Vector3(_velocity.x, 0f, _velocity.z);
            float accel = IsGrounded ? groundAcceleration : airAcceleration;
            horizontal = Vector3.MoveTowards(horizontal, wishDir * targetSpeed, accel * dt);

            // A small fixed downward speed keeps the next Move touching the ground, so isGrounded
            // stays reported on flat ground.
            if (IsGrounded && _velocity.y < 0f)
                _velocity.y = -2f;

            // Height must exceed crouch height, so jumping is refused while still rising out of a
            // crouch.
            if (IsGrounded && !IsCrouching && !IsProne && !wantProneNow && !warmup
                && _input.JumpPressed && _currentHeight > crouchHeight)
            {
                _velocity.y = Mathf.Sqrt(jumpHeight * -2f * gravity);
                Jumped?.Invoke();
            }
            _velocity.y += gravity * dt;

            _velocity.x = horizontal.x;
            _velocity.z = horizontal.z;
            CollisionFlags flags = _cc.Move(_velocity * dt);
            // Flächige Stöße (Skulptur-Wände) können das slide-basierte Move
            // deutlich verlangsamen. Horizontal folgt daher der echten, nicht
            // geklemmen Bewegung; Kopfstöße stoppen nur das Aufwärtsdrücken.
            Vector3 actual = _cc.velocity;
            _velocity.x = actual.x;
            _velocity.z = actual.z;
            // Only upward motion is stopped by a ceiling hit; falling is unaffected.
            if ((flags & CollisionFlags.Above) != 0 && _velocity.y > 0f) _velocity.y = 0f;

            float targetHeight = IsProne ? proneHeight : (IsCrouching ? crouchHeight : standHeight);
            float transSpeed = crouchTransitionSpeed * ((IsProne || _currentHeight < crouchHeight) ? 0.45f : 1f);
            _currentHeight = Mathf.MoveTowards(_currentHeight, targetHeight, transSpeed * dt);
            ApplyHeight();
        }

        /// <summary>
        /// Drains only while moving above 80% of walk speed (3.68 m/s), so a blocked sprint doesn't
        /// cost stamina. At 60 fps one frame drains about 0.003. The 0.1 floor on both durations
        /// avoids dividing by zero. After exhaustion, sprinting returns after the 0.9 s delay plus
        /// 1.4 s of refill to reach 0.35.
        /// </summary>
        private void UpdateStamina(float dt)
        {
            if (IsSprinting && HorizontalSpeed > walkSpeed * 0.8f)
            {
                Stamina = Mathf.Max(0f, Stamina - dt / Mathf.Max(0.1f, sprintDuration));
                _staminaRegenAt = Time.time + staminaRegenDelay;
                if (Stamina <= 0f) Exhausted = true;
            }
            else if (Time.time >= _staminaRegenAt)
            {
                Stamina = Mathf.Min(1f, Stamina + dt / Mathf.Max(0.1f, staminaRecovery));
            }
            // Erst wieder sprinten, wenn die Ausdauer wirklich zurück ist
            // (verhindert Dauer-Wechsel zwischen Schreiten und Keuchen).
            if (Exhausted && Stamina >= 0.35f) Exhausted = false;
        }

        /// <summary>Anzeige 0 (geduckt oder höher) … 1 (vollständig am Boden).</summary>
        public float ProneAmount => Mathf.InverseLerp(crouchHeight, proneHeight, _currentHeight);

        /// <summary>Ist über dem Kopf genug freier Platz, um bis height aufzustehen?</summary>
        private bool CanRiseTo(float height)
        {
            // Lowering or staying put is always allowed.
            if (_currentHeight >= height - 0.01f) return true;
            float r = _cc.radius * 0.9f;
            // The sphere, at 90% of the controller radius, starts with its top at the current head
            // height and sweeps up the missing height plus 0.05. For crouch to stand that is 0.7
            // against world layers, triggers ignored.
            Vector3 origin = transform.position + Vector3.up * (_currentHeight - r);
            float dist = height - _currentHeight + 0.05f;
            return !Physics.SphereCast(origin, r, Vector3.up, out _, dist, NfLayers.WorldMask,
                                       QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Zuverlässige Positionsänderung:
        /// CharacterController deaktivieren, setzen, reaktivieren.
        /// </summary>
        public void Teleport(Vector3 position, Quaternion rotation)
        {
            // The controller is disabled around the transform write and re-enabled afterward.
            _cc.enabled = false;
            transform.SetPositionAndRotation(position, rotation);
            _cc.enabled = true;
            _velocity = Vector3.zero;
            IsCrouching = false;
            IsProne = false;
            _wantProne = false;
            Stamina = 1f;
            Exhausted = false;
            _currentHeight = standHeight;
            ApplyHeight();
        }

        /// <summary>
        /// Centre at half height keeps the capsule's bottom at the transform origin. Eye height is
        /// piecewise: at or below crouch height it blends prone to crouch eye height, above it
        /// crouch to stand. Height 1.475 is halfway from crouch to stand, so the eye sits at 1.31.
        /// </summary>
        private void ApplyHeight()
        {
            _cc.height = _currentHeight;
            _cc.center = new Vector3(0f, _currentHeight * 0.5f, 0f);
            if (cameraPivot)
            {
                float eye = _currentHeight <= crouchHeight
                    ? Mathf.Lerp(proneEyeHeight, crouchEyeHeight,
                                 Mathf.InverseLerp(proneHeight, crouchHeight, _currentHeight))
                    : Mathf.Lerp(crouchEyeHeight, standEyeHeight,
                                 Mathf.InverseLerp(crouchHeight, standHeight, _currentHeight));
                cameraPivot.localPosition = new Vector3(0f, eye, 0f);
            }
        }
    }
}
