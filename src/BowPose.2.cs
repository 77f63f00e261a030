/*
 * Holds two shoulder bones, their hands and optional forearms set once in Configure. Each Apply
 * rotates the shoulders about their shared midpoint and can twist the forearms and hands about the
 * aim axis. Apply calls Restore first, so each call starts from the animated pose and offsets
 * never accumulate. Skinned mesh renderers under the optional skin root switch to per-render
 * matrix recalculation while the pose holds. Reset restores the pose and forgets the bones.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AlbeRel.FirstPersonPOV.V2 {
/// <summary>Swings both shoulders about their midpoint so that the line between the
/// hands follows the aim direction, and restores the original pose afterwards.</summary>
internal sealed class BowPose {
    private Transform _leftShoulder, _rightShoulder, _leftHand, _rightHand;
    private Transform _leftForearm, _rightForearm, _skinRoot;
    private Vector3 _leftPosition, _rightPosition;
    private Quaternion _leftRotation, _rightRotation, _leftHandRotation, _rightHandRotation;
    private Quaternion _leftForearmRotation, _rightForearmRotation;
    private readonly List<SkinnedMeshRenderer> _renderers=new List<SkinnedMeshRenderer>();
    private readonly List<bool> _originalSkinning=new List<bool>();
    private bool _leftBow, _applied;

    internal bool IsApplied { get { return _applied; } }

    /// <summary>
    /// Walks up from the attachment, starting with the attachment itself, and returns the first
    /// transform that is one of the body's bones. Returns null if none is found or the body is
    /// null.
    /// </summary>
    internal static Transform FindHandBone(Transform attachment, SkinnedMeshRenderer body) {
        if (body==null) return null;
        Transform[] bones=body.bones;
        for (Transform t=attachment; t!=null; t=t.parent) {
            foreach (Transform bone in bones) {
                if (bone!=null && bone==t) return bone;
            }
        }
        return null;
    }

    internal void Configure(Transform leftShoulder, Transform rightShoulder,
        Transform leftHand, Transform rightHand, bool leftBow, Transform skinRoot=null) {
        Reset();
        // Rejects missing bones, one shoulder nested under the other, or a hand that is not
        // strictly below its own shoulder. In those cases the pose stays unconfigured and Apply
        // returns false.
        if (leftShoulder==null || rightShoulder==null ||
            leftHand==null || rightHand==null ||
            leftShoulder.IsChildOf(rightShoulder) || rightShoulder.IsChildOf(leftShoulder) ||
            leftShoulder==leftHand || rightShoulder==rightHand ||
            !leftHand.IsChildOf(leftShoulder) || !rightHand.IsChildOf(rightShoulder))
            return;
        _leftShoulder=leftShoulder; _rightShoulder=rightShoulder;
        _leftHand=leftHand; _rightHand=rightHand;
        // The hand's parent counts as the forearm unless the hand hangs directly off the shoulder.
        _leftForearm=leftHand.parent!=leftShoulder?leftHand.parent:null;
        _rightForearm=rightHand.parent!=rightShoulder?rightHand.parent:null;
        _skinRoot=skinRoot; _leftBow=leftBow;
    }

    /// <summary>Swings the shoulders toward the aim direction by weight (0..1) and
    /// rolls each hand about that axis by rollDegrees.</summary>
    internal bool Apply(Vector3 aimDirection, float weight, float rollDegrees = 0f) {
        Restore();
        if (_leftShoulder==null || _rightShoulder==null ||
            _leftHand==null || _rightHand==null ||
            weight<=0f || aimDirection.sqrMagnitude<0.0001f)
            return false;
        // The bow line points from the string hand to the bow hand. Weight blends from no rotation
        // toward the full FromToRotation, so 0.5 turns the line halfway to the aim; weights above
        // 1 are clamped.
        Vector3 current=_leftBow?(_leftHand.position-_rightHand.position):(_rightHand.position-_leftHand.position);
        if (current.sqrMagnitude<0.0001f) return false;
        Quaternion rotation=Quaternion.Slerp(
            Quaternion.identity,Quaternion.FromToRotation(current,aimDirection),Mathf.Clamp01(weight));
        // Pivoting both shoulders about their world-space midpoint keeps that midpoint fixed while
        // the line between the hands turns.
        Vector3 center=(_leftShoulder.position+_rightShoulder.position)*0.5f;
        _leftPosition=_leftShoulder.localPosition; _rightPosition=_rightShoulder.localPosition;
        _leftRotation=_leftShoulder.localRotation; _rightRotation=_rightShoulder.localRotation;
        _leftHandRotation=_leftHand.localRotation; _rightHandRotation=_rightHand.localRotation;
        if (_leftForearm!=null) _leftForearmRotation=_leftForearm.localRotation;
        if (_rightForearm!=null) _rightForearmRotation=_rightForearm.localRotation;
        _applied=true;
        _leftShoulder.position=center+rotation*(_leftShoulder.position-center);
        _leftShoulder.rotation=rotation*_leftShoulder.rotation;
        _rightShoulder.position=center+rotation*(_rightShoulder.position-center);
        _rightShoulder.rotation=rotation*_rightShoulder.rotation;
        // Rolls under 0.05 degrees are skipped. Each forearm turns by -rollDegrees about its
        // forearm-to-hand vector. Each hand then gets the aim-axis roll applied to the rotation it
        // had before its forearm moved, so the forearm twist does not add to it.
        if (Mathf.Abs(rollDegrees)>=0.05f) {
            float angle=-rollDegrees;
            Quaternion roll=Quaternion.AngleAxis(angle,aimDirection);
            TwistHand(_leftHand,_leftForearm,roll,rollDegrees);
            TwistHand(_rightHand,_rightForearm,roll,rollDegrees);
        }
        if (_skinRoot!=null) {
            _skinRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true,_renderers);
            foreach (var renderer in _renderers) {
                // Each previous flag is stored at the same index as its renderer, so Restore can
                // pair them.
                _originalSkinning.Add(renderer.forceMatrixRecalculationPerRender);
                renderer.forceMatrixRecalculationPerRender=true;
            }
        }
        return true;
    }

    private static void TwistHand(Transform hand, Transform forearm, Quaternion roll, float degrees) {
        Quaternion was=hand.rotation;
        if (forearm!=null) {
            Vector3 wrist=hand.position-forearm.position;
            if (wrist.sqrMagnitude>0.0001f) forearm.rotation=Quaternion.AngleAxis(-degrees,wrist)*forearm.rotation;
        }
        hand.rotation=roll*was;
    }

    internal void Restore() {
        if (!_applied) return;
        // Writing local values back restores each bone relative to its parent, even if the parent
        // has moved since Apply.
        if (_leftShoulder!=null) { _leftShoulder.localPosition=_leftPosition; _leftShoulder.localRotation=_leftRotation; }
        if (_rightShoulder!=null) { _rightShoulder.localPosition=_rightPosition; _rightShoulder.localRotation=_rightRotation; }
        if (_leftForearm!=null) _leftForearm.localRotation=_leftForearmRotation;
        if (_rightForearm!=null) _rightForearm.localRotation=_rightForearmRotation;
        if (_leftHand!=null) _leftHand.localRotation=_leftHandRotation;
        if (_rightHand!=null) _rightHand.localRotation=_rightHandRotation;
        for (int i=0; i<_renderers.Count; i++)
            if (_renderers[i]!=null) _renderers[i].forceMatrixRecalculationPerRender=_originalSkinning[i];
        _renderers.Clear(); _originalSkinning.Clear(); _applied=false;
    }

    internal void Reset() {
        Restore();
        _leftShoulder=_rightShoulder=_leftHand=_rightHand=null;
        _leftForearm=_rightForearm=_skinRoot=null;
    }
}
}
