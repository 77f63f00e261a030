/*
 * Stateless angle and fade math for the first-person camera: how the body turns, how downward look
 * is damped near a pitch knee, the pitch and body-opacity curves, and linear fades that the caller
 * steps with its own delta time.
 */
using System;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal static class LookMath
    {
        internal const float BodyFadeDegrees = 30f;
        /// <summary>
        /// The body holds still while the camera stays within softYaw either way, then trails
        /// exactly softYaw behind it: cameraYaw 100, relativeYaw 50 and softYaw 30 give 70. Towing
        /// or swimming snaps it to the camera.
        /// </summary>
        internal static float BodyYawTarget(float bodyYaw, float cameraYaw, float relativeYaw, float softYaw,
            bool towing, bool swimming = false)
        {
            if (towing || swimming) return cameraYaw;
            if (Math.Abs(relativeYaw) <= softYaw) return bodyYaw;
            return cameraYaw - Math.Sign(relativeYaw) * softYaw;
        }
        /// <summary>
        /// Returns the pitch change for downward input: 1:1 up to start, then a knee where the rate
        /// 1/u² falls from 1 to sensitivity, then sensitivity. E.g. sensitivity .64, start 40,
        /// width 10, pitch 30, input 30: 10 + 10 + (30−10−12.71)×.64 ≈ 24.67.
        /// </summary>
        internal static float ApplyDownwardInput(float pitch, float input, float start, float width, float minimumSensitivity = .7f)
        {
            double sensitivity = Math.Max(.5, Math.Min(1, minimumSensitivity));
            if (input <= 0 || sensitivity >= 1) return input;
            double knee = Math.Max(.0001, width);
            double full = start + knee;
            if (pitch >= full) return (float)(input * sensitivity);
            double y = pitch, remaining = input;
            double compensated = Math.Max(0, start - y);
            if (remaining <= compensated) return input;
            y += compensated; remaining -= compensated;
            double shape = knee / (1 / Math.Sqrt(sensitivity) - 1);
            double entry = 1 + (y - start) / shape, end = 1 + knee / shape;
            double transition = shape * (end * end * end - entry * entry * entry) / 3;
            // Inverts the knee's input cost, shape·(u³−entry³)/3, to find where the input runs
            // out.
            if (remaining < transition) return (float)(compensated + (start + shape * (Math.Pow(entry * entry * entry + 3 * remaining / shape, 1.0/3) - 1)) - y);
            remaining -= transition;
            // End exactly on the knee's tangent, then resume the configured unit mapping.
            return (float)(compensated + full - y + remaining * sensitivity);
        }
        internal static float ApplyPitch(float pitch, float mouseY, float maxLookUp) => Math.Max(-maxLookUp, Math.Min(89, pitch - mouseY));
        internal static float BodyOpacity(float pitch, float fadeStart)
        {
            float fadeSpan = Math.Max(1, Math.Min(BodyFadeDegrees, 89 - fadeStart));
            float unit = Math.Max(0, Math.Min(1, (pitch - fadeStart) / fadeSpan));
            // Inverse smoothstep over at most 30 degrees: fadeStart 70 and pitch 79.5 give unit .5
            // and opacity .5.
            return 1 - unit * unit * (3 - 2 * unit);
        }
        internal static float FadeScreenHeight(float opacity) => opacity <= 0 ? 0 : .01f + .99f * opacity;
        internal static float FollowOpacity(float current, float target, float deltaTime) => FollowFade(current, target, deltaTime, .25f, .22f);
        internal static float FollowFade(float current, float target, float deltaTime, float fadeOutSeconds, float fadeInSeconds)
        {
            // A full 0–1 swing takes fadeOutSeconds when falling and fadeInSeconds when rising.
            // Within one step it snaps to the target rather than overshoot.
            float rate = Math.Max(0, deltaTime) / (target < current ? fadeOutSeconds : fadeInSeconds);
            if (rate <= 0) return current;
            if (Math.Abs(target - current) <= rate + 1e-6f) return target;
            return current + Math.Sign(target - current) * rate;
        }
    }
}
