/*
 * Builds and poses the local player's first-person arms. ApplyOperator removes every renderer
 * object under this component and creates collider-less primitive parts for the eight arm bones
 * only. Those parts are attached through the OperatorRig and share cached materials. After the
 * default order (execution order 100), each LateUpdate runs EvaluatePose. It hides the arms when
 * Health reports death, then pulls each arm toward a grip on the weapon's active model. The left
 * hand can blend toward weapon mechanics, a reload offset or the heartbeat tablet. The right hand
 * can switch to held equipment or a throw path.
 */
using System.Collections.Generic;
using Nightfall.Combat;
using Nightfall.Equipment;
using Nightfall.Player;
using Nightfall.Weapons;
using UnityEngine;
using UnityEngine.Rendering;

namespace Nightfall.Operators
{
    /// <summary>
    /// Arms/hands/gear for the local first-person view. Arms are rig-attached
    /// primitives from the operator definition; hands solve toward weapon grips
    /// every LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(OperatorRig))]
    public class FirstPersonArms : MonoBehaviour
    {
        private OperatorRig _rig;
        private Weapon _weapon;
        private PlayerEquipment _equipment;
        private Health _health;
        private Renderer[] _renderers;
        private UI.HeartbeatTablet _tablet;
        /// <summary>
        /// Last definition applied; ApplyOperator returns early for the same instance, so repeated
        /// calls don't rebuild the parts.
        /// </summary>
        private OperatorDefinition _shown;
        private WeaponMechanics _mechanics;
        /// <summary>
        /// Parts with the same material kind and colour share one Material.
        /// </summary>
        private readonly Dictionary<(OperatorMaterial, Color), Material> _materials =
            new Dictionary<(OperatorMaterial, Color), Material>();

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Runs in Awake and again lazily when ApplyOperator or EvaluatePose find _rig unset. The
        /// weapon search starts at the parent so it reaches sibling objects, inactive ones
        /// included.
        /// </summary>
        private void Initialize()
        {
            _rig = GetComponent<OperatorRig>();
            _weapon = transform.parent.GetComponentInChildren<Weapon>(true);
            _equipment = GetComponentInParent<PlayerEquipment>();
            _health = GetComponentInParent<Health>();
            _renderers = GetComponentsInChildren<Renderer>(true);
        }

        private void LateUpdate()
        {
            EvaluatePose();
        }

        /// <summary>
        /// Only these eight bones produce parts; any other bone in a definition is skipped.
        /// </summary>
        private static bool IsArmBone(HumanBodyBones b)
        {
            return b == HumanBodyBones.LeftShoulder || b == HumanBodyBones.RightShoulder
                || b == HumanBodyBones.LeftUpperArm || b == HumanBodyBones.RightUpperArm
                || b == HumanBodyBones.LeftLowerArm || b == HumanBodyBones.RightLowerArm
                || b == HumanBodyBones.LeftHand || b == HumanBodyBones.RightHand;
        }

        /// <summary>Destroys old parts and builds the operator's arms.</summary>
        public void ApplyOperator(OperatorDefinition def)
        {
            if (def == null || def == _shown) return;
            if (_rig == null) Initialize();
            _shown = def;
            var doomed = new List<GameObject>();
            // Takes the object of every renderer below this component, not only parts created
            // here.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) doomed.Add(r.gameObject);
            foreach (GameObject g in doomed)
            {
                // Destroy is deferred to the end of the frame, so detaching and deactivating first
                // keeps the old parts out of the renderer search at the end of this method.
                g.transform.SetParent(null, false);
                g.SetActive(false);
                Destroy(g);
            }
            if (def.parts != null)
            {
                foreach (OperatorPart part in def.parts)
                {
                    if (!IsArmBone(part.bone)) continue;
                    var go = GameObject.CreatePrimitive(part.shape);
                    go.name = "Part_" + part.bone + "_" + part.material;
                    // Primitives come with a collider; removing it keeps the arm parts out of
                    // physics.
                    Destroy(go.GetComponent<Collider>());
                    go.layer = gameObject.layer;
                    _rig.Attach(part.bone, go, part.offset, Quaternion.Euler(part.euler));
                    go.transform.localScale = part.scale;
                    var r = go.GetComponent<Renderer>();
                    r.sharedMaterial = MaterialFor(part.material, def.ColorOf(part.material));
                    r.shadowCastingMode = ShadowCastingMode.Off;  // own shadow in the player's face
                    r.receiveShadows = false;
                }
            }
            // Refreshed so EvaluatePose toggles visibility on the new parts.
            _renderers = GetComponentsInChildren<Renderer>(true);
        }

        private Material MaterialFor(OperatorMaterial kind, Color color)
        {
            Material m;
            // A cached material that has since been destroyed compares equal to null, so it is
            // rebuilt and replaces the entry.
            if (_materials.TryGetValue((kind, color), out m) && m != null) return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            // Gear parts get smoothness 0.35; every other kind gets 0.2.
            m.SetFloat("_Smoothness", kind == OperatorMaterial.Gear ? 0.35f : 0.2f);
            _materials[(kind, color)] = m;
            return m;
        }

        public void EvaluatePose()
        {
            if (_rig == null) Initialize();
            // With no Health component the arms stay visible.
            bool visible = _health == null || !_health.IsDead;
            foreach (Renderer r in _renderers) r.enabled = visible;
            if (!visible || _weapon == null) return;
            Transform model = _weapon.ActiveModel;
            if (model == null) return;
            // Fetched from the active model on every call, so switching weapons switches the
            // mechanics used by PoseHand.
            _mechanics = model.GetComponent<WeaponMechanics>();
            PoseHand(false, model.Find("RightGrip"));
            PoseHand(true, model.Find("LeftGrip"));
        }

        /// <summary>
        /// Bones are reset to identity each call, so the solve starts from the rest pose instead of
        /// last frame's result. Later overrides win. With HandWeight 0.5 the left goal lies halfway
        /// between the grip and HandTarget, and a tablet blend is then applied on top.
        /// </summary>
        private void PoseHand(bool left, Transform grip)
        {
            if (grip == null) return;
            Transform upper = _rig.Bone(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            Transform lower = _rig.Bone(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            Transform hand = _rig.Bone(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            lower.localRotation = hand.localRotation = Quaternion.identity;
            upper.localRotation = Quaternion.identity;
            Vector3 goal = grip.position;
            Quaternion handRot = grip.rotation;
            if (left && _mechanics != null && _mechanics.HandWeight > 0f)
                goal = Vector3.Lerp(goal, _mechanics.HandTarget, _mechanics.HandWeight);
            else if (left && _mechanics == null && _weapon.IsReloading)
                goal += _weapon.transform.TransformVector(OperatorPose.ReloadOffset(_weapon.ReloadProgress));
            if (left)
            {
                // The tablet is cached once found; while missing, it is searched for again on
                // every call.
                if (_tablet == null && _health != null) _tablet = _health.GetComponentInChildren<UI.HeartbeatTablet>(true);
                if (_tablet != null && _tablet.HandGrip != null)
                {
                    goal = Vector3.Lerp(goal, _tablet.HandGrip.position, _tablet.HandWeight);
                    handRot = Quaternion.Slerp(handRot, _tablet.HandGrip.rotation, _tablet.HandWeight);
                }
            }
            if (!left && _equipment != null)
            {
                Transform held = _equipment.HeldModel;
                if (held != null) { goal = held.position; handRot = held.rotation; }
                else if (_equipment.IsThrowing)
                {
                    // Thrown grenades leave the hand; follow the throw offset
                    // relative to the view instead.
                    goal = transform.parent.TransformPoint(
                        new Vector3(0.22f, -0.16f, 0.3f)
                        + OperatorPose.ThrowOffset(_equipment.ThrowProgress));
                    // The base point is offset by 0.22 right, 0.16 down and 0.3 forward in parent
                    // space, plus the throw offset for the current progress.
                    handRot = transform.parent.rotation;
                }
            }
            // Pole point for the solve: 0.4 below the upper arm and 0.25 toward that arm's side
            // along this transform's right axis.
            Vector3 pole = upper.position - transform.up * 0.4f
                           + transform.right * (left ? -0.25f : 0.25f);
            OperatorPose.Solve(upper, lower, hand, goal, pole);
            // Applied after Solve, so the grip orientation plus an opposite 90° yaw per side sets
            // the final hand rotation.
            hand.rotation = handRot * Quaternion.Euler(0f, left ? 90f : -90f, 0f);
        }
    }
}
