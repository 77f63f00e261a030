/*
 * Checks what loading the plug-in does: it writes the config file with every setting and its
 * defaults, logs that it loaded, registers console commands that list settings and lock first
 * person, and patches the camera so full zoom-in reaches the eye. A second start after Stop reads
 * the saved file instead of the defaults.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FirstPersonPOV.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesSettingsRegistersCommandsAndPatchesTheCamera()
        {
            using GameHarness game = new GameHarness();
            string file = File.ReadAllText(game.ConfigPath);
            // Multiline mode makes ^ match each line, so this counts the lines starting with a
            // word and " = ", one per setting.
            Assert.Equal(34, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[01 Camera and controls]", file);
            Assert.Contains("[04 Look limits]", file);
            foreach (string line in new[] { "FirstPersonFOV = 85", "BodyTurnStartAngle = 40", "SidewaysSlowdownStart = 85",
                "AnimationSmoothing = 0.04", "ToggleHudKey = F1", "PlayerDamageText = NearHealth" })
            {
                Assert.Contains(line, file);
            }
            Assert.Contains("First Person POV 1.0.5 loaded.", game.Log);
            Assert.Contains("  FirstPersonFOV = 85", game.Type("ffpov"));
            Assert.Equal("First Person POV: first-person lock enabled.", game.Type("lockfirstperson")[0]);
            // The lock takes effect within the frame Type runs, without any zooming.
            Assert.Equal(85f, game.Camera.fieldOfView);
            Assert.Equal("First Person POV: first-person lock disabled.", game.Type("unlockfirstperson")[0]);

            game.ZoomOut();
            Assert.Equal(70f, game.Camera.fieldOfView);
            game.ZoomIn();
            Assert.Equal(85f, game.Camera.fieldOfView);
            Assert.True(Vector3.Distance(game.Camera.transform.position, game.Player.m_eye.position) < 0.2f);
        }

        [Fact]
        public void SecondStartReadsTheSavedFile()
        {
            using GameHarness game = new GameHarness();
            game.Type("ffpov FirstPersonFOV 90");
            // Stop keeps the config folder, so the next Start loads the value just saved.
            game.Stop();
            game.Start();
            Assert.Contains("  FirstPersonFOV = 90", game.Type("ffpov list"));
            game.ZoomIn();
            Assert.Equal(90f, game.Camera.fieldOfView);
        }
    }
}
