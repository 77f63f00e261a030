/*
 * Calls the look, yaw, opacity, sway and eye-anchor helpers directly, without a game harness, and
 * pins each rule with exact numbers at and around its limits. Most cases check one boundary:
 * inside a band the input passes unchanged, past it the result is slowed, held or clamped.
 */
using AlbeRel.FirstPersonPOV;
using UnityEngine;
using Xunit;

namespace FirstPersonPOV.Tests
{
    public class LookRulesTests
    {
        [Fact]
        public void BodyYawTargetStaysInsideTheConeAndFollowsToItsEdge()
        {
            // The body at 10 is only 30 from the view at 40, inside the 40 cone, so it keeps its
            // yaw.
            Assert.Equal(10f, LookMath.BodyYawTarget(10f, 40f, 30f, 40f, false));
            // The view at 100 is past the cone, so the body follows to its edge: 100 − 40 = 60,
            // and −100 + 40 = −60 on the other side.
            Assert.Equal(60f, LookMath.BodyYawTarget(0f, 100f, 55f, 40f, false));
            Assert.Equal(-60f, LookMath.BodyYawTarget(0f, -100f, -55f, 40f, false));
            // With the flag set, or when swimming or moving, the body goes straight to the view.
            Assert.Equal(100f, LookMath.BodyYawTarget(0f, 100f, 55f, 40f, true));
            Assert.Equal(100f, LookMath.BodyYawTarget(0f, 100f, 55f, 40f, false, swimming: true));
            Assert.Equal(100f, LookMath.BodyYawTarget(0f, 100f, 55f, 40f, false, moving: true));
        }

        [Fact]
        public void DownwardInputSlowsOnlyPastTheStart()
        {
            // Input that raises the view, or any input below the start of 20, passes unchanged.
            Assert.Equal(-30f, LookMath.ApplyDownwardInput(30f, -30f, 20f, 5f));
            Assert.Equal(10f, LookMath.ApplyDownwardInput(0f, 10f, 20f, 5f));
            Assert.Equal(10f, LookMath.ApplyDownwardInput(30f, 10f, 20f, 5f, 1f));
            // Past the start the default slowdown turns an input of 10 into 7; a factor of 1
            // leaves it at 10.
            Assert.Equal(7f, LookMath.ApplyDownwardInput(30f, 10f, 20f, 5f), 4);
            // Inside the band the pitch change lies between the full and the slowed speed.
            Assert.InRange(LookMath.ApplyDownwardInput(20f, 5f, 20f, 10f, 0.64f), 3.2f, 5f);
            Assert.Equal(10f, LookMath.ApplyDownwardInput(20f, 12.7f, 20f, 10f, 0.64f), 1);
            // Pitch moves opposite to input: 80 − (−30) = 110 is held to 89, and −80 − 30 = −110
            // is held to −100.
            Assert.Equal(89f, LookMath.ApplyPitch(80f, -30f, 100f));
            Assert.Equal(-100f, LookMath.ApplyPitch(-80f, 30f, 100f));
        }

        [Fact]
        public void OpacitySmoothstepsWithPitchAndEasesAtAFixedRate()
        {
            // Opacity falls from 1 at the start to 0 at 50, with the midpoint 35 giving exactly
            // 0.5; from 70 the midpoint 79.5 lies halfway to 89.
            Assert.Equal(1f, LookMath.BodyOpacity(20f, 20f));
            Assert.Equal(0.5f, LookMath.BodyOpacity(79.5f, 70f), 4);
            Assert.Equal(0.5f, LookMath.BodyOpacity(35f, 20f), 4);
            Assert.Equal(0f, LookMath.BodyOpacity(50f, 20f));
            Assert.Equal(0f, LookMath.FadeScreenHeight(0f));
            Assert.Equal(0.505f, LookMath.FadeScreenHeight(0.5f), 4);
            // Easing moves part of the way toward the target per step, snaps to it when close, and
            // a negative step leaves the value unchanged.
            Assert.Equal(0.6f, LookMath.FollowOpacity(1f, 0f, 0.1f), 4);
            Assert.Equal(0.5f, LookMath.FollowOpacity(0f, 1f, 0.11f), 4);
            Assert.Equal(1f, LookMath.FollowOpacity(0.99f, 1f, 0.1f));
            Assert.Equal(0.4f, LookMath.FollowOpacity(0.4f, 1f, -1f));
        }

        [Fact]
        public void YawResistanceSlowsTurnsAwayFromTheBodyOnly()
        {
            // Turning further from the body at 60 slows an input of 10 to 7.8, while turning back
            // toward it passes unchanged.
            Assert.Equal(7.8f, YawResistance.Apply(60f, 10f, 60f, 30f, 160f), 1);
            Assert.Equal(-7.8f, YawResistance.Apply(-60f, -10f, 60f, 30f, 160f), 1);
            Assert.Equal(-10f, YawResistance.Apply(60f, -10f, 60f, 30f, 160f));
            Assert.Equal(10f, YawResistance.Apply(0f, 10f, 60f, 30f, 160f));
            // At the 160 limit a further turn away gives 0.
            Assert.Equal(0f, YawResistance.Apply(160f, 10f, 60f, 30f, 160f));
            Assert.Equal(0f, YawResistance.Apply(30f, 0f, 60f, 30f, 160f));
        }

        [Fact]
        public void SwayBuildsWithWalkingAndSettlesAtRest()
        {
            MovementSway sway = new MovementSway();
            float sideways = 0f;
            // Two seconds of walking at 60 frames per second must build a sideways peak between
            // 0.015 and 0.016.
            for (int i = 0; i < 120; i++) sideways = Mathf.Max(sideways, Mathf.Abs(sway.Update(1f / 60f, 4f, true, 1f).x));
            Assert.InRange(sideways, 0.015f, 0.016f);
            // One large step from a new sway stays under half that peak.
            float gentle = Mathf.Abs(new MovementSway().Update(0.5f, 4f, true, 0.5f).x);
            Assert.True(gentle < 0.008f);
            Vector3 offset = Vector3.one;
            // After two seconds at rest the offset is exactly zero, and it stays zero on the next
            // update.
            for (int i = 0; i < 120; i++) offset = sway.Update(1f / 60f, 0f, false, 1f);
            Assert.Equal(Vector3.zero, offset);
            Assert.Equal(Vector3.zero, sway.Update(1f / 60f, 0f, false, 1f));
        }

        [Fact]
        public void EyeAnchorFollowsTheHeadOrAClampedSmoothedResidual()
        {
            EyeAnchor anchor = new EyeAnchor();
            Vector3 eye = new Vector3(0f, 1.7f, 0.1f), visual = Vector3.zero, head = new Vector3(0f, 1.6f, 0f);
            anchor.Initialize(eye, visual, head, true, true, false);
            // The head moved by (0, 0.1, 0.1), so the eye (0, 1.7, 0.1) is expected to move by the
            // same to (0, 1.8, 0.2).
            Assert.Equal(new Vector3(0f, 1.8f, 0.2f), anchor.Evaluate(eye, visual, new Vector3(0f, 1.7f, 0.1f), true, true, true, 0.02f, 0.1f));

            anchor.Initialize(eye, visual, head, false, true, false);
            Vector3 clamped = anchor.Evaluate(eye + new Vector3(0.05f, -0.5f, 0.05f), visual, head, false, true, true, 0.02f, 0.1f);
            // An offset of (0.05, −0.5, 0.05) comes back limited to (0.015, −0.3, 0.02).
            Assert.Equal(eye + new Vector3(0.015f, -0.3f, 0.02f), clamped);
            Vector3 smoothed = anchor.Evaluate(eye, visual, head, false, true, true, 0.02f, 0.1f);
            float blend = 1f - Mathf.Exp(-0.2f);
            // With the eye back in place, the −0.3 residual is expected to keep the fraction
            // exp(−0.2) of itself, about −0.246.
            Assert.Equal(-0.3f * (1f - blend), smoothed.y - eye.y, 4);

            // Set up while moving, the anchor recalibrates on the first upright frame at rest.
            anchor.Initialize(eye, visual, head, false, true, true);
            Vector3 lowered = eye + new Vector3(0f, -0.2f, 0f);
            // Before the first frame at rest, the −0.2 drop passes through unchanged.
            Assert.Equal(eye + new Vector3(0f, -0.2f, 0f), anchor.Evaluate(lowered, visual, head, false, true, false, 0.02f, 0f));
            Assert.Equal(lowered, anchor.Evaluate(lowered, visual, head, false, true, true, 0.02f, 0f));
            // After recalibrating, −0.2 is the new rest point, so a further 0.05 rise comes
            // through as exactly 0.05.
            Assert.Equal(lowered, anchor.Evaluate(lowered + new Vector3(0f, 0.05f, 0f), visual, head, false, true, true, 0.02f, 0f) - new Vector3(0f, 0.05f, 0f));
        }
    }
}
