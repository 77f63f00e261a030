/*
 * Finds how far the camera's near plane sits above water: it samples the camera position and nine
 * near-plane points (corners, edge midpoints, centre) and returns the smallest height above the
 * surface, negative when under it.
 */
using System;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    internal static class WaterContact
    {
        internal static float SampleClearance(Camera camera, Func<Vector3, float> sampleWater)
        {
            float minimum = Clearance(camera.transform.position, sampleWater);
            float near = camera.nearClipPlane;
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    Vector3 point = camera.ViewportToWorldPoint(new Vector3(column * 0.5f, row * 0.5f, near));
                    minimum = Math.Min(minimum, Clearance(point, sampleWater));
                }
            }
            return minimum;
        }

        private static float Clearance(Vector3 point, Func<Vector3, float> sampleWater)
        {
            float surface = sampleWater(point);
            // Samples at or below -10000, NaN or infinite count as no water and never win the
            // minimum.
            return surface <= -10000f || float.IsNaN(surface) || float.IsInfinity(surface) ?
                float.PositiveInfinity : point.y - surface;
        }
    }
}
