/*
 * Moves the head and torso hitboxes toward the animated prone body as the player's prone blend
 * rises. When the blend is near zero, it snaps them back to their rest positions.
 */
using Nightfall.Combat;
using Nightfall.Operators;
using UnityEngine;

namespace Nightfall.Networking
{
    /// <summary>
    /// Order 200 makes this LateUpdate run after scripts with the default order, so the bone
    /// positions it reads already include their changes.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class ProneHitboxes : MonoBehaviour
    {
        PlayerNetwork _player;
        Transform _head;
        Transform _torso;
        Vector3 _headRest;
        Vector3 _torsoRest;
        OperatorRig _rig;

        void Awake()
        {
            _player = GetComponent<PlayerNetwork>();
            foreach (var box in GetComponentsInChildren<Hitbox>(true))
            {
                if (box.name == "Head") { _head = box.transform; _headRest = _head.localPosition; }
                else if (box.name == "Torso") { _torso = box.transform; _torsoRest = _torso.localPosition; }
            }
        }

        void LateUpdate()
        {
            if (!_player || !_head) return;
            float blend = _player.ProneBlend;
            if (blend <= 0.001f)
            {
                _head.localPosition = _headRest;
                if (_torso != null) _torso.localPosition = _torsoRest;
                return;
            }
            // The rig is fetched again whenever the cached one is missing or inactive.
            if (_rig == null || !_rig.gameObject.activeInHierarchy) _rig = _player.ActiveRig;
            if (_rig == null) return;

            var headBone = _rig.Bone(HumanBodyBones.Head);
            var hips = _rig.Bone(HumanBodyBones.Hips);
            var neck = _rig.Bone(HumanBodyBones.Neck);
            if (headBone != null)
            {
                var proneHead = headBone.TransformPoint(new Vector3(0f, 0.11f, 0.01f));
                // A blend of 0.5 puts the hitbox halfway between its rest point and a spot just
                // above the head bone.
                _head.position = Vector3.Lerp(_head.parent.TransformPoint(_headRest), proneHead, blend);
            }
            if (_torso != null && hips != null && neck != null)
            {
                // The torso target lies 55 % of the way from the hips to the neck.
                var proneTorso = Vector3.Lerp(hips.position, neck.position, 0.55f);
                _torso.position = Vector3.Lerp(_torso.parent.TransformPoint(_torsoRest), proneTorso, blend);
            }
        }
    }
}
