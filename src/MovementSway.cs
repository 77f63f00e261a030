/*
 * Produces a small camera offset that sways sideways and bobs twice per cycle while walking;
 * strength eases toward speed/2 (capped at 1) with a 0.12 s time constant, and the phase stops
 * advancing when inactive so the sway decays in place.
 */
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    internal sealed class MovementSway
    {
        private double _phase;
        private float _strength;

        internal Vector3 Update(float dt, float horizontalSpeed, bool active, float amount)
        {
            dt = System.Math.Max(0f, dt);
            float target = active ? System.Math.Min(1f, System.Math.Max(0f, horizontalSpeed) / 2f) : 0f;
            const float Response = 0.12f;
            float blend = 1f - (float)System.Math.Exp(-dt / Response);
            _strength += (target - _strength) * blend;
            // Once faded out with nothing driving it, state is cleared so the next walk starts at
            // phase zero.
            if (_strength < 0.001f && target == 0f)
            {
                Reset();
                return Vector3.zero;
            }

            if (active)
            {
                double cycles = 0.8 + System.Math.Min(1d, horizontalSpeed / 6d) * 0.45;
                _phase = (_phase + dt * cycles * 2d * System.Math.PI) % (2d * System.Math.PI);
            }
            float intensity = _strength * System.Math.Max(0f, System.Math.Min(2f, amount));
            return new Vector3((float)System.Math.Sin(_phase) * 0.016f * intensity,
                (float)System.Math.Sin(2d * _phase) * 0.012f * intensity, 0f);
        }

        internal void Reset()
        {
            _phase = 0d;
            _strength = 0f;
        }
    }
}
