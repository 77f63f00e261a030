/*
 * Pure angle math for the first-person head: it decides when the body turns to follow the camera,
 * slows downward look input across a pitch band, clamps pitch, and turns pitch into a
 * smoothstepped body opacity that eases toward its target at a fixed rate. Pitch grows downward,
 * with 89 as the lower limit.
 */
namespace AlbeRel.FirstPersonPOV
{
    internal static class LookMath
    {
        internal const float BodyFadeDegrees = 30f;

        internal static float BodyYawTarget(float bodyYaw, float cameraYaw, float relativeYaw, float softYaw, bool towing, bool swimming = false, bool moving = false)
        {
            // Towing, swimming or moving keep the body facing the camera; otherwise the body stays
            // put until the camera leaves the softYaw cone, then is dragged to its edge, e.g.
            // cameraYaw 100, relativeYaw 55 and softYaw 40 give 60.
            if (towing || swimming || moving) return cameraYaw;
            if (System.Math.Abs(relativeYaw) <= softYaw) return bodyYaw;
            return cameraYaw - System.Math.Sign(relativeYaw) * softYaw;
        }

        internal static float ApplyDownwardInput(float pitch, float input, float start, float width, float minimumSensitivity = 0.7f)
        {
            double minimum = System.Math.Max(0.5D, System.Math.Min(1D, minimumSensitivity));
            if (input <= 0f || minimum >= 1D) return input;
            double safeWidth = System.Math.Max(0.0001D, width);
            double end = start + safeWidth;
            if (pitch >= end) return (float)(input * minimum);

            double headPitch = pitch;
            double virtualInput = input;
            double safe = System.Math.Max(0D, start - headPitch);
            if (virtualInput <= safe) return input;
            headPitch += safe;
            virtualInput -= safe;

            // Sensitivity falls as 1/h² with h = 1 + (pitch - start)/constant, so it is 1 at start
            // and exactly minimum at end; integrating gives the cubes below, e.g. minimum 0.64 and
            // width 10 make constant 40 and need about 12.7 input to cross the band.
            double constant = safeWidth / (1D / System.Math.Sqrt(minimum) - 1D);
            double headStart = 1D + (headPitch - start) / constant;
            double headEnd = 1D + safeWidth / constant;
            double virtualWidth = constant * (headEnd * headEnd * headEnd - headStart * headStart * headStart) / 3D;
            if (virtualInput < virtualWidth)
            {
                double newHeadPitch = start + constant *
                    (System.Math.Pow(headStart * headStart * headStart + 3D * virtualInput / constant, 1D / 3D) - 1D);
                return (float)(safe + newHeadPitch - headPitch);
            }

            virtualInput -= virtualWidth;
            // Input left over past the band is scaled by minimum; the result is a pitch change,
            // not a new pitch.
            return (float)(safe + end - headPitch + virtualInput * minimum);
        }

        internal static float ApplyPitch(float pitch, float mouseY, float maxLookUp)
        {
            return System.Math.Max(-maxLookUp, System.Math.Min(89f, pitch - mouseY));
        }

        internal static float BodyOpacity(float pitch, float fadeStart)
        {
            float width = System.Math.Max(1f, System.Math.Min(BodyFadeDegrees, 89f - fadeStart));
            float amount = System.Math.Max(0f, System.Math.Min(1f, (pitch - fadeStart) / width));
            // Smoothstep from 1 at fadeStart to 0 at the band end, e.g. fadeStart 70 gives width
            // 19, and pitch 79.5 gives 0.5.
            return 1f - amount * amount * (3f - 2f * amount);
        }

        internal static float FadeScreenHeight(float opacity)
        {
            return opacity > 0f ? 0.01f + 0.99f * opacity : 0f;
        }

        internal static float FollowOpacity(float current, float target, float deltaTime)
        {
            return FollowFade(current, target, deltaTime, 0.25f, 0.22f);
        }

        internal static float FollowFade(float current, float target, float deltaTime, float fadeOutSeconds, float fadeInSeconds)
        {
            float rate = System.Math.Max(0f, deltaTime) / (target < current ? fadeOutSeconds : fadeInSeconds);
            if (rate <= 0f) return current;
            if (System.Math.Abs(target - current) <= rate + 0.000001f) return target;
            return current + System.Math.Sign(target - current) * rate;
        }
    }
}
