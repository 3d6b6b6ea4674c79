using Nightfall.Equipment;
using UnityEngine;

namespace Nightfall.Player
{
    /// <summary>
    /// Mausblick. Nick gehoert zur Kamera, Gier zum Koerper. Rueckstoss setzt aufeinander
    /// aufbauend auf und kommt nach Burst gefolgt von einer Pause wieder zur Mitte zurueck.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class PlayerLook : MonoBehaviour
    {
        [SerializeField] private Transform cameraPivot;
        [SerializeField] private float gamepadSensitivity = 160f;
        [SerializeField] private float minPitch = -85f;
        [SerializeField] private float maxPitch = 85f;

        [Header("Rückstoß")]
        [SerializeField] private float recoilSnappiness = 22f;
        [SerializeField] private float recoilReturnSpeed = 5f;

        private PlayerInputReader _input;
        private float _yaw;
        private float _pitch;
        private Vector2 _recoilTarget;
        private Vector2 _recoilCurrent;
        private float _suppressReturnUntil;

        public float AimAmount { get; set; } // 1 = ADS, dimmt die Empfindlichkeit
        public float RecoilReturnSpeed { get => recoilReturnSpeed; set => recoilReturnSpeed = value; }

        public Transform CameraPivot => cameraPivot;

        private void Awake()
        {
            _input = GetComponent<PlayerInputReader>();
            if (!cameraPivot)
                cameraPivot = transform.Find("CameraPivot");
        }

        private void Start()
        {
            _yaw = transform.eulerAngles.y;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Example: AimAmount 1 uses the full ADS sensitivity, and 0.5 uses the halfway point
            // between 1 and it.
            float sensitivity = Mathf.Lerp(1f, GameSettings.AdsSensitivity, AimAmount) * LocalStatusEffects.LookFactor;
            // Mouse delta is already a per-frame amount, only the stick is scaled by time.
            Vector2 look = (_input.LookMouse * GameSettings.MouseSensitivity
                + _input.LookStick * (gamepadSensitivity * dt)) * sensitivity;
            _yaw += look.x;
            // Pitch is clamped here so turning never winds up past the limits.
            _pitch = Mathf.Clamp(_pitch - look.y, minPitch, maxPitch);

            // While the hold time from AddRecoil runs, the target stays put, so recoil from a
            // burst builds up before it returns.
            if (Time.time >= _suppressReturnUntil)
                _recoilTarget = Vector2.Lerp(_recoilTarget, Vector2.zero, NfMath.Damp(recoilReturnSpeed, dt));
            _recoilCurrent = Vector2.Lerp(_recoilCurrent, _recoilTarget, NfMath.Damp(recoilSnappiness, dt));

            // Recoil sits on top of yaw and pitch instead of being added into them, so it can
            // settle back without shifting the player's aim.
            transform.rotation = Quaternion.Euler(0f, _yaw + _recoilCurrent.y, 0f);
            // Clamped again because recoil can push past the pitch limit.
            cameraPivot.localRotation = Quaternion.Euler(Mathf.Clamp(_pitch - _recoilCurrent.x, minPitch, maxPitch), 0f, 0f);
        }

        /// <summary>Rückstoß aufaddieren; die Rückkehr zur Mitte setzt erst nach holdTime ein.</summary>
        public void AddRecoil(float up, float side, float holdTime = 0.12f)
        {
            // x is vertical kick and y is horizontal kick, in degrees.
            _recoilTarget += new Vector2(up, side);
            // Each call restarts the hold, so a continuous burst never returns until a pause.
            _suppressReturnUntil = Time.time + holdTime;
        }

        /// <summary>Zu einer festen Blickrichtung (Weltachsen) ohne Rückstoß aufgedreht.</summary>
        public void SetRotation(float yaw, float pitch)
        {
            _yaw = yaw;
            _pitch = pitch;
            // Clears both recoil values, so no leftover kick shows after a teleport.
            _recoilTarget = _recoilCurrent = Vector2.zero;
        }
    }
}
