/*
 * Exercises the mod's settings through a test harness that starts the game from a prepared config
 * folder, reads saved values back and types console commands. The tests cover importing a legacy
 * config file, moving renamed keys into new sections, and the ffpov command's listing, help,
 * validation, saving and camera reset. The last tests cover the first-person lock and the
 * ForceFirstPerson setting. Each test builds its own harness in a using declaration, so every test
 * starts from the files it names.
 */
using System.IO;
using Xunit;

namespace FirstPersonPOV.Tests
{
    /// <summary>
    /// Each assertion reads values through the harness, either as the saved setting or as the text
    /// the config file holds on disk.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// The mod's own config file; when it exists, it takes precedence over the legacy file.
        /// </summary>
        private const string Own = "alberel.firstpersonpov.cfg";
        /// <summary>
        /// The legacy file is imported only when the own file is missing.
        /// </summary>
        private const string Legacy = "alberel.naturalfirstperson.cfg";

        /// <summary>
        /// With HardYawDegrees 60, the expected SidewaysSlowdownStart is 70; the legacy key itself
        /// must not survive. Keys the mod doesn't know, such as Keep, are carried over unchanged.
        /// </summary>
        [Fact]
        public void LegacyImportCopiesKeysAndDerivesTheSidewaysSlowdown()
        {
            using GameHarness game = new GameHarness(GameHarness.Folder((Legacy,
                "[Body Awareness]\nHardYawDegrees = 60\nSoftYawDegrees = 30\n[Internal]\nLookDefaultsRevision = 3\n" +
                "[Camera]\nFirstPersonFOV = 95\n[Other]\nKeep = yes\n")));
            string file = File.ReadAllText(game.ConfigPath);
            Assert.Equal("70", game.Setting("SidewaysSlowdownStart"));
            Assert.Equal("30", game.Setting("BodyTurnStartAngle"));
            Assert.Equal("95", game.Setting("FirstPersonFOV"));
            Assert.Equal("yes", game.Setting("Keep"));
            Assert.DoesNotContain("HardYawDegrees", file);
            Assert.DoesNotContain("LookDefaultsRevision", file);
            // The trailing " =" checks that SoftYawDegrees is gone as a key, so the text may still
            // appear elsewhere in the file, for example in a description.
            Assert.DoesNotContain("SoftYawDegrees =", file);
        }

        /// <summary>
        /// Renamed keys in the own file are rewritten in place. MaxLookDown 75 is expected to
        /// become BodyFadeStart 69, and HideHeadlessShadow is dropped without a replacement.
        /// </summary>
        [Fact]
        public void OldKeysMoveToTheirNewSectionAndName()
        {
            using GameHarness game = new GameHarness(GameHarness.Folder((Own,
                "[Body Awareness]\nSoftYawDegrees = 30\n[Camera]\nMaxLookDown = 75\n[03 Movement]\nHideHeadlessShadow = false\n")));
            string file = File.ReadAllText(game.ConfigPath);
            Assert.Contains("[04 Look limits]", file);
            Assert.Equal("30", game.Setting("BodyTurnStartAngle"));
            Assert.Equal("69", game.Setting("BodyFadeStart"));
            Assert.DoesNotContain("SoftYawDegrees =", file);
            Assert.DoesNotContain("MaxLookDown", file);
            Assert.DoesNotContain("HideHeadlessShadow", file);
        }

        /// <summary>
        /// When both names are present, the new key's 50 is kept over the old key's 30, and the old
        /// key is still removed.
        /// </summary>
        [Fact]
        public void ANewKeySavedBesideTheOldOneWins()
        {
            using GameHarness game = new GameHarness(GameHarness.Folder((Own,
                "[Body Awareness]\nSoftYawDegrees = 30\n[04 Look limits]\nBodyTurnStartAngle = 50\n")));
            Assert.Equal("50", game.Setting("BodyTurnStartAngle"));
            Assert.DoesNotContain("SoftYawDegrees =", File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void NoImportWhenTheOwnFileExists()
        {
            using GameHarness game = new GameHarness(GameHarness.Folder(
                (Legacy, "[Body Awareness]\nHardYawDegrees = 60\n[Other]\nKeep = yes\n"),
                (Own, "[01 Camera and controls]\nFirstPersonFOV = 90\n")));
            // The legacy HardYawDegrees 60 is ignored here, so the value stays at its default of
            // 85, and the legacy Keep never appears.
            Assert.Equal("85", game.Setting("SidewaysSlowdownStart"));
            Assert.Null(game.Setting("Keep"));
            Assert.Equal("90", game.Setting("FirstPersonFOV"));
        }

        /// <summary>
        /// A HardYawDegrees value that doesn't parse as a usable number leaves
        /// SidewaysSlowdownStart at the default of 85.
        /// </summary>
        [Fact]
        public void ImportOfUnreadableYawFallsBackTo85()
        {
            using GameHarness game = new GameHarness(GameHarness.Folder((Legacy,
                "[Body Awareness]\nHardYawDegrees = NaN\nSoftYawDegrees = 30\n")));
            Assert.Equal("85", game.Setting("SidewaysSlowdownStart"));
        }

        [Fact]
        public void FfpovListsExplainsAndSaves()
        {
            using GameHarness game = new GameHarness();
            var list = game.Type("ffpov list");
            // A bare ffpov and ffpov help must print exactly the same lines as ffpov list.
            Assert.Equal(list, game.Type("ffpov"));
            Assert.Equal(list, game.Type("ffpov help"));
            // Each key is listed with two-space indentation under its section header, and the
            // sections keep their order.
            Assert.True(list.IndexOf("[Look limits]") < list.IndexOf("  BodyTurnStartAngle = 40"));
            Assert.True(list.IndexOf("[Camera and controls]") < list.IndexOf("[Look limits]"));

            // Asking about an old key name shows the details of the key it was renamed to.
            var details = game.Type("ffpov SoftYawDegrees");
            Assert.Equal("BodyTurnStartAngle = 40", details[0]);
            Assert.Equal("Default: 40; use a number from 0 to 60.", details[1]);
            // The last line of the details is always a ready-to-type command using the current
            // value.
            Assert.Equal("Change and save: ffpov BodyTurnStartAngle 40", details[details.Count - 1]);
            Assert.Equal("Change and save: ffpov LockBodyToView false", game.Type("ffpov LockBodyToView")[^1]);

            Assert.Equal(new[] { "MovementSway = 1.5 (saved)" }, game.Type("ffpov MovementSway 1.5"));
            Assert.Equal("1.5", game.Setting("MovementSway"));
            // A value out of range is refused and not saved, so FirstPersonFOV keeps its default
            // of 85.
            Assert.Equal(new[] { "FirstPersonFOV: use a number from 30 to 120." }, game.Type("ffpov FirstPersonFOV 200"));
            Assert.Equal("85", game.Setting("FirstPersonFOV"));

            var options = World.Console.GetOptions("ffpov");
            // The completion options combine the setting names with the camera, help and list
            // subcommands, 37 entries in all.
            Assert.Equal(37, options.Count);
            Assert.Equal(new[] { "AnimationSmoothing", "BlockingShieldTransparency", "BoatHelmZoomMultiplier" }, options.GetRange(0, 3));
            Assert.Contains("camera", options);
            Assert.Contains("help", options);
            Assert.Contains("list", options);
        }

        [Fact]
        public void EachValueTypeParsesAndRefusesItsOwnWay()
        {
            using GameHarness game = new GameHarness();
            // Key names are matched regardless of case, and the reply uses the canonical name.
            Assert.Equal("EyeForwardOffset = 0.1 (saved)", game.Type("ffpov eyeforwardoffset 0.1")[0]);
            // A comma decimal, NaN, Infinity and the out-of-range 2.5 all get the same range
            // message.
            foreach (string refused in new[] { "1,5", "NaN", "Infinity", "2.5" })
            {
                Assert.Equal("MovementSway: use a number from 0 to 2.", game.Type("ffpov MovementSway " + refused)[0]);
            }
            // Booleans accept on and off in any case as well as true and false; yes is refused.
            Assert.Equal("ShowPlayerShadow = false (saved)", game.Type("ffpov ShowPlayerShadow off")[0]);
            Assert.Equal("ShowPlayerShadow = true (saved)", game.Type("ffpov ShowPlayerShadow ON")[0]);
            Assert.Equal("ShowPlayerShadow: use true or false (on/off also work).", game.Type("ffpov ShowPlayerShadow yes")[0]);
            // Enum names are matched regardless of case, but the numeric value 42 is refused like
            // an unknown name.
            Assert.Equal("PlayerDamageText = World (saved)", game.Type("ffpov PlayerDamageText world")[0]);
            Assert.Equal("PlayerDamageText: use World or NearHealth.", game.Type("ffpov PlayerDamageText 42")[0]);
            Assert.Equal("PlayerDamageText: use World or NearHealth.", game.Type("ffpov PlayerDamageText Sky")[0]);
            Assert.Equal("ToggleHudKey = F2 + LeftShift (saved)", game.Type("ffpov ToggleHudKey F2 + LeftShift")[0]);
            Assert.Equal("ToggleHudKey: use a key such as F1, a combination such as F1 + LeftShift, or None.",
                game.Type("ffpov ToggleHudKey Banana")[0]);
            // The refused Banana leaves the earlier saved combination in place.
            Assert.Equal("F2 + LeftShift", game.Setting("ToggleHudKey"));
            Assert.Equal("ToggleHudKey = None (saved)", game.Type("ffpov ToggleHudKey None")[0]);
            Assert.StartsWith("Unknown setting 'Zoom'.", game.Type("ffpov Zoom 3")[0]);
            // These values, saved earlier in the test, are still present after the failed
            // commands.
            Assert.Equal("0.1", game.Setting("EyeForwardOffset"));
            Assert.Equal("World", game.Setting("PlayerDamageText"));
        }

        [Fact]
        public void FfpovCameraShowsResetsAndExplains()
        {
            using GameHarness game = new GameHarness();
            game.Type("ffpov FirstPersonFOV 100");
            game.Type("ffpov EyeVerticalOffset 0.1");
            game.Type("ffpov MovementSway 2");
            // The camera summary reports only FOV and the two eye offsets, so MovementSway 2
            // doesn't appear in it.
            Assert.Equal("Camera: FOV 100 vertical; forward 0.08 m; height 0.1 m", game.Type("ffpov camera")[0]);
            // The reset restores FOV 85 and height -0.06 and saves them, while MovementSway stays
            // at 2.
            Assert.Equal(new[] { "Camera: FOV 85 vertical; forward 0.08 m; height -0.06 m (saved)" }, game.Type("ffpov camera reset"));
            Assert.Equal("85", game.Setting("FirstPersonFOV"));
            Assert.Equal("-0.06", game.Setting("EyeVerticalOffset"));
            Assert.Equal("2", game.Setting("MovementSway"));
            // An unknown camera subcommand prints usage instead of changing anything.
            Assert.Equal(new[] { "Use ffpov camera to view settings, or ffpov camera reset to apply FOV and eye-position defaults." },
                game.Type("ffpov camera zoom"));
        }

        [Fact]
        public void LockHoldsFirstPersonWhileScrollingOutAndUnlockReleasesIt()
        {
            using GameHarness game = new GameHarness();
            // The game starts in third person unless something forces first person.
            Assert.False(game.FirstPerson);
            game.Type("lockfirstperson");
            Assert.True(game.FirstPerson);
            // Zooming out would normally leave first person; the lock keeps it.
            game.ZoomOut();
            Assert.True(game.FirstPerson);
            game.Type("unlockfirstperson");
            game.ZoomOut();
            Assert.False(game.FirstPerson);

            game.Type("ffpov ForceFirstPerson on");
            Assert.True(game.FirstPerson);
            // After the unlock, setting ForceFirstPerson to on again re-applies the lock, even
            // though the saved value was already on.
            game.Type("unlockfirstperson");
            game.Type("ffpov ForceFirstPerson on");
            game.ZoomOut();
            Assert.True(game.FirstPerson);
            // Turning the setting off releases the lock, so the next zoom-out leaves first person.
            game.Type("ffpov ForceFirstPerson off");
            game.ZoomOut();
            Assert.False(game.FirstPerson);
        }

        /// <summary>
        /// A saved ForceFirstPerson of true puts the game into first person at load, with no
        /// command typed.
        /// </summary>
        [Fact]
        public void ForceFirstPersonSeedsTheLockAtLoad()
        {
            using GameHarness game = new GameHarness(GameHarness.Folder((Own, "[01 Camera and controls]\nForceFirstPerson = true\n")));
            Assert.True(game.FirstPerson);
        }
    }
}
