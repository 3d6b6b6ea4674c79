/*
 * Adds breathing and a slow sway to the menu figure each frame. Both are applied as offsets from
 * the pose captured in Awake, so nothing accumulates, and that pose is restored when the component
 * is disabled.
 */
using Nightfall.Operators;
using UnityEngine;

namespace Nightfall.Menu
{
    /// Hauchfeine Lebendigkeit für die Menüfigur: ein nur dafür übersteuerter
    /// Atemhub plus Pivotschwung. Die eigentliche Körperpose bleibt zentral im
    /// OperatorAnimator.
    public class MenuOperatorIdle : MonoBehaviour
    {
        [SerializeField] OperatorAnimator poseDriver;
        [SerializeField] Transform weaponPivot;
        [SerializeField] float breathRate = 0.28f;
        [SerializeField] float breathAmount = 0.006f;
        [SerializeField] float swayDegrees = 1.2f;
        Vector3 _weaponStart;
        Quaternion _rootStart;

        void Awake()
        {
            _rootStart = transform.localRotation;
            if (weaponPivot) _weaponStart = weaponPivot.localPosition;
        }

        void OnDisable()
        {
            if (poseDriver) poseDriver.IdleBreathOffset = 0f;
            if (weaponPivot) weaponPivot.localPosition = _weaponStart;
            transform.localRotation = _rootStart;
        }

        void Update()
        {
            float t = Time.time;
            // At 0.28 cycles per second, one breath takes about 3.6 seconds and moves at most
            // 0.006 units.
            float breath = Mathf.Sin(t * breathRate * Mathf.PI * 2f) * breathAmount;
            if (poseDriver) poseDriver.IdleBreathOffset = breath;
            if (weaponPivot)
                weaponPivot.localPosition = _weaponStart + Vector3.up * breath;
            // Sway runs at a fixed 0.17 cycles per second, about 5.9 seconds per swing, turning up
            // to swayDegrees around the local Y axis.
            float sway = Mathf.Sin(t * 0.17f * Mathf.PI * 2f) * swayDegrees;
            transform.localRotation = _rootStart * Quaternion.Euler(0f, sway, 0f);
        }
    }
}
