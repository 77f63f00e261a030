/*
 * Scales yaw input so turning further the way relativeYaw already points is free up to start, then
 * costs more input per degree as (1 + excess/width)², capped at limit; turns back toward the body
 * pass unchanged.
 */
namespace AlbeRel.FirstPersonPOV
{
    internal static class YawResistance
    {
        internal static float Apply(float relativeYaw, float input, float start, float width, float limit)
        {
            if (input == 0f) return 0f;
            start = System.Math.Min(start, limit - 1f);
            double direction = System.Math.Sign(input);
            double alignedYaw = direction * relativeYaw;
            double turn = System.Math.Abs(input);
            double viewable = System.Math.Max(0D, start - alignedYaw);
            if (turn <= viewable) return input;
            double excess = System.Math.Max(0D, alignedYaw - start);
            double factor = 1D + excess / width;
            double aimed = width * (System.Math.Pow(factor * factor * factor + 3D * (turn - viewable) / width,
                1D / 3D) - 1D);
            // e.g. start 60, width 30, relativeYaw 60 and input 10 give 30 × (∛2 − 1), about 7.8.
            double target = System.Math.Min(limit, start + aimed);
            return (float)(direction * System.Math.Max(0D, target - alignedYaw));
        }
    }
}
