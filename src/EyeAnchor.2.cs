/*
 * Computes the local eye position for the camera. With a head, it is the head position plus a
 * fixed head-to-eye offset. Without one, it is the stored neutral eye plus a clamped, smoothed
 * residual.
 */
using System;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal sealed class EyeAnchor
    {
        private Vector3 _neutralEyeLocal;
        private Vector3 _neutralEyeRelativeToVisual;
        private Vector3 _headToEye;
        private Vector3 _filtered;
        private bool _needsNeutralCalibration;
        private bool _snap;

        internal void Initialize(Vector3 eyeLocal, Vector3 visualLocal, Vector3 headLocal, bool hasHead, bool neutralPose, bool moving)
        {
            _neutralEyeLocal = eyeLocal;
            _neutralEyeRelativeToVisual = eyeLocal - visualLocal;
            // Without a head or a neutral pose, the offset falls back to 0.1 straight up.
            _headToEye = hasHead && neutralPose
                ? eyeLocal - headLocal
                : new Vector3(0f, 0.1f, 0f);
            // Evaluate recalibrates later, at the first neutral pose taken at rest.
            _needsNeutralCalibration = !neutralPose || moving;
            ResetMotion();
        }

        internal Vector3 Evaluate(
            Vector3 eyeLocal, Vector3 visualLocal, Vector3 headLocal, bool hasHead,
            bool neutralPose, bool atRest, float dt, float smoothing)
        {
            if (_needsNeutralCalibration && neutralPose && atRest)
            {
                Initialize(eyeLocal, visualLocal, headLocal, hasHead, true, false);
            }

            if (hasHead)
            {
                return headLocal + _headToEye;
            }

            var residual = eyeLocal - visualLocal - _neutralEyeRelativeToVisual;
            residual.x = Math.Max(-0.015f, Math.Min(0.015f, residual.x));
            residual.z = Math.Max(-0.02f, Math.Min(0.02f, residual.z));
            // The vertical clamp allows up to 0.30 downward but only 0.10 upward.
            residual.y = Math.Max(-0.30f, Math.Min(0.10f, residual.y));
            // Smoothing is a time constant, so dt 0.016 and smoothing 0.05 give a = 1 − e^−0.32 ≈
            // 0.27. Zero or negative smoothing disables filtering.
            float a = smoothing <= 0f ? 1f : 1f - (float)Math.Exp(-Math.Max(0f, dt) / smoothing);
            // The first sample after ResetMotion is used directly instead of blending up from
            // zero.
            _filtered = _snap ? residual : _filtered + (residual - _filtered) * a;
            _snap = false;
            return _neutralEyeLocal + _filtered;
        }

        internal void ResetMotion()
        {
            _filtered = Vector3.zero;
            _snap = true;
        }
    }
}
