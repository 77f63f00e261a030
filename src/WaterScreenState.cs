/*
 * Turns water clearance into an underwater strength with hysteresis: contact starts below margin +
 * 0.04 and ends above that plus 0.025, strength only rises during contact, and it fades linearly
 * to zero over 0.18 s afterwards.
 */
using System;

namespace AlbeRel.FirstPersonPOV
{
    internal sealed class WaterScreenState
    {
        internal const float PreContactBand = 0.04f;
        internal const float ExitHysteresis = 0.025f;

        internal float Strength { get; private set; }

        private int _updatedFrame = -1;
        private bool _contact;

        internal void Update(bool firstPerson, float clearance, float margin, int frame, float deltaTime)
        {
            if (!firstPerson)
            {
                Reset();
                return;
            }
            // A second call in the same frame gets zero time so the fade is not applied twice.
            float dt = _updatedFrame == frame ? 0f : Math.Max(0f, deltaTime);
            _updatedFrame = frame;
            margin = Math.Max(0f, Math.Min(0.08f, margin));
            float enter = margin + PreContactBand;
            float exit = enter + ExitHysteresis;
            // e.g. margin 0.02 and clearance 0.04 give 0.5.
            float target = Math.Max(0f, Math.Min(1f, 1f - (clearance - margin) / PreContactBand));
            if (clearance < enter) _contact = true;
            else if (clearance > exit) _contact = false;
            if (_contact) Strength = Math.Max(Strength, target);
            else Strength = LookMath.FollowFade(Strength, 0f, dt, 0.18f, 0.06f);
        }

        internal void Reset()
        {
            Strength = 0f;
            _contact = false;
            _updatedFrame = -1;
        }
    }
}
