/*
 * Drives the game through GameHarness frame by frame and checks the camera, look and body rules
 * that apply once the view is zoomed fully in. Each test builds a fresh harness, so plug-in state
 * and the temporary config folder never carry over between tests. Input and console commands each
 * take effect only after the frames that follow them, so every assertion comes after a Frames,
 * Look, ZoomIn or Type call.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace FirstPersonPOV.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Compares by distance, not exact equality, because camera positions come out of float
        /// transform maths.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.001f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void MinimumZoomPutsTheCameraAtTheEyeWithSwayAndZoomingOutGivesItBack()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            // The player stands at the origin at this point, so the eye offset is the camera's
            // world position.
            Near(new Vector3(0f, 1.64f, 0.18f), game.Camera.transform.position);
            Assert.Equal(85f, game.Camera.fieldOfView);
            Assert.Equal(85f, game.GameCamera.m_skyCamera.fieldOfView);
            Assert.Equal(0.03f, game.Camera.nearClipPlane);
            Assert.True(game.Player.IsVisible());
            // Cross-fading is off in first person; FreeFlyUndoesFirstPerson expects it back on
            // once first person ends.
            Assert.False(game.Player.GetComponentInChildren<LODGroup>(true).animateCrossFading);

            Input.Press(KeyCode.W);
            float sideways = 0f, up = 0f;
            for (int frame = 0; frame < 60; frame++)
            {
                game.Frames();
                // Subtracting the player's moving position plus the eye offset leaves only the
                // sway, not the walk itself.
                Vector3 sway = game.Camera.transform.position - (game.Player.transform.position + new Vector3(0f, 1.64f, 0.18f));
                sideways = Mathf.Max(sideways, Mathf.Abs(sway.x));
                up = Mathf.Max(up, Mathf.Abs(sway.y));
            }
            Input.Release(KeyCode.W);
            // The peaks over 60 walking frames must land in narrow bands, so sway is present but
            // small.
            Assert.InRange(sideways, 0.012f, 0.0161f);
            Assert.InRange(up, 0.008f, 0.0121f);

            game.ZoomOut();
            Near(game.Player.transform.position + new Vector3(0.3f, 1.7f, -6f), game.Camera.transform.position);
            Assert.Equal(70f, game.Camera.fieldOfView);
            Assert.Equal(0.3f, game.Camera.nearClipPlane);
        }

        [Fact]
        public void DownwardLookSlowsAndUpwardLookPassesVertical()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            // The same downward look gives a pitch of 60 once the plug-in is unloaded (AfterUnload
            // test), so 48.8 shows the slowdown.
            game.Look(0f, -60f);
            Assert.Equal(48.8f, game.Player.GetLookPitch(), 1);
            // 48.8 − 200 would be −151.2; the pitch stops at −100, past straight up at −90.
            game.Look(0f, 200f);
            Assert.Equal(-100f, game.Player.GetLookPitch(), 3);
            Assert.True(Quaternion.Angle(game.Player.m_eye.rotation, game.Camera.transform.rotation) < 0.01f);
            game.ZoomOut();
            // Leaving first person pulls the pitch back inside the game's ±89 range.
            Assert.Equal(-89f, game.Player.GetLookPitch(), 3);
        }

        [Fact]
        public void BodyFollowsTheView()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            game.Look(30f, 0f);
            Assert.Equal(30f, GameHarness.Yaw(game.Player.transform.rotation), 2);

            game.Type("ffpov LockBodyToView off");
            // The view is now at 60, only 30 from the body, so the body keeps its facing.
            game.Look(30f, 0f);
            Assert.Equal(30f, GameHarness.Yaw(game.Player.transform.rotation), 2);
            game.Look(30f, 0f);
            // The view is at 90; the body starts turning toward it, reaching 38 at once and 50
            // after five more frames, 40 short of the view.
            Assert.Equal(38f, GameHarness.Yaw(game.Player.transform.rotation), 1);
            game.Frames(5);
            Assert.Equal(50f, GameHarness.Yaw(game.Player.transform.rotation), 1);

            Input.Press(KeyCode.W);
            game.Frames(10);
            Input.Release(KeyCode.W);
            // While walking, the body turns all the way to the view at 90.
            Assert.Equal(90f, GameHarness.Yaw(game.Player.transform.rotation), 1);

            World.SpawnCart(game.Player.gameObject);
            game.Look(60f, 0f);
            game.Frames(10);
            // With a cart spawned on the player, another 60 of look leaves view and body together
            // at 150.
            Assert.Equal(150f, GameHarness.Yaw(game.Player.transform.rotation), 1);
        }

        [Fact]
        public void SidewaysLookStopsAtMaxSidewaysLookWhileTheBodyKeepsItsFacing()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            // An attached player keeps its body facing even with the body lock still on.
            game.Player.Attached = true;
            game.Look(30f, 0f);
            Assert.Equal(0f, GameHarness.Yaw(game.Player.transform.rotation), 2);

            game.Type("ffpov LockBodyToView off");
            game.Type("ffpov LimitSidewaysLook on");
            for (int i = 0; i < 40; i++) game.Look(170f, 0f);
            // Forty turns of 170 would go far past the limit; the look yaw stops at 160.
            Assert.Equal(160f, GameHarness.Yaw(game.Player.GetLookYaw()), 2);
            Assert.Equal(0f, GameHarness.Yaw(game.Player.transform.rotation), 2);
        }

        [Fact]
        public void FreeFlyUndoesFirstPerson()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            game.Look(0f, 200f);
            Transform head = game.Part("Head");
            Vector3 headDuringRender = Vector3.zero;
            // Registered before free fly starts so every render from then on is probed; removed in
            // finally so no later test runs it.
            Camera.onPreCull += Probe;
            try
            {
                game.GameCamera.ToggleFreeFly();
                Assert.Equal(70f, game.Camera.fieldOfView);
                Assert.Equal(0.3f, game.Camera.nearClipPlane);
                Assert.Equal(-89f, game.Player.GetLookPitch(), 3);
                Assert.True(game.Player.GetComponentInChildren<LODGroup>(true).animateCrossFading);
                for (int i = 0; i < 3; i++)
                {
                    game.Look(0f, -30f);
                    Assert.Equal(70f, game.Camera.fieldOfView);
                    // headDuringRender starts at zero, so reading Vector3.one also proves a render
                    // ran and the head was not shrunk for it.
                    Assert.Equal(Vector3.one, headDuringRender);
                }
                Assert.Equal(-89f, game.Player.GetLookPitch(), 3);
            }
            finally
            {
                Camera.onPreCull -= Probe;
            }

            void Probe(Camera camera) => headDuringRender = head.localScale;
        }

        [Fact]
        public void ZoomWithinATenthOfAMillimetreCountsAsFirstPerson()
        {
            using GameHarness game = new GameHarness();
            // m_distance is private, so reflection sets the zoom directly to test the first-person
            // cutoff.
            FieldInfo distance = typeof(GameCamera).GetField("m_distance", BindingFlags.Instance | BindingFlags.NonPublic);
            distance.SetValue(game.GameCamera, 1.0005f);
            game.Frames();
            Assert.Equal(85f, game.Camera.fieldOfView);
            distance.SetValue(game.GameCamera, 1.01f);
            game.Frames();
            Assert.Equal(70f, game.Camera.fieldOfView);
        }

        [Fact]
        public void DeadOrTeleportingPlayersGetNoFirstPerson()
        {
            using GameHarness game = new GameHarness();
            game.Type("lockfirstperson");
            // The lock is on, yet a teleporting player gets the 70 default and a camera more than
            // 0.3 from the eye.
            game.Player.Teleporting = true;
            game.Frames();
            Assert.Equal(70f, game.Camera.fieldOfView);
            Assert.False(game.FirstPerson);
            game.Player.Teleporting = false;
            game.Frames();
            Assert.True(game.FirstPerson);
            game.Player.Dead = true;
            game.Frames();
            Assert.False(game.FirstPerson);
        }
    }
}
