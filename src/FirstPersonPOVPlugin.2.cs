/*
 * Turns the local player's fully zoomed-in camera into a first-person view by patching camera,
 * rotation, visibility and HUD methods through Harmony. Each GameCamera.UpdateCamera prefix first
 * undoes the previous frame's changes, then the GetCameraPosition prefix decides whether this
 * frame is first person, sets _firstPersonFrame and moves the camera to a smoothed eye point, and
 * the UpdateCamera postfix hides the head and shadow, overrides LOD fading, FOV and near clip.
 * Camera.onPreCull applies body fade and the drawn-bow pose just before the gameplay camera
 * renders, and onPostRender undoes them. Mouse-look and body-rotation patches limit pitch and
 * sideways yaw, and console commands read, change and save the bound settings.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeRel.FirstPersonPOV.V2 {
    /// <summary>
    /// All working state is static because the nested Harmony patch classes are static and must
    /// read and write the same values as the plugin; the instance itself only owns the
    /// saved-definition set and the Harmony handle. BepInEx will not load this plugin alongside a
    /// plugin with the listed GUID.
    /// </summary>
    [BepInIncompatibility("alberel.naturalfirstperson")]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class FirstPersonPOVPlugin : BaseUnityPlugin {
        /// <summary>
        /// The two diagnostic commands print the version as a literal string, so changing
        /// PluginVersion alone does not change their output.
        /// </summary>
        public const string PluginGuid = "alberel.firstpersonpov", PluginName = "First Person POV", PluginVersion = "0.1.35";
        /// <summary>
        /// HiddenHeadScale multiplies the head bone's local scale, shrinking the head and
        /// everything parented under it to near zero. DistanceEpsilon is reused as a general
        /// tolerance: camera distance against the minimum, a yaw clamp difference in degrees, and
        /// the snap of the bow pose weight to zero.
        /// </summary>
        private const float HiddenHeadScale = 0.0001f, DistanceEpsilon = 0.001f;
        /// <summary>
        /// Handles to non-public game fields, resolved once when the type loads. AccessTools.Field
        /// yields null when a name cannot be found, which is why many methods below test these
        /// handles before reading or writing through them.
        /// </summary>
        private static readonly FieldInfo HeadField = AccessTools.Field(typeof(Character), "m_head");
        private static readonly FieldInfo LodVisibleField = AccessTools.Field(typeof(Character), "m_lodVisible");
        private static readonly FieldInfo LodGroupField = AccessTools.Field(typeof(Character), "m_lodGroup");
        private static readonly FieldInfo OriginalLocalRefField = AccessTools.Field(typeof(Character), "m_originalLocalRef");
        private static readonly FieldInfo CameraDistanceField = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo CameraBaseOffsetField = AccessTools.Field(typeof(GameCamera), "m_currentBaseOffset");
        private static readonly FieldInfo CameraPlayerPosField = AccessTools.Field(typeof(GameCamera), "m_playerPos");
        private static readonly FieldInfo LookYawField = AccessTools.Field(typeof(Character), "m_lookYaw");
        private static readonly FieldInfo LookDirField = AccessTools.Field(typeof(Character), "m_lookDir");
        private static readonly FieldInfo MoveDirField = AccessTools.Field(typeof(Character), "m_moveDir");
        private static readonly FieldInfo LookPitchField = AccessTools.Field(typeof(Player), "m_lookPitch");
        private static readonly FieldInfo VisualField = AccessTools.Field(typeof(Character), "m_visual");
        private static readonly FieldInfo HelmetItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
        private static readonly FieldInfo HairItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_hairItemInstance");
        private static readonly FieldInfo BeardItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_beardItemInstance");
        private static readonly FieldInfo LeftItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo RightItemInstanceField = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftEquippedItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo RightEquippedItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftHandField = AccessTools.Field(typeof(VisEquipment), "m_leftHand");
        private static readonly FieldInfo RightHandField = AccessTools.Field(typeof(VisEquipment), "m_rightHand");
        private static readonly FieldInfo BodyModelField = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
        private static readonly FieldInfo LeftShoulderField = AccessTools.Field(typeof(CharacterAnimEvent), "m_leftShoulder");
        private static readonly FieldInfo RightShoulderField = AccessTools.Field(typeof(CharacterAnimEvent), "m_rightShoulder");
        /// <summary>
        /// Maps each renderer hidden under the head to its enabled state as first seen. Only the
        /// first value is stored, so hiding the same renderer again while it is already disabled
        /// does not overwrite the original that RestoreHead puts back. HeadRenderers is a reused
        /// scratch list for GetComponentsInChildren.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> HiddenHeadRendererStates = new Dictionary<Renderer, bool>();
        private static readonly List<Renderer> HeadRenderers = new List<Renderer>();
        /// <summary>
        /// Same first-seen bookkeeping for shadow casting modes; ShadowRenderers is its scratch
        /// list.
        /// </summary>
        private static readonly Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode> LocalShadowStates = new Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode>();
        private static readonly List<Renderer> ShadowRenderers = new List<Renderer>();
        /// <summary>
        /// Enabled states of crosshair graphics hidden by CrosshairPatch, restored before every HUD
        /// crosshair update.
        /// </summary>
        private static readonly Dictionary<Graphic, bool> CrosshairGraphicStates = new Dictionary<Graphic, bool>();
        /// <summary>
        /// Single shared helpers for the bow pose, eye smoothing and walking sway; only the local
        /// player is ever fed into them.
        /// </summary>
        private static readonly BowPose DrawnBowPose = new BowPose();
        private static readonly EyeAnchor StableEye = new EyeAnchor();
        private static readonly MovementSway LocomotionSway = new MovementSway();
        /// <summary>
        /// Config entries are static so the patch classes and static helpers can read them
        /// directly.
        /// </summary>
        internal static ConfigEntry<float> FirstPersonFov, ForwardOffset, VerticalOffset, SoftYawDegrees, YawResistanceStart, YawResistanceWidth, MaxYawDegrees, BodyTurnSpeed;
        internal static ConfigEntry<float> PoseResidualSmoothing, MovementSwayAmount, BodyFadeStart, LookDownResistanceWidth, LookDownSensitivity, MaxLookUp, FirstPersonNearClip, WaterContactMargin;
        internal static ConfigEntry<KeyboardShortcut> ToggleHudKey;
        internal static ConfigEntry<bool> ForceFirstPerson, ShowCrosshairWithBow, ShowCrosshairWithHammer, ShowCrosshairWithCultivator, ShowCrosshairWithHoe, ShowCrosshairWhileSneaking, ShowCrosshairOtherwise, ShowBowDrawCircle;
        internal static ConfigEntry<float> DrawnBowRoll;
        internal static ConfigEntry<bool> HideHeadlessShadow;
        /// <summary>
        /// _firstPersonFrame is set only by the GetCameraPosition prefix and cleared at the start
        /// of each UpdateCamera, so it means this frame's camera is first person.
        /// _firstPersonLocked is the session lock, seeded from ForceFirstPerson. _wasFirstPerson
        /// remembers the previous frame so leaving first person runs its cleanup once.
        /// _forceBodyRotationCameraTarget is true only while the rotation patch has swapped in the
        /// body target yaw.
        /// </summary>
        private static bool _firstPersonFrame, _firstPersonLocked, _wasFirstPerson, _fovOverridden, _forceBodyRotationCameraTarget;
        /// <summary>
        /// The LOD group whose fade settings were overridden, with its original crossfade flag and
        /// fade mode so RestoreFirstPersonVisibility can put them back.
        /// </summary>
        private static LODGroup _firstPersonLodGroup;
        private static bool _lodSettingsOverridden, _originalAnimateCrossFading;
        private static LODFadeMode _originalFadeMode;
        /// <summary>
        /// The head transform currently shrunk and its scale before shrinking.
        /// </summary>
        private static Transform _scaledHead;
        private static Vector3 _originalHeadScale;
        private static bool _headScaled;
        /// <summary>
        /// The tracked bow instance, its smoothed roll in degrees and its smoothed pose weight
        /// between 0 and 1.
        /// </summary>
        private static Transform _bowVisual;
        private static float _bowRollAngle, _bowPoseWeight;
        /// <summary>
        /// Cache keys for the eye anchor; any of them changing makes EnsureStableAnchor
        /// reinitialize StableEye.
        /// </summary>
        private static Player _anchorPlayer;
        private static Transform _anchorVisualRoot, _anchorEye, _anchorHead;
        private static bool _anchorInitialized;
        /// <summary>
        /// The player the body opacity belongs to; a new player makes the opacity jump straight to
        /// its target instead of easing.
        /// </summary>
        private static Player _fadePlayer;
        private static float _bodyOpacity = 1f;
        /// <summary>
        /// Definitions already present in this plugin's own config file, handed to
        /// ConfigMigration.Bind for every setting.
        /// </summary>
        private HashSet<ConfigDefinition> _savedDefinitions;
        /// <summary>
        /// Held as a field so OnCameraPreCull does not build a new delegate from the method group
        /// on every call.
        /// </summary>
        private static readonly Func<Vector3, float> SampleWaterLevel = GetWaterLevel;
        private static WaterScreen _waterScreen;
        private Harmony _harmony;

        /// <summary>
        /// Binds all settings with autosave off so the whole batch is written once, registers
        /// console commands, then applies the Harmony patches and hooks camera callbacks. Settings
        /// must be bound before PatchAll because the patches read them on their first call.
        /// </summary>
        private void Awake() {
            _savedDefinitions = new HashSet<ConfigDefinition>();
            // Kept off until every entry is bound; otherwise each bind or the assignment at the
            // yaw override could write the file separately.
            Config.SaveOnConfigSet = false;
            float? yawStart = null;
            try {
                // Import reads the other plugin's config file and may return a yaw resistance
                // start, which is applied only after that entry is bound below. The saved
                // definitions are read after the import, so they reflect whatever Import left in
                // this plugin's file.
                yawStart = ConfigMigration.Import(Config, Path.Combine(Paths.ConfigPath, "alberel.naturalfirstperson.cfg"));
                _savedDefinitions = ConfigMigration.ReadDefinitions(Config.ConfigFilePath);
            } catch (IOException e) {
                Logger.LogWarning("Could not import previous settings: " + e.Message);
            } catch (UnauthorizedAccessException e) {
                Logger.LogWarning("Could not import previous settings: " + e.Message);
            }
            // The first argument is the section a setting used to live under and the second its
            // current section; both go to ConfigMigration.Bind.
            FirstPersonFov = BindSetting("Camera", "01 Camera and controls", "FirstPersonFOV", 80f, new ConfigDescription("How wide your first-person view looks, in degrees. Higher values show more surroundings;\nlower values look more zoomed in.", new AcceptableValueRange<float>(30f, 120f)));
            ForceFirstPerson = BindSetting("Mode", "01 Camera and controls", "ForceFirstPerson", false,
                "Prevent scrolling out into third person. True locks first person; false allows normal\nzoom. The lockfirstperson and unlockfirstperson commands change the lock for the current\nsession only.");
            // The session lock starts from the saved value, and SettingChanged keeps it in step
            // when the entry changes later. The lock and unlock console commands change only this
            // field, not the entry.
            _firstPersonLocked = ForceFirstPerson.Value;
            ForceFirstPerson.SettingChanged += OnForceFirstPersonChanged;
            ForwardOffset = BindSetting("Camera", "01 Camera and controls", "EyeForwardOffset", 0.05f, new ConfigDescription("Move your viewpoint forward or backward, in meters. Positive values move forward; negative\nvalues move backward. 0.01 = 1 cm. Adjust in small steps.", new AcceptableValueRange<float>(-0.05f, 0.2f)));
            VerticalOffset = BindSetting("Camera", "01 Camera and controls", "EyeVerticalOffset", -0.03f, new ConfigDescription("Raise or lower your viewpoint, in meters. Positive values raise it; negative values lower\nit. 0.01 = 1 cm. Adjust in small steps.", new AcceptableValueRange<float>(-0.1f, 0.2f)));
            SoftYawDegrees = BindSetting("Body Awareness", "04 Look limits", "SoftYawDegrees", 40f, new ConfigDescription(
                "How far you can look sideways from your body before the body starts turning to follow, in\ndegrees. Higher values let you look farther before your body turns. Swimming keeps the\nbody facing your view.", new AcceptableValueRange<float>(0f, 60f)));
            YawResistanceStart = BindSetting("Body Awareness", "04 Look limits", "YawResistanceStart", 85f, new ConfigDescription(
                "Sideways angle from your body where looking farther begins slowing, in degrees. Lower\nvalues start the slowdown sooner. Starts before MaxSidewaysLook; turning back stays\nimmediate.", new AcceptableValueRange<float>(30f, 120f)));
            YawResistanceWidth = BindSetting("Body Awareness", "04 Look limits", "YawResistanceWidth", 15f, new ConfigDescription(
                "Degrees over which sideways look slows to 25% speed after SidewaysSlowdownStart. Higher\nvalues make the slowdown more gradual; lower values make it tighter. Turning back stays\nimmediate.", new AcceptableValueRange<float>(5f, 60f)));
            MaxYawDegrees = BindSetting("Body Awareness", "04 Look limits", "MaxYawDegrees", 160f, new ConfigDescription(
                "Farthest sideways angle you can look from your body, in degrees. Higher values allow a\nwider range. The sideways slowdown makes this limit difficult to reach.", new AcceptableValueRange<float>(90f, 175f)));
            // Runs after binding because the entry must exist to take the imported value; it
            // overrides whatever was saved under YawResistanceStart.
            if (yawStart.HasValue) YawResistanceStart.Value = yawStart.Value;
            BodyTurnSpeed = BindSetting("Body Awareness", "04 Look limits", "BodyTurnSpeed", 480f, new ConfigDescription(
                "How quickly your body turns to follow your view, in degrees per second. Higher values turn\nfaster; lower values turn more gently.", new AcceptableValueRange<float>(120f, 900f)));
            PoseResidualSmoothing = BindSetting("Body Awareness", "06 Advanced", "PoseResidualSmoothing", 0.04f, new ConfigDescription("Smooth the fallback eye marker when an animated head is unavailable, in seconds. Higher\nvalues smooth more; 0 removes smoothing. Normal head tracking follows immediately so\nattacks cannot leave the camera behind.", new AcceptableValueRange<float>(0f, 0.15f)));
            MovementSwayAmount = BindSetting("Body Awareness", "03 Movement", "MovementSway", 1f, new ConfigDescription(
                "Walking sway strength: 0 off, 0.5 gentle, 1 normal, 2 strong. At 1, movement reaches 16 mm\nsideways and 12 mm vertically without rotating aim. Settles when idle, drawing a bow,\nattacking, swimming, dodging or attached.", new AcceptableValueRange<float>(0f, 2f)));
            // Reads any value still stored under the Camera/MaxLookDown key, clamps it into 20..69
            // and uses it as the default for BodyFadeStart. For example a stored 75 becomes 69,
            // and an absent key gives the bound default 20.
            float bodyFadeStart = Mathf.Clamp(Config.Bind("Camera", "MaxLookDown", 20f).Value, 20f, 69f);
            // Removes the MaxLookDown entry again so it is not written back when the config is
            // saved below.
            Config.Remove(Config.Bind("Camera", "MaxLookDown", 20f).Definition);
            BodyFadeStart = BindSetting("Camera", "04 Look limits", "BodyFadeStart", bodyFadeStart, new ConfigDescription(
                "Angle below the horizon where your body and equipment start fading, in degrees. Lower\nvalues start fading sooner. Fade spreads over 30 degrees, ending by the 89-degree downward\nlimit. Downward slowdown also starts here; looking up stays immediate.", new AcceptableValueRange<float>(20f, 69f)));
            LookDownResistanceWidth = BindSetting("Camera", "04 Look limits", "LookDownResistanceWidth", 5f, new ConfigDescription(
                "Degrees over which downward look slows to LookDownSensitivity after BodyFadeStart. Higher\nvalues make the slowdown more gradual; lower values make it begin more sharply. Looking up\nstays immediate.", new AcceptableValueRange<float>(1f, 20f)));
            LookDownSensitivity = BindSetting("Camera", "04 Look limits", "LookDownSensitivity", 0.7f, new ConfigDescription(
                "Look speed below the downward slowdown: 0.7 means 70% of normal speed; 1 removes the\nslowdown. Lower values slow more. Looking up is unaffected.", new AcceptableValueRange<float>(0.5f, 1f)));
            MaxLookUp = BindSetting("Camera", "04 Look limits", "MaxLookUp", 100f, new ConfigDescription(
                "How far you can look upward from the horizon, in degrees. 90 looks straight up; higher\nvalues let you look slightly beyond vertical.", new AcceptableValueRange<float>(89f, 120f)));
            FirstPersonNearClip = BindSetting("Camera", "06 Advanced", "NearClip", 0.03f, new ConfigDescription(
                "How close objects can be to the camera before they are clipped, in meters. Lower values\nreveal more nearby hands and body; higher values hide very close geometry. 0.01 = 1 cm.\nUsually leave this at its default.", new AcceptableValueRange<float>(0.005f, 0.2f)));
            WaterContactMargin = BindSetting("Water", "05 Water", "WaterContactMargin", 0.07f, new ConfigDescription(
                "How early the water splash and blur appear near the surface, in meters. Higher values\ntrigger the effect sooner; lower values trigger it closer to water. 0.07 = 7 cm. This\nchanges the effect only, not the camera position.", new AcceptableValueRange<float>(0f, 0.08f)));
            ToggleHudKey = BindSetting("HUD", "01 Camera and controls", "ToggleHudKey", new KeyboardShortcut(KeyCode.F1), "Key for showing or hiding the HUD. Default: F1. Use None to disable this shortcut, or a\ncombination such as F1 + LeftShift. Ctrl+F1 retains its normal mouse-capture function.");
            ShowCrosshairWithBow = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithBow", true, "Allow the normal center crosshair while a bow is in your hands in first person. Carrying\nor sheathing it does not count. The draw circle has its own ShowBowDrawCircle setting.");
            ShowCrosshairWithHammer = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithHammer", true, "Allow the normal crosshair while a hammer is in your hands in first person.");
            ShowCrosshairWithCultivator = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithCultivator", true, "Allow the normal crosshair while a cultivator is in your hands in first person.");
            ShowCrosshairWithHoe = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithHoe", true, "Allow the normal crosshair while a hoe is in your hands in first person.");
            ShowCrosshairWhileSneaking = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWhileSneaking", true, "Allow the normal crosshair while sneaking in first person. Sneak feedback is still shown\nwhen this is false.");
            ShowCrosshairOtherwise = BindSetting("HUD", "02 Crosshair", "ShowCrosshairOtherwise", false, "Allow the normal crosshair during ordinary first-person play: not sneaking and none of the\nlisted equipment in your hands.\nCrosshair rules: any enabled matching show setting allows the center crosshair. All six\ntrue restores normal center-crosshair behavior; all six false hides it. The bow draw\ncircle is controlled separately. Hidden HUD and third person are respected.");
            ShowBowDrawCircle = BindSetting("HUD", "02 Crosshair", "ShowBowDrawCircle", true, "Show the circle that tightens while drawing a bow in first person. Independent of the\ncenter crosshair: you can hide either one and keep the other. False hides only the draw\ncircle. Hidden HUD and third person are respected.");
            DrawnBowRoll = BindSetting("Bow", "01 Camera and controls", "DrawnBowRollDegrees", 75f, new ConfigDescription("Tilt the visible bow while drawing, in degrees. Positive values tilt clockwise; negative\nvalues tilt the other way; 0 removes the tilt. Aiming and arrow direction stay unchanged.", new AcceptableValueRange<float>(-180f, 180f)));
            HideHeadlessShadow = BindSetting("Body Awareness", "03 Movement", "HideHeadlessShadow", true,
                "Hide your own shadow in first person to avoid a headless silhouette. False keeps your\nnormal body shadow.");
            // Autosave is turned back on before the single save, so every later change, including
            // from the ffpov command, is written as soon as it is set.
            Config.SaveOnConfigSet = true;
            Config.Save();
            // GetSettingOptions supplies the completion list, so setting keys are suggested after
            // typing the command name.
            new Terminal.ConsoleCommand("ffpov",
                "List settings; ffpov <setting> explains it; ffpov <setting> <value> changes and saves it.",
                args => HandleSettingCommand(args), false, false, false, false, false, false, GetSettingOptions);
            // With exactly one argument the command switches the temporary fade test mode and then
            // still prints the status report; a bad argument or extra words print usage and stop
            // before the report. The report ends with one line per distinct shader on the local
            // player's renderers, inactive ones included, saying whether the shader defines the
            // LOD_FADE_CROSSFADE keyword.
            new Terminal.ConsoleCommand("ffpovfade", "Body fade diagnostics: native, manual, early, visible, reset; no argument reports status.", args => {
                Action<string> write = line => { args.Context.AddString(line); Logger.LogInfo("[Fade snapshot] " + line); };
                if (args.Args.Length > 1) {
                    BodyFadeTestMode mode;
                    if (args.Args.Length != 2 || !BodyFadeTest.TryParse(args.Args[1], out mode)) {
                        write("Usage: ffpovfade native|manual|early|visible|reset");
                        return;
                    }
                    // Runs the same restore step OnCameraPostRender uses after each render before
                    // the mode changes, so the new mode starts from restored materials.
                    RestoreBodyFade();
                    BodyFadeTest.Mode = mode;
                    write("Temporary fade test: " + mode + ". Close console and look down. Reset with ffpovfade reset.");
                }
                write("First Person POV 0.1.35; test=" + BodyFadeTest.Mode + "; firstPerson=" + _firstPersonFrame + "; testOpacity=" + BodyFadeTest.Opacity(_bodyOpacity).ToString("F3", CultureInfo.InvariantCulture) + "; gameplayOpacity=" + _bodyOpacity.ToString("F3", CultureInfo.InvariantCulture));
                write(BodyShaderFade.Describe());
                Player player = Player.m_localPlayer;
                if (player == null) return;
                // Shaders shared by many renderers are written once; HashSet.Add returns false for
                // a shader already seen.
                HashSet<Shader> logged = new HashSet<Shader>();
                foreach (Renderer r in player.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.shader != null && logged.Add(m.shader))
                            write(m.shader.name + "; crossfadeKeyword=" + m.shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE").isValid);
            }, isCheat: false);
            // Prints plugin-side bow state first, then hands the local player to BowDiagnostics
            // with the same writer, so every line also goes to the BepInEx log.
            new Terminal.ConsoleCommand("ffpovbow", "Capture bow equipment visuals to the console and LogOutput.log.", args => {
                Action<string> write = line => {
                    args.Context.AddString(line);
                    Logger.LogInfo("[Bow snapshot] " + line);
                };
                write("First Person POV 0.1.35 diagnostic; firstPerson=" + _firstPersonFrame + "; bowRoll=" + _bowRollAngle.ToString("F2", CultureInfo.InvariantCulture) + "; armPoseApplied=" + DrawnBowPose.IsApplied + "; shadowCache=" + LocalShadowStates.Count);
                write("Tracked bow: " + BowDiagnostics.Describe(_bowVisual != null ? _bowVisual.gameObject : null));
                BowDiagnostics.Capture(Player.m_localPlayer, write);
            }, isCheat: false);
            new Terminal.ConsoleCommand("unlockfirstperson",
                "Unlock forced first-person mode for the current game session.",
                args => {
                    // Session only: the ForceFirstPerson entry keeps its value, so a later change
                    // to that entry or the next start sets the lock from config again.
                    _firstPersonLocked = false;
                    args.Context.AddString("First Person POV: first-person lock disabled.");
                }, isCheat: false);
            new Terminal.ConsoleCommand("lockfirstperson",
                "Force first-person mode for the current game session.",
                args => {
                    _firstPersonLocked = true;
                    GameCamera gameCamera = GameCamera.instance;
                    // Snapping the camera's current distance to its minimum puts the view into
                    // first person immediately instead of waiting for the next GetCameraPosition
                    // prefix to force it.
                    if (gameCamera != null && CameraDistanceField != null) CameraDistanceField.SetValue(gameCamera, gameCamera.m_minDistance);
                    args.Context.AddString("First Person POV: first-person lock enabled.");
                }, isCheat: false);

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every nested class marked with HarmonyPatch in this assembly.
            _harmony.PatchAll();
            // These Unity callbacks fire for every camera, so both handlers filter with
            // IsGameplayCamera.
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private ConfigEntry<T> BindSetting<T>(string oldSection, string section, string name, T defaultValue, ConfigDescription description) {
            return ConfigMigration.Bind(Config, _savedDefinitions, oldSection, section, name, defaultValue, description);
        }

        /// <summary>
        /// String-description overload; wraps the text in a ConfigDescription with no
        /// acceptable-value range.
        /// </summary>
        private ConfigEntry<T> BindSetting<T>(string oldSection, string section, string name, T defaultValue, string description) {
            return BindSetting(oldSection, section, name, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Enumerates every entry bound on this plugin's Config, which is what the listing, lookup
        /// and completion commands work from.
        /// </summary>
        private IEnumerable<ConfigEntryBase> PlayerSettings() {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> setting in Config) yield return setting.Value;
        }

        /// <summary>
        /// Old setting names are first mapped to current keys, then matched case-insensitively
        /// against the key alone; sections are ignored, so if two sections share a key the first
        /// enumerated wins. Returns null when nothing matches.
        /// </summary>
        private ConfigEntryBase FindSetting(string name) {
            name = ConfigMigration.CurrentName(name);
            foreach (ConfigEntryBase setting in PlayerSettings()) if (setting.Definition.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) return setting;
            return null;
        }

        /// <summary>
        /// The help and list keywords are mixed in with the keys and everything is sorted
        /// case-insensitively for completion.
        /// </summary>
        private List<string> GetSettingOptions() {
            var options = new List<string> { "help", "list" };
            foreach (ConfigEntryBase setting in PlayerSettings()) options.Add(setting.Definition.Key);
            options.Sort(StringComparer.OrdinalIgnoreCase);
            return options;
        }

        /// <summary>
        /// Strips a two-digit ordering prefix and its space, for example "04 Look limits" becomes
        /// "Look limits"; "Camera" and a bare "01 " are left as they are.
        /// </summary>
        private static string SectionTitle(string section) {
            return section.Length > 3 && char.IsDigit(section[0]) && char.IsDigit(section[1]) && section[2] == ' ' ? section.Substring(3) : section;
        }

        /// <summary>
        /// Booleans and shortcuts get fixed hints; any other type is described as a number, with
        /// its bounds when the entry has a float range, for example "a number from 0 to 2" for
        /// MovementSway.
        /// </summary>
        private static string ValueHint(ConfigEntryBase setting) {
            if (setting.SettingType == typeof(bool)) return "true or false (on/off also work)";
            if (setting.SettingType == typeof(KeyboardShortcut)) return "a key such as F1, a combination such as F1 + LeftShift, or None";
            AcceptableValueRange<float> range = setting.Description.AcceptableValues as AcceptableValueRange<float>;
            return range != null ? "a number from " + range.MinValue.ToString(CultureInfo.InvariantCulture) + " to " + range.MaxValue.ToString(CultureInfo.InvariantCulture) : "a number";
        }

        private static void PrintSettingDetails(Terminal terminal, ConfigEntryBase setting) {
            terminal.AddString(setting.Definition.Key + " = " + setting.GetSerializedValue());
            terminal.AddString("Default: " + TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.SettingType) + "; use " + ValueHint(setting) + ".");
            foreach (string line in setting.Description.Description.Split('\n')) terminal.AddString(line);
            // For a boolean the example is the opposite of its current value, so
            // ShowCrosshairOtherwise at false suggests "true"; other settings suggest their
            // default.
            string example = setting.SettingType == typeof(bool) ? ((bool)setting.BoxedValue ? "false" : "true") : TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.SettingType);
            // MovementSway's default of 1 would make a dull example, so it shows 1.5 instead.
            if (setting.Definition.Key == "MovementSway") example = "1.5";
            terminal.AddString("Change and save: ffpov " + setting.Definition.Key + " " + example);
        }

        private void PrintSettingHelp(Terminal terminal) {
            terminal.AddString("ffpov <setting> explains a setting; ffpov <setting> <value> changes and saves it.");
            terminal.AddString("Examples: ffpov MovementSway 1.5 | ffpov ShowCrosshairWithBow off");
            terminal.AddString("Type 'ffpov ' for setting suggestions; Tab completes a suggestion.");
            var settings = new List<ConfigEntryBase>(PlayerSettings());
            // Sorting on section plus key, ordinal, keeps the numbered sections in their prefix
            // order and keys alphabetical inside each; the header is printed whenever the section
            // changes from the previous entry.
            settings.Sort((a, b) => string.Compare(a.Definition.Section + a.Definition.Key, b.Definition.Section + b.Definition.Key, StringComparison.Ordinal));
            string section = null;
            foreach (ConfigEntryBase setting in settings) {
                if (section != setting.Definition.Section) {
                    section = setting.Definition.Section;
                    terminal.AddString("[" + SectionTitle(section) + "]");
                }
                terminal.AddString("  " + setting.Definition.Key + " = " + setting.GetSerializedValue());
            }
        }

        /// <summary>
        /// Argument 0 is the command name. No argument, a blank one, help or list prints the full
        /// listing; a known key alone prints its details; a key followed by a value tries to set
        /// and save it.
        /// </summary>
        private void HandleSettingCommand(Terminal.ConsoleEventArgs args) {
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]) || args[1].Equals("help", StringComparison.OrdinalIgnoreCase) || args[1].Equals("list", StringComparison.OrdinalIgnoreCase)) {
                PrintSettingHelp(args.Context);
                return;
            }

            ConfigEntryBase setting = FindSetting(args[1]);
            if (setting == null) {
                args.Context.AddString("Unknown setting '" + args[1] + "'. Type 'ffpov ' for suggestions, or run ffpov to list settings.");
                return;
            }

            // Everything after the key is joined back with spaces so multi-word values such as "F1
            // + LeftShift" reach the parser whole.
            string input = args.Length > 2 ? string.Join(" ", args.Args, 2, args.Args.Length - 2).Trim() : "";
            if (input.Length == 0) {
                PrintSettingDetails(args.Context, setting);
                return;
            }

            string error;
            if (!TrySetSetting(setting, input, out error)) {
                args.Context.AddString(error);
                return;
            }
            args.Context.AddString(setting.Definition.Key + " = " + setting.GetSerializedValue() + " (saved)");
        }

        /// <summary>
        /// The error text is prepared first so every rejected input returns the same hint. Only
        /// float, bool and KeyboardShortcut settings can be set; any other type is rejected.
        /// </summary>
        private bool TrySetSetting(ConfigEntryBase setting, string input, out string error) {
            error = setting.Definition.Key + ": use " + ValueHint(setting) + ".";
            object value;
            if (setting.SettingType == typeof(float)) {
                float number;
                // Parsed with the invariant culture so "1.5" works whatever the system locale; NaN
                // and infinities are refused before the range check.
                if (!float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || float.IsNaN(number) || float.IsInfinity(number)) return false;
                value = number;
            } else if (setting.SettingType == typeof(bool)) {
                // on and off are accepted as aliases, matched case-insensitively, before
                // bool.TryParse.
                if (input.Equals("on", StringComparison.OrdinalIgnoreCase)) input = "true";
                else if (input.Equals("off", StringComparison.OrdinalIgnoreCase)) input = "false";
                bool flag;
                if (!bool.TryParse(input, out flag)) return false;
                value = flag;
            } else if (setting.SettingType == typeof(KeyboardShortcut)) {
                var shortcut = KeyboardShortcut.Deserialize(input);
                // An unrecognised key string yields MainKey None, so only the literal word None is
                // accepted as clearing the shortcut.
                if (shortcut.MainKey == KeyCode.None && !input.Equals("None", StringComparison.OrdinalIgnoreCase)) return false;
                value = shortcut;
            } else return false;

            var range = setting.Description.AcceptableValues;
            // Values that parse but fall outside the entry's range are rejected, for example
            // MovementSway 3 against its 0..2 range.
            if (range != null && !range.IsValid(value)) return false;
            setting.BoxedValue = value;
            if (setting == ForceFirstPerson) OnForceFirstPersonChanged(null, EventArgs.Empty);
            // After Awake autosave is on and setting BoxedValue already saves; this explicit save
            // only matters while autosave is off.
            if (!Config.SaveOnConfigSet) Config.Save();
            return true;
        }

        private static void OnForceFirstPersonChanged(object sender, EventArgs args) {
            _firstPersonLocked = ForceFirstPerson.Value;
        }

        /// <summary>
        /// Unhooks callbacks first, then undoes every visual and camera change while the handles to
        /// them are still cached, and removes the Harmony patches last. FOV and near clip are only
        /// touched if first person had overridden the FOV.
        /// </summary>
        private void OnDestroy() {
            if (ForceFirstPerson != null) ForceFirstPerson.SettingChanged -= OnForceFirstPersonChanged;
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPostRender -= OnCameraPostRender;
            if (_waterScreen != null) Destroy(_waterScreen);
            _waterScreen = null;
            ResetBowVisual();
            RestoreLocalShadow();
            RestoreCrosshairGraphics();
            RestoreHead();
            ResetStableAnchor();
            RestoreFirstPersonVisibility();
            RestoreVanillaPitch(Player.m_localPlayer);
            GameCamera gameCamera = GameCamera.instance;
            if (_fovOverridden && gameCamera != null) {
                RestoreVanillaFov(gameCamera);
                RestoreFreeFlyNearClip(gameCamera);
            }
            _fovOverridden = false;
            _firstPersonFrame = false;
            _wasFirstPerson = false;
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// First person is refused while free fly is active, and for a missing, dead, intro,
        /// cutscene or teleporting player.
        /// </summary>
        private static bool CanUseFirstPerson(Player player) {
            if (player == null || GameCamera.InFreeFly()) return false;
            return !player.IsDead() && !player.InIntro() && !player.InCutscene() && !player.IsTeleporting();
        }

        private static bool ShouldUseFirstPerson(Player player, float distance, float minDistance) {
            // The lock forces first person; otherwise the camera must be at its minimum distance
            // within DistanceEpsilon, so with a minimum of 1 a distance of 1.0005 still counts.
            return CanUseFirstPerson(player) && (_firstPersonLocked || distance <= minDistance + DistanceEpsilon);
        }

        /// <summary>
        /// The body-yaw controller also stays off while attached or dodging, so those states keep
        /// the game's own rotation.
        /// </summary>
        private static bool ShouldApplyBodyYawController(Player player) {
            return player != null && IsFirstPersonRequested(player) && !player.IsAttached() && !player.InDodge();
        }

        /// <summary>
        /// Keeps the look yaw within MaxYawDegrees of the body's facing, then rebuilds the eye
        /// rotation from yaw and pitch and sets the look direction from the eye's forward, so all
        /// three agree. With the body at 0 and the camera at 170 degrees and a 160 limit, the yaw
        /// becomes 160.
        /// </summary>
        private static void ApplyFirstPersonLookConstraints(Player player) {
            if (player == null || LookYawField == null || LookDirField == null || LookPitchField == null) return;

            Quaternion originalYaw = (Quaternion)LookYawField.GetValue(player);
            float cameraYaw = originalYaw.eulerAngles.y;
            float baseYaw = player.transform.eulerAngles.y;
            float sideYaw = Mathf.DeltaAngle(baseYaw, cameraYaw);
            float max = MaxYawDegrees.Value;
            float clampedSideYaw = Mathf.Clamp(sideYaw, -max, max);
            // The original angle is kept unless clamping moved it by more than the tolerance; the
            // yaw is rewritten as a pure Y rotation either way.
            if (Mathf.Abs(Mathf.DeltaAngle(sideYaw, clampedSideYaw)) > DistanceEpsilon) cameraYaw = baseYaw + clampedSideYaw;

            float pitch = (float)LookPitchField.GetValue(player);
            Quaternion yaw = Quaternion.Euler(0f, cameraYaw, 0f);
            LookYawField.SetValue(player, yaw);
            player.m_eye.rotation = yaw * Quaternion.Euler(pitch, 0f, 0f);
            LookDirField.SetValue(player, player.m_eye.forward);
        }

        /// <summary>
        /// Pitch below -89 degrees, which in Unity's Euler convention is looking further upward, is
        /// pulled back to -89 with the eye rotation and look direction rebuilt. Any pitch of -89 or
        /// more is left as it is.
        /// </summary>
        private static void RestoreVanillaPitch(Player player) {
            if (player == null || LookPitchField == null || LookDirField == null || LookYawField == null) return;
            float pitch = (float)LookPitchField.GetValue(player);
            if (pitch >= -89f) return;

            LookPitchField.SetValue(player, -89f);
            player.m_eye.rotation = (Quaternion)LookYawField.GetValue(player) * Quaternion.Euler(-89f, 0f, 0f);
            LookDirField.SetValue(player, player.m_eye.forward);
        }

        /// <summary>
        /// Forgets the cached anchor so the next EnsureStableAnchor reinitializes eye smoothing and
        /// sway.
        /// </summary>
        private static void ResetStableAnchor() {
            _anchorPlayer = null;
            _anchorVisualRoot = null;
            _anchorEye = null;
            _anchorHead = null;
            _anchorInitialized = false;
            ResetPoseResidual();
        }

        private static void ResetPoseResidual() {
            StableEye.ResetMotion();
            LocomotionSway.Reset();
        }

        /// <summary>
        /// Swimming only counts while off the ground; crouching, attached, sitting, in bed, dodging
        /// and emoting always count.
        /// </summary>
        private static bool IsLowPosture(Player player) {
            return ((player.IsSwimming() && !player.IsOnGround()) || player.IsCrouching() || player.IsAttached() || player.IsSitting() || player.InBed() || player.InDodge() || player.InEmote());
        }

        /// <summary>
        /// Caches the player, visual root, eye and head and reinitializes StableEye only when one
        /// of them changes, for example on a new player object or a swapped head. The offsets
        /// passed in are in the player's local space; the flags say whether a head exists, whether
        /// the pose is upright and not attacking, and whether the player moves faster than 0.25.
        /// </summary>
        private static bool EnsureStableAnchor(Player player) {
            if (player == null || player.m_eye == null) {
                ResetStableAnchor();
                return false;
            }
            Transform visualRoot = player.transform;
            if (VisualField != null) {
                GameObject visual = VisualField.GetValue(player) as GameObject;
                if (visual != null) visualRoot = visual.transform;
            }
            Transform head = HeadField != null ? HeadField.GetValue(player) as Transform : null;
            // The fast path: with the same four transforms the existing smoothing state carries
            // over between frames.
            if (_anchorInitialized && _anchorPlayer == player && _anchorVisualRoot == visualRoot && _anchorEye == player.m_eye && _anchorHead == head) return true;

            _anchorPlayer = player;
            _anchorVisualRoot = visualRoot;
            _anchorEye = player.m_eye;
            _anchorHead = head;
            Transform anchor = player.transform;
            Vector3 eyeOffset = anchor.InverseTransformPoint(player.m_eye.position);
            Vector3 visualOffset = anchor.InverseTransformPoint(visualRoot.position);
            Vector3 headOffset = head != null ? anchor.InverseTransformPoint(head.position) : Vector3.zero;
            StableEye.Initialize(eyeOffset, visualOffset, headOffset, head != null, !IsLowPosture(player) && !player.InAttack(), player.GetVelocity().magnitude > 0.25f);
            LocomotionSway.Reset();
            _anchorInitialized = true;
            return true;
        }

        /// <summary>
        /// Returns the world point the camera sits at. Falls back to the raw eye position, or zero
        /// with no eye, when the anchor cannot be built. Otherwise the current offsets go through
        /// StableEye, walking sway and the configured eye offsets are added in player-local space,
        /// and the sum is converted back to world space.
        /// </summary>
        private static Vector3 EvaluateStableEye(Player player, float dt) {
            if (!EnsureStableAnchor(player)) return player != null && player.m_eye != null ? player.m_eye.position : Vector3.zero;
            Transform anchor = player.transform;
            Vector3 visualOffset = anchor.InverseTransformPoint(_anchorVisualRoot.position);
            Vector3 naturalEyeOffset = anchor.InverseTransformPoint(player.m_eye.position);
            bool low = IsLowPosture(player);
            Vector3 velocity = player.GetVelocity();
            // Below 0.1 the player counts as resting; EnsureStableAnchor uses a separate 0.25
            // moving threshold.
            bool resting = velocity.magnitude < 0.1f;
            Vector3 headOffset = _anchorHead != null ? anchor.InverseTransformPoint(_anchorHead.position) : Vector3.zero;
            Vector3 residual = StableEye.Evaluate(naturalEyeOffset, visualOffset, headOffset, _anchorHead != null, !low && !player.InAttack(), resting, dt, PoseResidualSmoothing.Value);
            Vector3 moveDir = MoveDirField != null ? (Vector3)MoveDirField.GetValue(player) : Vector3.zero;
            // Sway only runs while grounded, not swimming, upright, not attacking, not drawing a
            // bow and with move input longer than 0.1, since sqrMagnitude 0.01 is a length of 0.1.
            bool walking = player.IsOnGround() && !player.IsSwimming() && !low && !player.InAttack() && !player.IsDrawingBow() && moveDir.sqrMagnitude > 0.01f;
            float groundSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // The configured offsets are added last in local axes: with the defaults (0, -0.03,
            // 0.05) the eye moves 3 cm down and 5 cm forward of the smoothed point.
            residual += LocomotionSway.Update(dt, groundSpeed, walking, MovementSwayAmount.Value) + new Vector3(0f, VerticalOffset.Value, ForwardOffset.Value);
            return anchor.TransformPoint(residual);
        }

        /// <summary>
        /// Disables every renderer under the equipment instance held in the given field, inactive
        /// children included, recording first-seen enabled states for RestoreHead. A missing field
        /// or instance does nothing.
        /// </summary>
        private static void HideInstanceRenderers(VisEquipment vis, FieldInfo instanceField) {
            if (vis == null || instanceField == null) return;
            GameObject instance = instanceField.GetValue(vis) as GameObject;
            if (instance == null) return;
            HeadRenderers.Clear();
            instance.GetComponentsInChildren(true, HeadRenderers);
            foreach (Renderer renderer in HeadRenderers) {
                if (renderer == null) continue;
                if (!HiddenHeadRendererStates.ContainsKey(renderer)) HiddenHeadRendererStates.Add(renderer, renderer.enabled);
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// The UpdateCamera prefix calls RestoreHead every frame before this runs, so the scale
        /// read here is the unshrunk one; without that restore the stored original would be an
        /// already shrunk scale and the head would never come back. A different head than the one
        /// tracked is restored first.
        /// </summary>
        private static void ApplyHeadHide(Player player) {
            if (player == null || HeadField == null) return;
            Transform currentHead = HeadField.GetValue(player) as Transform;
            if (currentHead == null) return;

            if (_headScaled && _scaledHead != currentHead) RestoreHead();
            _scaledHead = currentHead;
            _originalHeadScale = currentHead.localScale;
            currentHead.localScale = _originalHeadScale * HiddenHeadScale;
            _headScaled = true;

            // Helmet, hair and beard are separate instances, so shrinking the head bone alone is
            // not relied on for them and their renderers are disabled as well.
            VisEquipment vis = player.GetComponentInChildren<VisEquipment>(true);
            HideInstanceRenderers(vis, HelmetItemInstanceField);
            HideInstanceRenderers(vis, HairItemInstanceField);
            HideInstanceRenderers(vis, BeardItemInstanceField);
        }

        /// <summary>
        /// Puts back the head scale and each recorded renderer state, skipping renderers destroyed
        /// in the meantime, then clears the records.
        /// </summary>
        private static void RestoreHead() {
            if (_headScaled && _scaledHead != null) _scaledHead.localScale = _originalHeadScale;
            foreach (KeyValuePair<Renderer, bool> state in HiddenHeadRendererStates) if (state.Key != null) state.Key.enabled = state.Value;
            HiddenHeadRendererStates.Clear();
            _headScaled = false;
            _scaledHead = null;
        }

        /// <summary>
        /// Turns off shadow casting for every renderer under the player's visual object, recording
        /// first-seen modes. When HideHeadlessShadow is false, shadows recorded earlier are
        /// restored instead.
        /// </summary>
        private static void ApplyLocalShadow(Player player) {
            if (!HideHeadlessShadow.Value) { RestoreLocalShadow(); return; }
            GameObject visual = VisualField != null ? VisualField.GetValue(player) as GameObject : null;
            if (visual == null) return;
            ShadowRenderers.Clear();
            visual.GetComponentsInChildren(true, ShadowRenderers);
            foreach (Renderer renderer in ShadowRenderers) {
                if (renderer == null) continue;
                if (!LocalShadowStates.ContainsKey(renderer)) LocalShadowStates.Add(renderer, renderer.shadowCastingMode);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        private static void RestoreLocalShadow() {
            foreach (KeyValuePair<Renderer, UnityEngine.Rendering.ShadowCastingMode> state in LocalShadowStates) if (state.Key != null) state.Key.shadowCastingMode = state.Value;
            LocalShadowStates.Clear();
            ShadowRenderers.Clear();
        }

        private static void RestoreBowVisual() {
            DrawnBowPose.Restore();
        }

        /// <summary>
        /// Clears the tracked bow and zeroes roll and weight, so a newly equipped bow eases in from
        /// no pose.
        /// </summary>
        private static void ResetBowVisual() {
            RestoreBowVisual();
            _bowVisual = null;
            _bowRollAngle = 0f;
            _bowPoseWeight = 0f;
            DrawnBowPose.Reset();
        }

        /// <summary>
        /// Returns the transform of the equipped weapon's visible instance when that weapon uses a
        /// bow-draw attack. The hand slot is found by comparing the same ItemData reference, right
        /// hand first, and the matching instance field of VisEquipment is read; no match returns
        /// null.
        /// </summary>
        private static Transform GetEquippedBowVisual(Player player) {
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw) return null;
            VisEquipment vis = player.GetComponentInChildren<VisEquipment>(true);
            if (vis == null) return null;
            FieldInfo instanceField = null;
            if (RightEquippedItemField != null && RightEquippedItemField.GetValue(player) == weapon) instanceField = RightItemInstanceField;
            else if (LeftEquippedItemField != null && LeftEquippedItemField.GetValue(player) == weapon) instanceField = LeftItemInstanceField;
            GameObject item = instanceField != null ? instanceField.GetValue(vis) as GameObject : null;
            return item != null ? item.transform : null;
        }

        /// <summary>
        /// On a bow change the pose is reset and configured only when the bow sits under one of the
        /// hand transforms, passing whether it is in the left hand. Each frame roll and weight then
        /// ease toward their targets with time constants of 0.08 s while drawing and 0.18 s
        /// otherwise.
        /// </summary>
        private static void UpdateBowVisual(Player player) {
            Transform equippedBow = GetEquippedBowVisual(player);
            if (equippedBow != _bowVisual) {
                ResetBowVisual();
                _bowVisual = equippedBow;
                if (_bowVisual != null) {
                    VisEquipment vis = player.GetComponentInChildren<VisEquipment>(true);
                    CharacterAnimEvent animEvent = player.GetComponentInChildren<CharacterAnimEvent>(true);
                    Transform leftHand = vis != null && LeftHandField != null ? LeftHandField.GetValue(vis) as Transform : null;
                    Transform rightHand = vis != null && RightHandField != null ? RightHandField.GetValue(vis) as Transform : null;
                    SkinnedMeshRenderer bodyModel = vis != null && BodyModelField != null ? BodyModelField.GetValue(vis) as SkinnedMeshRenderer : null;
                    if (animEvent != null && leftHand != null && rightHand != null && (_bowVisual.IsChildOf(leftHand) || _bowVisual.IsChildOf(rightHand))) {
                        DrawnBowPose.Configure(LeftShoulderField != null ? LeftShoulderField.GetValue(animEvent) as Transform : null, RightShoulderField != null ? RightShoulderField.GetValue(animEvent) as Transform : null, BowPose.FindHandBone(leftHand, bodyModel), BowPose.FindHandBone(rightHand, bodyModel), _bowVisual.IsChildOf(leftHand), player.transform);
                    }
                }
            }
            if (_bowVisual == null) return;
            bool drawing = player.IsDrawingBow();
            float targetRoll = drawing ? DrawnBowRoll.Value : 0f;
            // Frame-rate independent easing on unscaled time: at 60 fps while drawing, 1 -
            // exp(-0.0167 / 0.08) is about 0.19 of the remaining gap per frame.
            float poseDelta = 1f - Mathf.Exp(-Time.unscaledDeltaTime / (drawing ? 0.08f : 0.18f));
            _bowPoseWeight = Mathf.Lerp(_bowPoseWeight, drawing ? 1f : 0f, poseDelta);
            // Without the snap, exponential easing would leave a tiny weight forever after
            // release.
            if (!drawing && _bowPoseWeight < DistanceEpsilon) _bowPoseWeight = 0f;
            // The time constant follows the roll target, so with DrawnBowRoll at 0 the roll eases
            // with 0.18 s even while drawing.
            float smoothingSeconds = Mathf.Abs(targetRoll) > 0.01f ? 0.08f : 0.18f;
            float delta = 1f - Mathf.Exp(-Time.unscaledDeltaTime / smoothingSeconds);
            _bowRollAngle = Mathf.Lerp(_bowRollAngle, targetRoll, delta);
            if (Mathf.Abs(_bowRollAngle) < 0.05f && targetRoll == 0f) _bowRollAngle = 0f;
        }

        /// <summary>
        /// True only for the Camera component on the GameCamera object.
        /// </summary>
        private static bool IsGameplayCamera(Camera camera) {
            GameCamera gameCamera = GameCamera.instance;
            return gameCamera != null && camera == gameCamera.GetComponent<Camera>();
        }

        /// <summary>
        /// A new player jumps straight to the target opacity; otherwise LookMath.FollowOpacity
        /// eases the stored opacity on unscaled time.
        /// </summary>
        private static void UpdateBodyOpacity(Player player) {
            float target = LookMath.BodyOpacity((float)LookPitchField.GetValue(player), BodyFadeStart.Value);
            if (_fadePlayer != player) {
                _fadePlayer = player;
                _bodyOpacity = target;
                return;
            }
            _bodyOpacity = LookMath.FollowOpacity(_bodyOpacity, target, Time.unscaledDeltaTime);
        }

        private static void ApplyBodyFade(Camera camera, Player player) {
            if (player == null) return;
            VisEquipment visEquipment = player.GetComponentInChildren<VisEquipment>(true);
            GameObject left = visEquipment != null && LeftItemInstanceField != null ? LeftItemInstanceField.GetValue(visEquipment) as GameObject : null;
            GameObject right = visEquipment != null && RightItemInstanceField != null ? RightItemInstanceField.GetValue(visEquipment) as GameObject : null;
            // Equipment in both hands is passed alongside the LOD group, and the opacity first
            // goes through the fade test mode, which can change it.
            BodyFade.Apply(camera, GetLodGroup(player), left != null ? left.transform : null, right != null ? right.transform : null, BodyFadeTest.Opacity(_bodyOpacity), BodyFadeTest.UseLod, BodyFadeTest.WriteUniform);
        }

        private static void RestoreBodyFade() {
            BodyFade.Restore();
        }

        /// <summary>
        /// The water screen component lives on the gameplay camera's object; it is destroyed and
        /// recreated when that object changes, created only while allowed, and fed infinite
        /// clearance when not allowed. Body fade and bow pose are then applied only on first-person
        /// frames outside free fly.
        /// </summary>
        private static void OnCameraPreCull(Camera camera) {
            if (IsGameplayCamera(camera)) {
                bool waterScreenAllowed = WaterScreenAllowed(camera);
                if (_waterScreen != null && _waterScreen.gameObject != camera.gameObject) {
                    _waterScreen.Reset();
                    Destroy(_waterScreen);
                    _waterScreen = null;
                }
                if (_waterScreen == null && waterScreenAllowed) _waterScreen = camera.gameObject.AddComponent<WaterScreen>();
                if (_waterScreen != null) _waterScreen.UpdateWater(waterScreenAllowed, waterScreenAllowed ? WaterContact.SampleClearance(camera, SampleWaterLevel) : float.PositiveInfinity, WaterContactMargin.Value);
            }
            // In the early test mode the fade is applied in the UpdateCamera postfix instead of
            // here.
            if (!IsGameplayCamera(camera) || !_firstPersonFrame || GameCamera.InFreeFly()) return;
            if (BodyFadeTest.Mode != BodyFadeTestMode.Early) ApplyBodyFade(camera, Player.m_localPlayer);
            // The bow is restored before the new pose is applied, the same restore
            // OnCameraPostRender performs after the render.
            RestoreBowVisual();
            if (_bowVisual == null) return;
            DrawnBowPose.Apply(camera.transform.forward, _bowPoseWeight, _bowRollAngle);
        }

        private static float GetWaterLevel(Vector3 point) {
            // Samples the water level at the point with a radius of 1, water only.
            return Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
        }

        internal static bool WaterScreenAllowed(Camera camera) {
            // Needs the gameplay camera, a first-person frame and a player still allowed first
            // person, outside free fly.
            return IsGameplayCamera(camera) && _firstPersonFrame && CanUseFirstPerson(Player.m_localPlayer) && !GameCamera.InFreeFly();
        }

        /// <summary>
        /// Undoes the render-only changes from OnCameraPreCull after the gameplay camera has drawn.
        /// </summary>
        private static void OnCameraPostRender(Camera camera) {
            if (!IsGameplayCamera(camera)) return;
            RestoreBowVisual();
            RestoreBodyFade();
        }

        private static LODGroup GetLodGroup(Player player) {
            return player != null && LodGroupField != null ? LodGroupField.GetValue(player) as LODGroup : null;
        }

        /// <summary>
        /// Judges from the camera's current distance rather than _firstPersonFrame, so mouse-look,
        /// rotation, visibility and HUD patches that run outside the camera update get an answer.
        /// </summary>
        private static bool IsFirstPersonRequested(Player player) {
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null || CameraDistanceField == null) return false;
            float distance = (float)CameraDistanceField.GetValue(gameCamera);
            return ShouldUseFirstPerson(player, distance, gameCamera.m_minDistance);
        }

        /// <summary>
        /// Records a LOD group's original fade settings once, restoring a previously overridden
        /// group first, then disables crossfading, forces the LOD-visible flag and resets the local
        /// reference point to the stored original. It runs every first-person frame and from the
        /// SetVisible patch.
        /// </summary>
        private static void ApplyFirstPersonVisibility(Player player) {
            if (player == null || LodVisibleField == null || OriginalLocalRefField == null) return;
            LODGroup lodGroup = GetLodGroup(player);
            if (lodGroup == null) return;
            if (_lodSettingsOverridden && _firstPersonLodGroup != lodGroup) RestoreFirstPersonVisibility();
            if (!_lodSettingsOverridden) {
                _firstPersonLodGroup = lodGroup;
                _originalAnimateCrossFading = lodGroup.animateCrossFading;
                _originalFadeMode = lodGroup.fadeMode;
                _lodSettingsOverridden = true;
            }
            lodGroup.animateCrossFading = false;
            lodGroup.fadeMode = LODFadeMode.None;
            LodVisibleField.SetValue(player, true);
            lodGroup.localReferencePoint = (Vector3)OriginalLocalRefField.GetValue(player);
        }

        /// <summary>
        /// Besides the LOD settings this clears fade state, resets the fade test mode to Off and
        /// sets opacity back to 1, so leaving first person ends any diagnostic test.
        /// </summary>
        private static void RestoreFirstPersonVisibility() {
            BodyFade.Cleanup();
            BodyFadeTest.Mode = BodyFadeTestMode.Off;
            _fadePlayer = null;
            _bodyOpacity = 1f;
            if (_lodSettingsOverridden && _firstPersonLodGroup != null) {
                _firstPersonLodGroup.fadeMode = _originalFadeMode;
                _firstPersonLodGroup.animateCrossFading = _originalAnimateCrossFading;
            }
            _lodSettingsOverridden = false;
            _firstPersonLodGroup = null;
        }

        /// <summary>
        /// The sky camera gets the same FOV so the sky stays in step with the main view; the flag
        /// tells later code that a restore is owed.
        /// </summary>
        private static void ApplyFirstPersonFov(GameCamera gameCamera) {
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null) camera.fieldOfView = FirstPersonFov.Value;
            if (gameCamera.m_skyCamera != null) gameCamera.m_skyCamera.fieldOfView = FirstPersonFov.Value;
            _fovOverridden = true;
        }

        /// <summary>
        /// Both cameras go back to the GameCamera's configured FOV.
        /// </summary>
        private static void RestoreVanillaFov(GameCamera gameCamera) {
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null) camera.fieldOfView = gameCamera.m_fov;
            if (gameCamera.m_skyCamera != null) gameCamera.m_skyCamera.fieldOfView = gameCamera.m_fov;
        }

        private static void ApplyFirstPersonNearClip(GameCamera gameCamera) {
            if (gameCamera == null) return;
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null) camera.nearClipPlane = FirstPersonNearClip.Value;
        }

        /// <summary>
        /// The near clip is set to the GameCamera's maximum near clip value.
        /// </summary>
        private static void RestoreFreeFlyNearClip(GameCamera gameCamera) {
            if (gameCamera == null) return;
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null) camera.nearClipPlane = gameCamera.m_nearClipPlaneMax;
        }

        /// <summary>
        /// Bows match by item type or by a bow-draw attack; hammer, cultivator and hoe match by
        /// their shared name token. Anything else returns null, meaning no item-specific rule.
        /// </summary>
        private static ConfigEntry<bool> CrosshairSettingForItem(ItemDrop.ItemData item) {
            if (item == null || item.m_shared == null) return null;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || (item.m_shared.m_attack != null && item.m_shared.m_attack.m_bowDraw)) return ShowCrosshairWithBow;
            if (item.m_shared.m_name == "$item_hammer") return ShowCrosshairWithHammer;
            if (item.m_shared.m_name == "$item_cultivator") return ShowCrosshairWithCultivator;
            if (item.m_shared.m_name == "$item_hoe") return ShowCrosshairWithHoe;
            return null;
        }

        /// <summary>
        /// Any matching enabled rule shows the crosshair. Sneaking with a hammer shows it if either
        /// WhileSneaking or WithHammer is true; not sneaking and holding only a sword, which
        /// matches no rule, falls back to ShowCrosshairOtherwise.
        /// </summary>
        private static bool ShouldShowCrosshair(Player player) {
            bool sneaking = player.IsSneaking();
            ConfigEntry<bool> rightSetting = CrosshairSettingForItem(RightEquippedItemField.GetValue(player) as ItemDrop.ItemData);
            ConfigEntry<bool> leftSetting = CrosshairSettingForItem(LeftEquippedItemField.GetValue(player) as ItemDrop.ItemData);
            if (!sneaking && rightSetting == null && leftSetting == null) return ShowCrosshairOtherwise.Value;
            return sneaking && ShowCrosshairWhileSneaking.Value || (rightSetting != null && rightSetting.Value) || (leftSetting != null && leftSetting.Value);
        }

        private static void RestoreCrosshairGraphics() {
            foreach (KeyValuePair<Graphic, bool> state in CrosshairGraphicStates) if (state.Key != null) state.Key.enabled = state.Value;
            CrosshairGraphicStates.Clear();
        }

        /// <summary>
        /// Records the first-seen enabled state before disabling, so RestoreCrosshairGraphics
        /// returns the game's own value.
        /// </summary>
        private static void HideCrosshairGraphic(Graphic graphic) {
            if (graphic == null) return;
            if (!CrosshairGraphicStates.ContainsKey(graphic)) CrosshairGraphicStates.Add(graphic, graphic.enabled);
            graphic.enabled = false;
        }

        /// <summary>
        /// The prefix rescales mouse input in first person: downward motion past the fade start
        /// slows, the target pitch is computed with MaxLookUp, and sideways motion slows near the
        /// yaw limit. The postfix writes that pitch over the one the original method produced and
        /// reapplies the yaw limit. LookState carries whether the prefix acted.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetMouseLook")]
        private static class SetMouseLookPatch {
            private struct LookState { public bool Active; public float Pitch; }

            private static void Prefix(Player __instance, ref Vector2 mouseLook, out LookState __state) {
                __state = new LookState();
                if (__instance != Player.m_localPlayer || !IsFirstPersonRequested(__instance) || LookYawField == null || LookPitchField == null) return;
                __state.Active = true;
                float currentPitch = (float)LookPitchField.GetValue(__instance);
                // Vertical input is negated before and after LookMath.ApplyDownwardInput, so that
                // helper receives and returns it with the opposite sign from mouseLook.y.
                mouseLook.y = -LookMath.ApplyDownwardInput(currentPitch, -mouseLook.y, BodyFadeStart.Value, LookDownResistanceWidth.Value, LookDownSensitivity.Value);
                __state.Pitch = LookMath.ApplyPitch(currentPitch, mouseLook.y, MaxLookUp.Value);
                float baseYaw = __instance.transform.eulerAngles.y;
                float cameraYaw = ((Quaternion)LookYawField.GetValue(__instance)).eulerAngles.y;
                float sideYaw = Mathf.DeltaAngle(baseYaw, cameraYaw);
                mouseLook.x = YawResistance.Apply(sideYaw, mouseLook.x, YawResistanceStart.Value, YawResistanceWidth.Value, MaxYawDegrees.Value);
            }

            private static void Postfix(Player __instance, LookState __state) {
                if (!__state.Active || __instance != Player.m_localPlayer || !IsFirstPersonRequested(__instance)) return;
                LookPitchField.SetValue(__instance, __state.Pitch);
                ApplyFirstPersonLookConstraints(__instance);
            }
        }

        /// <summary>
        /// The game's rotation method turns the body toward the look yaw, so the prefix temporarily
        /// replaces that yaw with a body target and sets the configured turn speed, and the postfix
        /// puts the real camera yaw back. The soft limit never exceeds the yaw resistance start, so
        /// with 40 and 85 the body follows from 40 degrees.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        private static class BodyAwareRotationPatch {
            private struct RotationState {
                public bool Active;
                public Quaternion CameraYaw;
            }

            private static void Prefix(Character __instance, ref float turnSpeed, out RotationState __state) {
                __state = new RotationState();
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || !ShouldApplyBodyYawController(player) || LookYawField == null) return;

                ApplyFirstPersonLookConstraints(player);
                Quaternion cameraYaw = (Quaternion)LookYawField.GetValue(player);
                float baseYaw = player.transform.eulerAngles.y;
                float sideYaw = Mathf.DeltaAngle(baseYaw, cameraYaw.eulerAngles.y);
                float soft = Mathf.Min(SoftYawDegrees.Value, YawResistanceStart.Value);
                float targetYaw = LookMath.BodyYawTarget(baseYaw, cameraYaw.eulerAngles.y, sideYaw, soft, VagonTowing.IsTowing(player), player.IsSwimming());
                __state.Active = true;
                __state.CameraYaw = cameraYaw;
                // Makes the AlwaysRotateCamera patch report true for the duration of the rotation
                // call; both the postfix and the next UpdateCamera prefix clear it.
                _forceBodyRotationCameraTarget = true;
                LookYawField.SetValue(player, Quaternion.Euler(0f, targetYaw, 0f));
                turnSpeed = BodyTurnSpeed.Value;
            }

            private static void Postfix(Character __instance, RotationState __state) {
                if (!__state.Active) return;
                _forceBodyRotationCameraTarget = false;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || LookYawField == null) return;
                LookYawField.SetValue(player, __state.CameraYaw);
                ApplyFirstPersonLookConstraints(player);
            }
        }

        [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
        private static class AlwaysRotateCameraPatch {
            private static void Postfix(Player __instance, ref bool __result) {
                // Only affects the local player, and only while the rotation patch has set the
                // flag.
                if (_forceBodyRotationCameraTarget && __instance == Player.m_localPlayer) __result = true;
            }
        }

        [HarmonyPatch(typeof(Character), "SetVisible")]
        private static class CharacterSetVisiblePatch {
            /// <summary>
            /// Returning false skips the game's SetVisible for the local player in first person and
            /// applies this plugin's visibility settings instead; outside first person any override
            /// is undone and the original runs.
            /// </summary>
            private static bool Prefix(Character __instance) {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return true;
                if (IsFirstPersonRequested(player)) { ApplyFirstPersonVisibility(player); return false; }
                if (_lodSettingsOverridden) RestoreFirstPersonVisibility();
                return true;
            }
        }
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class UpdateCameraPatch {
            /// <summary>
            /// Undoes the previous frame's head, bow and fade changes before the game computes this
            /// frame's camera, and clears _firstPersonFrame so only the GetCameraPosition prefix
            /// can set it again. In free fly, pitch, LOD settings, smoothing and FOV are restored
            /// here.
            /// </summary>
            private static void Prefix(GameCamera __instance) {
                RestoreBodyFade();
                RestoreBowVisual();
                RestoreHead();
                _forceBodyRotationCameraTarget = false;
                _firstPersonFrame = false;
                if (GameCamera.InFreeFly()) {
                    RestoreVanillaPitch(Player.m_localPlayer);
                    RestoreFirstPersonVisibility();
                    ResetPoseResidual();
                    _wasFirstPerson = false;
                    if (_fovOverridden) {
                        RestoreVanillaFov(__instance);
                        _fovOverridden = false;
                    }
                }
            }

            /// <summary>
            /// Outside first person the bow, shadow and, once after leaving, LOD and smoothing
            /// state are reset. In first person the per-frame changes run in order: LOD visibility,
            /// opacity, bow tracking, shadow, FOV, near clip and head hiding.
            /// </summary>
            private static void Postfix(GameCamera __instance) {
                Player player = Player.m_localPlayer;
                if (!_firstPersonFrame || player == null || GameCamera.InFreeFly()) {
                    ResetBowVisual();
                    RestoreLocalShadow();
                    if (_wasFirstPerson) {
                        RestoreFirstPersonVisibility();
                        ResetPoseResidual();
                        _wasFirstPerson = false;
                    }
                    if (!GameCamera.InFreeFly()) _fovOverridden = false;
                    return;
                }
                ApplyFirstPersonVisibility(player);
                UpdateBodyOpacity(player);
                UpdateBowVisual(player);
                ApplyLocalShadow(player);
                _wasFirstPerson = true;
                ApplyFirstPersonFov(__instance);
                ApplyFirstPersonNearClip(__instance);
                ApplyHeadHide(player);
                if (BodyFadeTest.Mode == BodyFadeTestMode.Early) ApplyBodyFade(__instance.GetComponent<Camera>(), player);
            }
        }

        /// <summary>
        /// The prefix forces the minimum distance while locked; in first person it saves the
        /// distance, first-person offset and base offset, zeroes distance and offset, and sets the
        /// base offset so base position plus offset lands on the smoothed eye. The postfix sets the
        /// returned position to that eye exactly and then puts the saved fields back.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        private static class GetCameraPositionPatch {
            private struct CameraOverrideState {
                public bool Active;
                public float Distance;
                public Vector3 FpsOffset;
                public bool BaseOffsetOverridden;
                public Vector3 BaseOffset;
                public Vector3 EyeWorld;
            }

            private static void Prefix(GameCamera __instance, float dt, ref float ___m_distance, ref Vector3 ___m_fpsOffset, out CameraOverrideState __state) {
                __state = new CameraOverrideState();
                Player player = Player.m_localPlayer;
                // The lock writes the minimum distance into the camera's own field, and the
                // postfix restores this forced value, so the zoom stays at the minimum.
                if (_firstPersonLocked && CanUseFirstPerson(player)) ___m_distance = __instance.m_minDistance;
                if (!ShouldUseFirstPerson(player, ___m_distance, __instance.m_minDistance)) {
                    RestoreVanillaPitch(player);
                    return;
                }

                __state.Active = true;
                __state.Distance = ___m_distance;
                __state.FpsOffset = ___m_fpsOffset;
                ApplyFirstPersonLookConstraints(player);
                if (CameraBaseOffsetField != null) {
                    Vector3 vanillaOffset = (Vector3)CameraBaseOffsetField.GetValue(__instance);
                    __state.BaseOffset = vanillaOffset;
                    __state.BaseOffsetOverridden = true;
                    Vector3 eyeWorld = EvaluateStableEye(player, dt);
                    __state.EyeWorld = eyeWorld;
                    Vector3 basePos = player.transform.position;
                    // Attached or standing on a ship, the player's transform is the base;
                    // otherwise the camera's m_playerPos value is used, so the offset is measured
                    // from the position the camera works from.
                    if (!player.IsAttached() && player.GetStandingOnShip() == null && CameraPlayerPosField != null) basePos = (Vector3)CameraPlayerPosField.GetValue(__instance);
                    CameraBaseOffsetField.SetValue(__instance, eyeWorld - basePos);
                }
                ___m_distance = 0f;
                ___m_fpsOffset = Vector3.zero;
                _firstPersonFrame = true;
            }

            private static void Postfix(GameCamera __instance, ref float ___m_distance, ref Vector3 ___m_fpsOffset, ref Vector3 pos, ref Quaternion rot, CameraOverrideState __state) {
                if (!__state.Active) return;
                if (__state.BaseOffsetOverridden) pos = __state.EyeWorld;
                // Past -89 degrees of pitch the returned rotation is taken from the eye transform.
                if (Player.m_localPlayer != null && (float)LookPitchField.GetValue(Player.m_localPlayer) < -89f) rot = Player.m_localPlayer.m_eye.rotation;
                ___m_distance = __state.Distance;
                ___m_fpsOffset = __state.FpsOffset;
                if (__state.BaseOffsetOverridden && CameraBaseOffsetField != null) CameraBaseOffsetField.SetValue(__instance, __state.BaseOffset);
            }
        }

        [HarmonyPatch(typeof(GameCamera), "ToggleFreeFly")]
        private static class ToggleFreeFlyPatch {
            /// <summary>
            /// Undoes every first-person change before free fly starts, including setting the near
            /// clip to the GameCamera maximum, so free fly begins from the game's own camera state.
            /// </summary>
            private static void Prefix(GameCamera __instance) {
                ResetBowVisual();
                RestoreLocalShadow();
                RestoreVanillaPitch(Player.m_localPlayer);
                RestoreHead();
                ResetPoseResidual();
                RestoreFirstPersonVisibility();
                RestoreFreeFlyNearClip(__instance);
                _wasFirstPerson = false;
                if (_fovOverridden) {
                    RestoreVanillaFov(__instance);
                    _fovOverridden = false;
                }
                _firstPersonFrame = false;
            }
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        private static class HudUpdatePatch {
            private static void Prefix(Hud __instance) {
                // Toggles the HUD's user-hidden flag on the configured shortcut, in any camera
                // mode, whenever a local player exists.
                if (Player.m_localPlayer != null && ToggleHudKey.Value.IsDown()) __instance.m_userHidden = !__instance.m_userHidden;
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class CrosshairPatch {
            /// <summary>
            /// Restoring first lets the game's crosshair update start from the original enabled
            /// states each frame; the postfix then hides graphics again as the settings require.
            /// </summary>
            private static void Prefix() { RestoreCrosshairGraphics(); }
            private static void Postfix(Hud __instance, Player player) {
                if (player != Player.m_localPlayer || !IsFirstPersonRequested(player)) return;
                if (!ShouldShowCrosshair(player)) HideCrosshairGraphic(__instance.m_crosshair);
                // The bow draw circle is handled apart from the center crosshair, so either can be
                // hidden alone.
                if (!ShowBowDrawCircle.Value) HideCrosshairGraphic(__instance.m_crosshairBow);
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        private static class ShipHudPatch {
            /// <summary>
            /// In first person the ship controls panel is placed over the controlled ship's rudder
            /// in screen space and hidden while that point is off screen; outside first person the
            /// panel is simply shown.
            /// </summary>
            private static void Postfix(Hud __instance) {
                Player player = Player.m_localPlayer;
                if (__instance.m_shipHudRoot == null || !__instance.m_shipHudRoot.activeSelf || __instance.m_shipControlsRoot == null) return;
                if (!IsFirstPersonRequested(player)) { __instance.m_shipControlsRoot.SetActive(true); return; }
                Ship ship = player.GetControlledShip();
                if (ship == null || ship.m_rudderObject == null) return;
                Renderer rudder = ship.m_rudderObject.GetComponentInChildren<Renderer>();
                Camera mainCamera = Utils.GetMainCamera();
                if (rudder == null || mainCamera == null) return;
                Bounds bounds = rudder.bounds;
                // The anchor point is 0.1 above the top of the rudder's bounds, centred
                // horizontally.
                Vector3 worldPosition = new Vector3(bounds.center.x, bounds.max.y + 0.1f, bounds.center.z);
                Vector3 viewportPosition = mainCamera.WorldToViewportPoint(worldPosition);
                // Viewport z is the distance in front of the camera, so points behind it or nearer
                // than the near clip count as not visible, as do points outside the 0..1 viewport
                // square.
                bool visible = viewportPosition.z > mainCamera.nearClipPlane &&
                               viewportPosition.x >= 0f && viewportPosition.x <= 1f &&
                               viewportPosition.y >= 0f && viewportPosition.y <= 1f;
                __instance.m_shipControlsRoot.SetActive(visible);
                if (!visible) return;
                __instance.m_shipControlsRoot.transform.position = Utils.WorldToScreenPointScaled(mainCamera, worldPosition);
            }
        }
    }
}
