/*
 * Measures how far the camera sits above water. The sampler gives a water height for each world
 * point, and the lowest clearance among the camera position and a 3×3 grid on the near clip plane
 * is returned. It is negative once any point is under the surface.
 */
using System;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal static class WaterContact
    {
        internal static float SampleClearance(Camera camera, Func<Vector3, float> sampleWater)
        {
            float clearance = Clearance(camera.transform.position, sampleWater);
            float near = camera.nearClipPlane;
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                {
                    Vector3 point = camera.ViewportToWorldPoint(new Vector3(column * .5f, row * .5f, near));
                    clearance = Math.Min(clearance, Clearance(point, sampleWater));
                }
            return clearance;
        }

        private static float Clearance(Vector3 point, Func<Vector3, float> sampleWater)
        {
            float water = sampleWater(point);
            // Heights at or below -10000, NaN or infinite heights count as no water, so with no
            // water anywhere the result is positive infinity.
            return water <= -10000 || float.IsNaN(water) || float.IsInfinity(water)
                ? float.PositiveInfinity : point.y - water;
        }
    }
}
