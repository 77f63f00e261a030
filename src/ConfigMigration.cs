/*
 * Maps old config key names to their current ones and moves saved values across. ReadDefinitions
 * scans a config file's raw text to learn which keys were written. Bind uses that set to register
 * each entry under its current section and name, copying a saved old value over only when the new
 * key was not saved. Import runs once, when the current config file is absent and a legacy file
 * exists: it copies the legacy file into place and returns a maximum look angle derived from two
 * legacy values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal static class ConfigMigration
    {
        internal const string LegacyGuid = "alberel.naturalfirstperson";

        internal static string CurrentName(string name)
        {
            // Matching ignores case, and any name not listed comes back unchanged, so
            // "MaxYawDegrees" becomes "MaxSidewaysLook" while "Foo" stays "Foo".
            switch (name.ToLowerInvariant())
            {
                case "softyawdegrees":
                    return "BodyTurnStartAngle";
                case "yawresistancestart":
                    return "SidewaysSlowdownStart";
                case "yawresistancewidth":
                    return "SidewaysSlowdownRange";
                case "maxyawdegrees":
                    return "MaxSidewaysLook";
                case "poseresidualsmoothing":
                    return "AnimationSmoothing";
                default:
                    return name;
            }
        }

        internal static HashSet<ConfigDefinition> ReadDefinitions(string path)
        {
            var result = new HashSet<ConfigDefinition>();
            if (!File.Exists(path))
            {
                return result;
            }

            // Keys found before any section header are recorded under the empty section.
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                // A value of zero (a line starting with '=') or -1 (no '=') records nothing.
                if (equals > 0)
                {
                    result.Add(new ConfigDefinition(section, line.Substring(0, equals).Trim()));
                }
            }

            return result;
        }

        internal static ConfigEntry<T> Bind<T>(
            ConfigFile config,
            HashSet<ConfigDefinition> saved,
            string oldSection,
            string section,
            string oldName,
            T defaultValue,
            ConfigDescription description)
        {
            var oldKey = new ConfigDefinition(oldSection, oldName);
            var newKey = new ConfigDefinition(section, CurrentName(oldName));
            var entry = config.Bind(newKey, defaultValue, description);
            // Migration runs only when the old key was in the file and differs from the new one. A
            // saved new key takes precedence over the old value.
            if (saved.Contains(oldKey) && !oldKey.Equals(newKey))
            {
                var legacy = config.Bind(oldKey, defaultValue, (ConfigDescription)null);
                if (!saved.Contains(newKey))
                {
                    entry.Value = legacy.Value;
                }

                // Removing the old entry unbinds it, so only the new entry remains for the caller.
                config.Remove(oldKey);
            }

            return entry;
        }

        internal static float? Import(ConfigFile config, string legacyPath)
        {
            // Returning null means nothing was imported: either the current file already exists or
            // there is no legacy file.
            if (File.Exists(config.ConfigFilePath) || !File.Exists(legacyPath))
            {
                return null;
            }

            var legacy = new ConfigFile(legacyPath, false) { SaveOnConfigSet = false };
            float hard = legacy.Bind("Body Awareness", "HardYawDegrees", 75f, (ConfigDescription)null).Value;
            float soft = legacy.Bind("Body Awareness", "SoftYawDegrees", 40f, (ConfigDescription)null).Value;
            // Example: hard 75 and soft 40 give min(90, 75 + 10) = 85; hard 85 would give 95,
            // capped to 90.
            float max = Math.Min(90f, Math.Max(hard, soft) + 10f);
            if (float.IsNaN(max) || float.IsInfinity(max))
            {
                max = 85f;
            }

            // The existence check above ensures the destination is absent before the copy. Reload
            // then loads the copied values into the current config.
            File.Copy(legacyPath, config.ConfigFilePath);
            config.Reload();
            config.Remove(config.Bind("Body Awareness", "HardYawDegrees", 75f, (ConfigDescription)null).Definition);
            config.Remove(config.Bind("Internal", "LookDefaultsRevision", 0, (ConfigDescription)null).Definition);
            return max;
        }
    }
}
