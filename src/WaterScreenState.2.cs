/*
 * Turns water clearance into an overlay strength with hysteresis. Contact starts below margin +
 * .04 and ends only above that plus .025. In contact, strength only rises; out of contact, it
 * fades to zero over .18 s.
 */
using System;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal sealed class WaterScreenState
    {
        internal const float PreContactBand = .04f;
        internal const float ExitHysteresis = .025f;
        private int _updatedFrame = -1;
        private bool _contact;

        internal float Strength { get; private set; }

        internal void Update(bool firstPerson, float clearance, float margin, int frame, float deltaTime)
        {
            if (!firstPerson) { Reset(); return; }
            // A second update in the same frame gets zero time, so the fade is not applied twice.
            float deltaTime_ = _updatedFrame == frame ? 0 : Math.Max(0, deltaTime);
            _updatedFrame = frame;
            margin = Math.Max(0, Math.Min(.08f, margin));
            float entry = margin + PreContactBand;
            float exit = entry + ExitHysteresis;
            // With margin .02 and clearance .04, this gives 1 − .02/.04 = .5.
            float predicted = Math.Max(0, Math.Min(1, 1 - (clearance - margin) / PreContactBand));
            if (clearance < entry) _contact = true;
            else if (clearance > exit) _contact = false;
            if (_contact) Strength = Math.Max(Strength, predicted);
            else Strength = LookMath.FollowFade(Strength, 0, deltaTime_, .18f, .06f);
        }
        internal void Reset() { Strength = 0; _contact = false; _updatedFrame = -1; }
    }
}
