/*
 * Moves and tilts its object every frame to give the held weapon sway, step bob, breathing and a
 * prone pose. Look input and the motor's velocity set a target offset and tilt, which two damped
 * springs follow. The motor's jump and landing events kick the spring velocities directly. Bob and
 * breathing are added on top of the spring values without passing through the springs. Aiming,
 * read from a Weapon found among the children, scales most effects down.
 */
using Nightfall.Player;
using UnityEngine;

namespace Nightfall.Weapons
{
    /// <summary>
    /// Waffen-Feel: Sway (Federn), beim Zielen abgeschwächt, Schritt-Wippe,
    /// Sprung-/Lande-Wucht, Atmung und Kriechen, das die Waffe nach
    /// unten-seitlich schwingt.
    /// </summary>
    public class WeaponSway : MonoBehaviour
    {
        PlayerInputReader _input;
        PlayerMotor _motor;
        /// <summary>
        /// Looked up again each frame while still missing, so a weapon added after Awake is picked
        /// up.
        /// </summary>
        Weapon _weapon;

        [Header("Sway (Federn)")]
        [SerializeField] float swayPosition = 0.0007f;
        [SerializeField] float swayRotation = 0.08f;
        [SerializeField] float maxSwayPosition = 0.035f;
        [SerializeField] float maxSwayRotation = 6f;
        [SerializeField] float springStiffness = 140f;
        [SerializeField] float springDamping = 14f;

        [Header("Bobbing")]
        [SerializeField] float bobFrequency = 1.9f;
        [SerializeField] float bobAmplitude = 0.011f;
        [SerializeField] float bobRotation = 1.3f;

        [Header("Atmen")]
        [SerializeField] float breathAmount = 0.0018f;
        [SerializeField] float breathRate = 0.22f;

        /// <summary>
        /// _pos and _rot are the spring outputs; _rot is in Euler degrees, and the velocities
        /// belong to the matching spring.
        /// </summary>
        Vector3 _pos, _posVel, _rot, _rotVel;
        float _bobPhase, _bobWeight;
        float _breathPhase;
        /// <summary>
        /// Prone blend from 0 to 1, moved at 3 per second, so a full change takes about a third of
        /// a second.
        /// </summary>
        float _prone;

        void Awake()
        {
            _input = GetComponentInParent<PlayerInputReader>();
            _motor = GetComponentInParent<PlayerMotor>();
        }

        /// <summary>
        /// Subscribing here and removing in OnDisable keeps a single handler pair while the
        /// component is enabled.
        /// </summary>
        void OnEnable()
        {
            if (!_motor) return;
            _motor.Jumped += OnJumped;
            _motor.Landed += OnLanded;
        }

        void OnDisable()
        {
            if (!_motor) return;
            _motor.Jumped -= OnJumped;
            _motor.Landed -= OnLanded;
        }

        void OnJumped()
        {
            _posVel.y += 0.25f;
            _rotVel.x -= 30f;
        }

        void OnLanded(float impactSpeed)
        {
            // Example: an impact speed of 5 gives a kick of 0.3. Anything below 2.5 gives 0.15,
            // and anything above 15 gives 0.9.
            float kick = Mathf.Clamp(impactSpeed * 0.06f, 0.15f, 0.9f);
            _posVel.y -= kick;
            _rotVel.x += 120f * kick;
        }

        void Update()
        {
            // The step is capped at 0.05 s so that one long frame does not feed a large step into
            // the springs.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (!_weapon) _weapon = GetComponentInChildren<Weapon>();
            float aimProgress = _weapon ? _weapon.AimProgress : 0f;
            // Full aim leaves 15 percent of the sway.
            float aimScale = Mathf.Lerp(1f, 0.15f, aimProgress);

            Vector2 look = _input.LookMouse + _input.LookStick * 12f;
            // Example: a look of (10, 0) gives (-0.007, 0, 0), well under the 0.035 cap.
            Vector3 swayTarget = Vector3.ClampMagnitude(new Vector3(-look.x, -look.y, 0f) * swayPosition, maxSwayPosition) * aimScale;
            Vector3 rotTarget = Vector3.ClampMagnitude(new Vector3(look.y, -look.x, -look.x * 1.4f) * swayRotation, maxSwayRotation) * aimScale;

            float speed = _motor ? _motor.HorizontalSpeed : 0f;
            // The 0.1 floor keeps the speed ratios below from dividing by zero; 4.6 is used only
            // when there is no motor.
            float baseSpeed = _motor ? Mathf.Max(0.1f, _motor.WalkSpeed) : 4.6f;
            Vector3 localVelocity = _motor ? transform.root.InverseTransformDirection(_motor.Velocity) : Vector3.zero;
            rotTarget.z += Mathf.Clamp(-localVelocity.x * 0.9f, -4f, 4f) * aimScale;
            swayTarget.z += Mathf.Clamp(-localVelocity.z * 0.0025f, -0.02f, 0.02f) * aimScale;

            bool proneNow = _motor && _motor.IsProne;
            _prone = Mathf.MoveTowards(_prone, proneNow ? 1f : 0f, dt * 3f);
            // Reaches 1 when fully prone, crawling at 1 unit per second or faster and not aiming.
            float crawl = _prone * Mathf.Clamp01(speed / 1f) * (1f - aimProgress);
            swayTarget += new Vector3(0.02f, -0.025f, -0.02f) * (_prone * (1f - aimProgress));
            swayTarget += new Vector3(0.05f, -0.06f, 0f) * crawl;
            rotTarget += new Vector3(6f, -8f, 22f) * crawl;

            Spring(ref _pos, ref _posVel, swayTarget, dt);
            Spring(ref _rot, ref _rotVel, rotTarget, dt);

            bool grounded = !_motor || _motor.IsGrounded;
            bool sprinting = _motor && _motor.IsSprinting;
            float moving = grounded ? Mathf.Clamp01(speed / baseSpeed) : 0f;
            _bobWeight = Mathf.Lerp(_bobWeight, moving, NfMath.Damp(8f, dt));
            // At walk speed the phase runs 1.9 cycles per second, never below half that rate, and
            // 0.6 times as fast when prone.
            _bobPhase += dt * bobFrequency * Mathf.PI * 2f * Mathf.Max(0.5f, speed / baseSpeed) * (proneNow ? 0.6f : 1f);
            float intensity = (sprinting ? 2.2f : 1f) * Mathf.Lerp(1f, 0.12f, aimProgress);
            // The half-rate sine swings side to side once every two phase cycles, and its absolute
            // value dips the weapon on each step.
            float movingWave = Mathf.Sin(_bobPhase * 0.5f);
            float standingWave = Mathf.Cos(_bobPhase);
            Vector3 bobPos = new Vector3(movingWave * 1.1f, -Mathf.Abs(movingWave) + standingWave * 0.15f, 0f) * (bobAmplitude * _bobWeight * intensity);
            Vector3 bobRot = new Vector3(Mathf.Abs(movingWave) * 0.6f, movingWave * 0.8f, movingWave * 1.4f) * (bobRotation * _bobWeight * intensity);

            bool exhausted = _motor && _motor.Exhausted;
            float stamina = _motor ? _motor.Stamina : 1f;
            // Example: at stamina 0.5, not exhausted and not aiming, the amplitude is 0.0018 ×
            // 2.25 = 0.00405.
            float breathAmp = breathAmount * (1f + (1f - stamina) * 2.5f + (exhausted ? 1.5f : 0f)) * Mathf.Lerp(1f, 0.35f, aimProgress);
            // Breathing is 2.2 times faster when exhausted; otherwise it speeds up by the share of
            // missing stamina.
            _breathPhase += dt * breathRate * Mathf.PI * 2f * (exhausted ? 2.2f : 1f + (1f - stamina));
            Vector3 breath = new Vector3(Mathf.Sin(_breathPhase * 0.5f) * 0.4f, Mathf.Sin(_breathPhase), 0f) * breathAmp;
            Vector3 breathRot = new Vector3(Mathf.Sin(_breathPhase) * breathAmp * 120f, Mathf.Sin(_breathPhase * 0.5f) * breathAmp * 80f, 0f);

            transform.localPosition = _pos + bobPos + breath;
            transform.localRotation = Quaternion.Euler(_rot + bobRot + breathRot);
        }

        void Spring(ref Vector3 value, ref Vector3 velocity, Vector3 target, float dt)
        {
            // Damped spring step: velocity is updated first, then the value moves with the new
            // velocity.
            Vector3 acceleration = (target - value) * springStiffness - velocity * springDamping;
            velocity += acceleration * dt;
            value += velocity * dt;
        }
    }
}
