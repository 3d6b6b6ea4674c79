/*
 * Drives one player through the console front-end and checks the movement states in sequence:
 * walking speed and distance, a sprint that drains stamina and then refills it, crouch and prone
 * shrinking the character controller, a jump that lands again, and mouse look turning yaw and
 * camera pitch. Each step starts from the state the previous one left, so the order of inputs
 * matters.
 */
using UnityEngine;
using Xunit;

namespace Nightfall.Tests.Combat
{
    public class MovementTests : CombatTest
    {
        // Walk, sprint until stamina drains and let it refill, crouch, prone, jump, turn with the mouse.
        [Fact]
        public void WalkSprintCrouchProneJumpAndLook()
        {
            EnterRange();
            var motor = Motor;
            Vector3 start = Me.transform.position;

            Do("hold w");
            Wait(1f);
            // Walk speed must land within 10% of WalkSpeed, and one second of walking must carry
            // the player more than 3 m along +z.
            Assert.InRange(motor.HorizontalSpeed, motor.WalkSpeed * 0.9f, motor.WalkSpeed * 1.1f);
            Assert.True(Me.transform.position.z > start.z + 3f);

            Do("hold shift");
            Wait(2f);
            Assert.True(motor.IsSprinting);
            Assert.True(motor.HorizontalSpeed > motor.WalkSpeed * 1.3f);
            float drained = motor.Stamina;
            // Two seconds of sprinting must leave stamina below 0.75.
            Assert.True(drained < 0.75f, "stamina " + drained);
            Do("release shift");
            Do("release w");
            // Both keys are released before the wait, so the three idle seconds refill stamina to
            // exactly 1.
            Wait(3f);
            Assert.Equal(1f, motor.Stamina);

            Do("hold c");
            Wait(0.5f);
            Assert.True(motor.IsCrouching);
            Assert.True(Me.GetComponent<CharacterController>().height < 1.3f);
            Do("release c");
            // Crouch is held on c, while prone toggles on each ctrl press; the second press at the
            // next step stands the player up again.
            Do("key ctrl");
            Wait(1f);
            Assert.True(motor.IsProne);
            Assert.True(Me.GetComponent<CharacterController>().height < 0.9f);
            Do("key ctrl");
            Wait(1f);
            Assert.False(motor.IsProne);

            Do("key space");
            Wait(0.2f);
            Assert.True(Me.transform.position.y > 0.5f, "jump height " + Me.transform.position.y);
            Wait(1f);
            Assert.True(motor.IsGrounded);

            float yaw = Me.transform.eulerAngles.y;
            Do("look 200 0");
            // A 200-unit horizontal look turns yaw by 10 to 30 degrees; DeltaAngle keeps the
            // comparison correct across the 0/360 wrap.
            Assert.InRange(Mathf.DeltaAngle(yaw, Me.transform.eulerAngles.y), 10f, 30f);
            float pitch = Me.GetComponent<Nightfall.Player.PlayerLook>().CameraPivot.localEulerAngles.x;
            Do("look 0 100");
            // A 100-unit vertical look must lower the camera pivot's local x angle by more than 5
            // degrees.
            Assert.True(Mathf.DeltaAngle(pitch, Me.GetComponent<Nightfall.Player.PlayerLook>().CameraPivot.localEulerAngles.x) < -5f);
        }
    }
}
