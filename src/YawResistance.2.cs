/*
 * Damps yaw input that pushes relativeYaw past start. Input is free up to start, then each further
 * degree costs more input on a cubic curve, and the result is capped at limit.
 */
using System;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal static class YawResistance
    {
        internal static float Apply(float relativeYaw, float input, float start, float width, float limit)
        {
            if (input == 0) return 0;
            start = Math.Min(start, limit - 1);
            double sign = Math.Sign(input), toward = sign * relativeYaw, magnitude = Math.Abs(input);
            double compensated = Math.Max(0, start - toward);
            if (magnitude <= compensated) return input;
            double past = Math.Max(0, toward - start);
            double entry = 1 + past / width;
            // Start 60, width 30, limit 90, relativeYaw 50 and input 20: 10 is free, and the other
            // 10 yields 30×(2^(1/3)−1) ≈ 7.8, so 17.8 is returned.
            double additional = width * (Math.Pow(entry * entry * entry + 3 * (magnitude - compensated) / width, 1.0/3) - 1);
            double finalYaw = Math.Min(limit, start + additional);
            return (float)(sign * Math.Max(0, finalYaw - toward));
        }
    }
}
