/*
 * Produces a small figure-eight view offset while moving. Strength eases toward speed/2, capped at
 * 1, with a .12 s time constant, and the phase advances at .8 to 1.25 cycles per second as speed
 * rises, giving x from sin(phase) and y from sin(2·phase).
 */
using System;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal sealed class MovementSway
    {
        private double _phase;
        private float _strength;

        internal Vector3 Update(float dt, float horizontalSpeed, bool active, float amount)
        {
            dt = Math.Max(0, dt);
            float target = active ? Math.Min(1, Math.Max(0, horizontalSpeed) / 2) : 0;
            float blend = 1 - (float)Math.Exp(-dt / .12f);
            _strength += (target - _strength) * blend;
            // Once faded out it resets, so the next sway starts again from phase zero.
            if (_strength < .001f && target == 0) { Reset(); return Vector3.zero; }
            if (active) _phase = (_phase + dt * (.8 + Math.Min(1, horizontalSpeed / 6d) * .45) * 2 * Math.PI) % (Math.PI * 2);
            float applied = _strength * Math.Max(0, Math.Min(2, amount));
            return new Vector3(
                (float)Math.Sin(_phase) * .016f * applied,
                (float)Math.Sin(2 * _phase) * .012f * applied,
                0);
        }
        internal void Reset() { _phase = 0; _strength = 0; }
    }
}
