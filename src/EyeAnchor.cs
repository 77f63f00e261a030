/*
 * Computes where the camera should sit, in the root's local space, from the current eye, visual
 * and head positions. Initialize stores the neutral eye offsets. Evaluate then returns either the
 * head plus its stored eye offset, or the neutral eye plus a clamped and smoothed residual.
 * ResetMotion makes the next Evaluate jump straight to its target.
 */
using UnityEngine;

namespace AlbeRel.FirstPersonPOV {
internal sealed class EyeAnchor {

  /// <summary>
  /// Returns the head bone's rest position from the mesh bind pose, carried from mesh space to
  /// world space and then into root space; gives false and zero when the head is not among the
  /// body's bones.
  /// </summary>
  internal static bool TryGetReferenceHead(
      Transform root,
      Transform head,
      SkinnedMeshRenderer body,
      out Vector3 position) {
    position = Vector3.zero;
    if (head == null || body == null || body.sharedMesh == null) return false;
    int index = System.Array.IndexOf(body.bones, head);
    var bindposes = body.sharedMesh.bindposes;
    if (index < 0 || index >= bindposes.Length) return false;

    position = root.InverseTransformPoint(
        body.transform.TransformPoint(
            bindposes[index].inverse.MultiplyPoint3x4(Vector3.zero)));
    return true;
  }

  private Vector3 _neutralEyeLocal;
  private Vector3 _neutralEyeRelativeToVisual;
  private Vector3 _headToEye;
  private Vector3 _filtered;
  private bool _needsNeutralCalibration;
  private bool _snap;

  internal void Initialize(
      Vector3 eyeLocal, Vector3 visualLocal, Vector3 headLocal,
      bool hasHead, bool neutralPose, bool moving) {
    _neutralEyeLocal = eyeLocal;
    _neutralEyeRelativeToVisual = eyeLocal - visualLocal;
    // Without a trusted head pose, the eye is assumed to be 0.1 units above the head.
    _headToEye = hasHead && neutralPose
        ? eyeLocal - headLocal
        : new Vector3(0f, 0.1f, 0f);
    _needsNeutralCalibration = !neutralPose || moving;
    ResetMotion();
  }

  internal Vector3 Evaluate(
      Vector3 eyeLocal, Vector3 visualLocal, Vector3 headLocal,
      bool hasHead, bool neutralPose, bool atRest, float dt, float smoothing) {
    // Recalibration happens once; Initialize is called with moving false, which clears the flag.
    if (_needsNeutralCalibration && neutralPose && atRest) {
      Initialize(eyeLocal, visualLocal, headLocal, hasHead, true, false);
    }

    if (hasHead) return headLocal + _headToEye;

    // A residual x of 0.05 is clamped to 0.015, while y may range from -0.30 to 0.10.
    Vector3 residual = eyeLocal - visualLocal - _neutralEyeRelativeToVisual;
    residual.x = System.Math.Max(-0.015f,
        System.Math.Min(0.015f, residual.x));
    residual.z = System.Math.Max(-0.020f,
        System.Math.Min(0.020f, residual.z));
    residual.y = System.Math.Max(-0.30f,
        System.Math.Min(0.10f, residual.y));

    // With dt 0.02 and smoothing 0.1, blend is 1 - e^-0.2, about 0.18, so each step moves 18%
    // toward the residual.
    float blend = smoothing <= 0f
        ? 1f
        : 1f - (float)System.Math.Exp(
            -System.Math.Max(0f, dt) / smoothing);
    _filtered = _snap
        ? residual
        : _filtered + (residual - _filtered) * blend;
    _snap = false;
    return _neutralEyeLocal + _filtered;
  }

  internal void ResetMotion() {
    _filtered = Vector3.zero;
    _snap = true;
  }
}
}
