/*
 * Builds every gameplay input action in code, with keyboard and mouse bindings plus most gamepad
 * equivalents, and exposes each as a read-only property that other scripts poll.
 * InputBindings.Apply is run on the full action list when the component is enabled and again
 * whenever InputBindings.Changed fires. Every property is gated by GameplayActive, so it reads
 * zero or false while input is suppressed, while the cursor is unlocked, or during the frame in
 * which the cursor was locked. Update unlocks the cursor on Pause and re-locks it on a left click
 * that does not land on UI. The execution order of -100 runs this Update before scripts with the
 * default order.
 */
using Nightfall.Equipment;
using Nightfall.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Nightfall.Player
{
    /// <summary>
    /// Zentraler Input. Andere Skripte lesen nur Werte, damit das Lockern oder Erweitern der
    /// Steuerung an einer einzigen Stelle passiert.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class PlayerInputReader : MonoBehaviour
    {
        /// <summary>
        /// Holds the frame number of the last LockCursor call. The start value of -1 matches no
        /// frame, so nothing is blocked before the first lock.
        /// </summary>
        private int _blockedFrame = -1;
        /// <summary>
        /// If LockCursor ran in frame 500, this reads false for the rest of frame 500. The click or
        /// key that locked the cursor therefore does not also count as a jump, a shot or a look
        /// delta.
        /// </summary>
        public bool GameplayActive => !InputBindings.SuppressInput
            && Cursor.lockState == CursorLockMode.Locked && Time.frameCount != _blockedFrame;

        /// <summary>
        /// The value properties return Vector2.zero when inactive, so a consumer that multiplies by
        /// them simply stops moving or turning and needs no check of its own.
        /// </summary>
        public Vector2 Move => GameplayActive ? _move.ReadValue<Vector2>() : Vector2.zero;
        public Vector2 LookMouse => GameplayActive ? _lookMouse.ReadValue<Vector2>() : Vector2.zero;
        public Vector2 LookStick => GameplayActive ? _lookStick.ReadValue<Vector2>() : Vector2.zero;
        public bool JumpPressed => GameplayActive && _jump.WasPressedThisFrame();
        public bool SprintHeld => GameplayActive && _sprint.IsPressed();
        public bool CrouchHeld => GameplayActive && _crouch.IsPressed();
        /// <summary>
        /// FireHeld stays false after each lock until the fire button has been released at least
        /// once, even when the cursor is locked.
        /// </summary>
        public bool FireHeld => GameplayActive && !_waitForFireRelease && _fire.IsPressed();
        public bool AimHeld => GameplayActive && _aim.IsPressed();
        public bool PrimaryPressed => GameplayActive && _primary.WasPressedThisFrame();
        public bool SecondaryPressed => GameplayActive && _secondary.WasPressedThisFrame();
        /// <summary>
        /// The wheel counts in either direction. A scroll of +1 or -1 both switch, and values of
        /// 0.1 or less are ignored. The result is true on every frame the wheel reports movement,
        /// not only on its first frame.
        /// </summary>
        public bool SwitchPressed => GameplayActive && (_switch.WasPressedThisFrame() || Mathf.Abs(_wheel.ReadValue<float>()) > 0.1f);
        public bool ReloadPressed => GameplayActive && _reload.WasPressedThisFrame();
        public bool LethalPressed => GameplayActive && _lethal.WasPressedThisFrame();
        public bool LethalHeld => GameplayActive && _lethal.IsPressed();
        public bool TacticalPressed => GameplayActive && _tactical.WasPressedThisFrame();
        public bool TacticalHeld => GameplayActive && _tactical.IsPressed();
        public bool MeleePressed => GameplayActive && _melee.WasPressedThisFrame();
        public bool FieldPressed => GameplayActive && _field.WasPressedThisFrame();
        public bool PronePressed => GameplayActive && _prone.WasPressedThisFrame();

        private InputAction _move;
        private InputAction _lookMouse;
        private InputAction _lookStick;
        private InputAction _jump;
        private InputAction _sprint;
        private InputAction _crouch;
        private InputAction _fire;
        private InputAction _aim;
        private InputAction _reload;
        private InputAction _pause;
        /// <summary>
        /// Every action must be listed here. An action left out is never rebound, enabled, disabled
        /// or disposed by this class, so it would stay silent.
        /// </summary>
        private InputAction[] _all;
        private InputAction _primary;
        private InputAction _secondary;
        private InputAction _switch;
        private InputAction _wheel;
        private InputAction _lethal;
        private InputAction _tactical;
        private InputAction _melee;
        private InputAction _field;
        // Nach jedem Lock: bis die Feuertaste einmal losgelassen wurde, feuert man nicht.
        private bool _waitForFireRelease;
        private InputAction _prone;

        /// <summary>
        /// The actions are created here because Unity runs Awake before OnEnable, which needs them
        /// to exist.
        /// </summary>
        private void Awake()
        {
            _move = new InputAction("Move", InputActionType.Value);
            // The WASD composite and the left stick both feed the same Vector2, so either device
            // moves the player.
            _move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            _move.AddBinding("<Gamepad>/leftStick");

            _lookMouse = new InputAction("LookMouse", InputActionType.PassThrough, "<Mouse>/delta");
            _lookStick = new InputAction("LookStick", InputActionType.Value, "<Gamepad>/rightStick");

            _jump = Button("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
            _sprint = Button("Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress");
            _crouch = Button("Crouch", "<Keyboard>/c", "<Gamepad>/buttonEast");
            _prone = Button("Prone", "<Keyboard>/leftCtrl", "<Gamepad>/dpad/down");
            _fire = Button("Fire", "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
            _aim = Button("Aim", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            _reload = Button("Reload", "<Keyboard>/r", "<Gamepad>/buttonWest");
            _pause = Button("Pause", "<Keyboard>/escape", "<Gamepad>/start");
            // Weapon slots 1 and 2 are keyboard-only. On a gamepad, weapons are changed only
            // through Switch.
            _primary = Button("Primary", "<Keyboard>/digit1");
            _secondary = Button("Secondary", "<Keyboard>/digit2");
            _switch = Button("Switch", "<Keyboard>/x", "<Gamepad>/buttonNorth");
            _wheel = new InputAction("Wheel", InputActionType.PassThrough, "<Mouse>/scroll/y");
            _lethal = Button("Lethal", "<Keyboard>/g", "<Gamepad>/rightShoulder");
            _tactical = Button("Tactical", "<Keyboard>/q", "<Gamepad>/leftShoulder");
            _melee = Button("Melee", "<Keyboard>/v", "<Gamepad>/rightStickPress");
            _field = Button("Field", "<Keyboard>/f", "<Gamepad>/dpad/up");

            _all = new[]
            {
                _move, _lookMouse, _lookStick, _jump, _sprint, _crouch, _fire, _aim,
                _reload, _pause, _primary, _secondary, _switch, _wheel, _lethal, _tactical, _melee, _field, _prone
            };
        }

        /// <summary>
        /// Each path becomes its own binding on one button action, so any of the bound controls
        /// triggers it.
        /// </summary>
        private static InputAction Button(string name, params string[] bindings)
        {
            InputAction action = new InputAction(name, InputActionType.Button);
            foreach (string binding in bindings)
                action.AddBinding(binding);
            return action;
        }

        /// <summary>
        /// Overrides are applied before Enable, so the actions start with the player's bindings
        /// instead of the defaults.
        /// </summary>
        private void OnEnable()
        {
            InputBindings.Apply(_all);
            InputBindings.Changed += ApplyBindings;
            foreach (InputAction action in _all)
                action.Enable();
        }

        /// <summary>
        /// Unsubscribing keeps a disabled reader from receiving later binding changes. Disabling
        /// the actions stops them from being read.
        /// </summary>
        private void OnDisable()
        {
            InputBindings.Changed -= ApplyBindings;
            foreach (InputAction action in _all)
                action.Disable();
        }

        /// <summary>
        /// Runs after OnDisable, so the actions are already disabled when they are disposed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (InputAction action in _all)
                action.Dispose();
        }

        private void ApplyBindings() => InputBindings.Apply(_all);

        /// <summary>
        /// The first lock also blocks that frame and requires the fire button to be released before
        /// shooting.
        /// </summary>
        private void Start()
        {
            LockCursor();
        }

        private void Update()
        {
            // While suppressed, neither Pause nor a click changes the cursor, and the wait for a
            // fire release is not cleared.
            if (InputBindings.SuppressInput) return;
            // "Ich will nicht sofort feuern": mit der Feuertaste im Menue bestaetigt man nur,
            // geschossen wird erst nach einem echt losgelassenen Druck.
            if (_waitForFireRelease && !_fire.IsPressed()) _waitForFireRelease = false;
            // After Pause, Update returns at once, so the click check cannot re-lock the cursor in
            // the same frame.
            if (_pause.WasPressedThisFrame())
            {
                // In the practice range Esc leaves for the menu, as its HUD says.
                if (TeamDeathmatch.Instance != null && TeamDeathmatch.Instance.Practice.Value)
                    Networking.PracticeRange.Leave();
                UnlockCursor();
                return;
            }

            // A click on a UI element is for the UI. Without this check, closing a dialog with its
            // OK button re-locks the cursor on the same click, which buries every modal behind the
            // game world.
            if (Cursor.lockState != CursorLockMode.Locked
                && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame
                && !PointerOverUi())
                LockCursor();
        }

        /// <summary>
        /// Without an EventSystem this returns false, so any left click re-locks the cursor.
        /// </summary>
        private static bool PointerOverUi()
        {
            EventSystem events = EventSystem.current;
            return events != null && events.IsPointerOverGameObject();
        }

        /// <summary>
        /// This is public so other code can return to gameplay. Every call re-arms both the
        /// one-frame block and the wait for a fire release.
        /// </summary>
        public void LockCursor()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            _blockedFrame = Time.frameCount; // selben Frame: Pointer/Escape-Action
            _waitForFireRelease = true;
        }

        /// <summary>
        /// Unlocking alone makes GameplayActive false, because it requires a locked cursor.
        /// </summary>
        private void UnlockCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
