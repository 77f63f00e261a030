/*
 * Renders the game from the local player's eyes by patching its camera, look input, body rotation,
 * character visibility, HUD and damage-text code with Harmony. Awake binds and migrates settings,
 * registers console commands, applies the patches and subscribes to Unity's per-camera pre-cull
 * and post-render events. Each frame the UpdateCamera prefix clears per-frame state. The
 * GetCameraPosition prefix then decides whether this frame is first person and sets
 * _firstPersonFrame. The UpdateCamera postfix applies LOD, opacity, bow, FOV, near clip and head
 * hiding. Visual changes are applied in pre-cull for the gameplay camera only and undone in
 * post-render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Globalization;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    /// <summary>
    /// The incompatibility attribute stops BepInEx from loading this plugin next to the
    /// naturalfirstperson plugin id. Awake imports older settings from the config file named after
    /// that same id.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInIncompatibility(ConfigMigration.LegacyGuid)]
    public sealed class FirstPersonPOVPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "alberel.firstpersonpov";
        public const string PluginName = "First Person POV";
        public const string PluginVersion = "1.0.5";
        /// <summary>
        /// One-thousandth tolerance reused as a general small threshold: zoom distance against the
        /// minimum, yaw clamp differences, FOV equality after a grapple, and snapping the bow pose
        /// weight to zero.
        /// </summary>
        private const float Tolerance = 0.001f;
        /// <summary>
        /// Settings are static so the nested Harmony patch classes and static helpers can read them
        /// without an instance. All of them are null until Awake binds them, which is why patches
        /// are applied only at the end of Awake.
        /// </summary>
        internal static ConfigEntry<float> FirstPersonFov;
        internal static ConfigEntry<bool> ForceFirstPerson;
        internal static ConfigEntry<float> ForwardOffset;
        internal static ConfigEntry<float> VerticalOffset;
        internal static ConfigEntry<float> SoftYawDegrees;
        internal static ConfigEntry<float> YawResistanceStart;
        internal static ConfigEntry<float> YawResistanceWidth;
        internal static ConfigEntry<float> MaxYawDegrees;
        internal static ConfigEntry<float> BodyTurnSpeed;
        internal static ConfigEntry<float> PoseResidualSmoothing;
        internal static ConfigEntry<float> MovementSwayAmount;
        internal static ConfigEntry<float> BodyFadeStart;
        internal static ConfigEntry<float> LookDownResistanceWidth;
        internal static ConfigEntry<float> LookDownSensitivity;
        internal static ConfigEntry<float> MaxLookUp;
        internal static ConfigEntry<float> FirstPersonNearClip;
        internal static ConfigEntry<float> WaterContactMargin;
        internal static ConfigEntry<KeyboardShortcut> ToggleHudKey;
        internal static ConfigEntry<bool> ShowCrosshairWithBow;
        internal static ConfigEntry<bool> ShowCrosshairWithHammer;
        internal static ConfigEntry<bool> ShowCrosshairWithCultivator;
        internal static ConfigEntry<bool> ShowCrosshairWithHoe;
        internal static ConfigEntry<bool> ShowCrosshairWhileSneaking;
        internal static ConfigEntry<bool> ShowCrosshairOtherwise;
        internal static ConfigEntry<bool> ShowBowDrawCircle;
        internal static ConfigEntry<float> DrawnBowRoll;
        internal static ConfigEntry<bool> ShowPlayerShadow;
        internal static ConfigEntry<bool> LimitSidewaysLook;
        internal static ConfigEntry<bool> LockBodyToView;
        internal static ConfigEntry<bool> UnderwaterBlur;
        internal static ConfigEntry<bool> GrapplingFovEffect;
        internal static ConfigEntry<float> BoatHelmZoomMultiplier;
        internal static ConfigEntry<float> BlockingShieldTransparency;
        internal static ConfigEntry<PlayerDamageTextLocation> PlayerDamageText;
        /// <summary>
        /// Private game fields reached by reflection. AccessTools.Field returns null when a field
        /// does not exist, so most code paths check these for null and skip the feature or fall
        /// back to a public value.
        /// </summary>
        private static readonly FieldInfo HeadField = AccessTools.Field(typeof(Character), "m_head");
        private static readonly FieldInfo LodVisibleField = AccessTools.Field(typeof(Character), "m_lodVisible");
        private static readonly FieldInfo LodGroupField = AccessTools.Field(typeof(Character), "m_lodGroup");
        private static readonly FieldInfo OriginalLocalRefField = AccessTools.Field(typeof(Character), "m_originalLocalRef");
        private static readonly FieldInfo CameraDistanceField = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo CameraFovBaseField = AccessTools.Field(typeof(GameCamera), "m_fovBase");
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
        /// Maps each HUD graphic this class disabled to the enabled state it had before the first
        /// disable. RestoreCrosshairGraphics writes those states back and empties the map, so it
        /// only ever holds graphics hidden since the last restore.
        /// </summary>
        private static readonly Dictionary<UnityEngine.UI.Graphic, bool> CrosshairGraphicStates = new Dictionary<UnityEngine.UI.Graphic, bool>();
        /// <summary>
        /// True only from the GetCameraPosition prefix that chose first person until the next
        /// UpdateCamera prefix clears it. Pre-cull changes, the water screen and the damage HUD all
        /// check it, so they act only in frames actually rendered from the eye.
        /// </summary>
        private static bool _firstPersonFrame;
        /// <summary>
        /// Session lock: seeded from ForceFirstPerson, copied again whenever that setting changes,
        /// and overwritten by the lockfirstperson and unlockfirstperson commands until the next
        /// change of the setting.
        /// </summary>
        private static bool _firstPersonLocked;
        /// <summary>
        /// Whether the previous camera update was first person. It lets the exit path restore
        /// visibility and reset motion smoothing once on leaving first person, not on every
        /// third-person frame.
        /// </summary>
        private static bool _wasFirstPerson;
        /// <summary>
        /// Set whenever the camera FOV has been written here; exit paths check it to decide whether
        /// the game's FOV must be written back.
        /// </summary>
        private static bool _fovOverridden;
        /// <summary>
        /// Raised only while the game's rotation step runs under BodyAwareRotationPatch, so
        /// AlwaysRotateCameraPatch can report true for the local player during that call alone.
        /// </summary>
        private static bool _forceBodyRotationCameraTarget;
        /// <summary>
        /// LOD group whose cross-fade settings were overridden, plus its original values. They are
        /// captured once per group and written back by RestoreFirstPersonVisibility.
        /// </summary>
        private static LODGroup _firstPersonLodGroup;
        private static bool _lodSettingsOverridden;
        private static bool _originalAnimateCrossFading;
        private static LODFadeMode _originalFadeMode;
        private static readonly BowPose DrawnBowPose = new BowPose();
        /// <summary>
        /// Bow visual being posed, with its smoothed roll in degrees and its draw pose weight from
        /// 0 to 1. UpdateBowVisual eases both toward their targets each frame.
        /// </summary>
        private static Transform _bowVisual;
        private static float _bowRollAngle;
        private static float _bowPoseWeight;
        /// <summary>
        /// Cache key for the eye anchor. EnsureStableAnchor reinitialises StableEye whenever the
        /// player, visual root, eye or head transform differs from these.
        /// </summary>
        private static Player _anchorPlayer;
        private static Transform _anchorVisualRoot;
        private static Transform _anchorEye;
        private static Transform _anchorHead;
        private static bool _anchorInitialized;
        private static readonly EyeAnchor StableEye = new EyeAnchor();
        private static readonly MovementSway LocomotionSway = new MovementSway();
        /// <summary>
        /// Smoothed look-down opacity of the body, 1 meaning fully opaque. It is reset to 1
        /// whenever first-person visibility is restored.
        /// </summary>
        private static float _bodyOpacity = 1f;
        private static readonly RollVisibility RollFade = new RollVisibility();
        /// <summary>
        /// Player the opacity and roll fade belong to. A different player resets the roll fade and
        /// jumps straight to the new target opacity.
        /// </summary>
        private static Player _fadePlayer;
        private static bool _rollFaded;
        /// <summary>
        /// The grapple that started a tracked FOV effect. Tracking continues after it is cleared on
        /// deactivation, until the game's FOV settles back to its base.
        /// </summary>
        private static GrapplingPoint _grapple;
        private static bool _grappleFovTracked;
        /// <summary>
        /// Camera, player and helming flag from the previous camera update. BeginBoatZoom uses them
        /// to detect the first frame after steering stops.
        /// </summary>
        private static Player _helmPlayer;
        private static GameCamera _helmCamera;
        private static bool _wasHelming;
        private static readonly FirstPersonBody BodyView = new FirstPersonBody();
        /// <summary>
        /// Local player seen by the last camera update. A change drops grapple, roll-fade and
        /// damage-HUD state that belonged to the previous player.
        /// </summary>
        private static Player _cameraPlayer;
        private static WaterScreen _waterScreen;
        /// <summary>
        /// Delegate created once, so each pre-cull call passes the same instance instead of
        /// allocating a new delegate per frame.
        /// </summary>
        private static readonly Func<Vector3, float> SampleWaterLevel = GetWaterLevel;
        private Harmony _harmony;
        /// <summary>
        /// Setting keys read from the saved config file, passed to every migration bind. It starts
        /// empty so binding still works if reading the file fails.
        /// </summary>
        private HashSet<ConfigDefinition> _savedDefinitions;

        private void Awake()
        {
            // The empty set is assigned before the import, so the binds below still have a set to
            // pass if the import throws.
            _savedDefinitions = new HashSet<ConfigDefinition>();
            // Saving is switched off while many entries are bound, migrated and removed, then
            // switched on again and written once at the end of Awake.
            Config.SaveOnConfigSet = false;
            float? importedYawResistanceStart = null;
            // Imports values from the older plugin's config file. Import may return a yaw
            // resistance start that is applied once that entry is bound. Only IO and access errors
            // are caught and logged; any other exception leaves Awake before patches are applied.
            try
            {
                importedYawResistanceStart = ConfigMigration.Import(Config, Path.Combine(Paths.ConfigPath, ConfigMigration.LegacyGuid + ".cfg"));
                _savedDefinitions = ConfigMigration.ReadDefinitions(Config.ConfigFilePath);
            }
            catch (IOException ex)
            {
                Logger.LogWarning("Could not import previous settings: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.LogWarning("Could not import previous settings: " + ex.Message);
            }

            FirstPersonFov = BindSetting("Camera", "01 Camera and controls", "FirstPersonFOV", 85f,
                new ConfigDescription(
                    "Vertical field of view, in degrees. Higher values widen your view.\nAt 16:9, 85 vertical is about 117 degrees horizontally.",
                    new AcceptableValueRange<float>(30f, 120f)));
            ForceFirstPerson = BindSetting("Mode", "01 Camera and controls", "ForceFirstPerson", false,
                "Prevent scrolling out of first person. Off allows normal zoom.\nThe lockfirstperson and unlockfirstperson commands override this for the current session.");
            // The session lock is seeded before the change handler is attached, so the saved value
            // applies from the first frame.
            _firstPersonLocked = ForceFirstPerson.Value;
            ForceFirstPerson.SettingChanged += OnForceFirstPersonChanged;
            ForwardOffset = BindSetting("Camera", "01 Camera and controls", "EyeForwardOffset", 0.08f,
                new ConfigDescription(
                    "Move your viewpoint along your horizontal look direction, in meters. Positive moves\nforward; negative moves backward. 0.01 = 1 cm.",
                    new AcceptableValueRange<float>(-0.05f, 0.2f)));
            VerticalOffset = BindSetting("Camera", "01 Camera and controls", "EyeVerticalOffset", -0.06f,
                new ConfigDescription(
                    "Raise or lower your viewpoint, in meters. Positive raises it; negative lowers it.\n0.01 = 1 cm.",
                    new AcceptableValueRange<float>(-0.1f, 0.2f)));
            LockBodyToView = BindSetting("Camera", "04 Look limits", "LockBodyToView", true,
                "Turn your body immediately with your view in first person, even while standing still.\nOverrides BodyTurnStartAngle, BodyTurnSpeed and sideways look limits. Does not activate\nblocking or tilt your body vertically. Rolls, attached positions and vehicle controls keep normal facing.");
            LimitSidewaysLook = BindSetting("Camera", "04 Look limits", "LimitSidewaysLook", false,
                "Limit sideways free look relative to your body's facing. Off removes that limit.\nOn uses SidewaysSlowdownStart, SidewaysSlowdownRange and MaxSidewaysLook.\nIgnored while LockBodyToView is active.");
            SoftYawDegrees = BindSetting("Body Awareness", "04 Look limits", "SoftYawDegrees", 40f,
                new ConfigDescription(
                    "Sideways view angle before your body follows while standing still, in degrees.\n0 starts following immediately. Moving and swimming face the view.\nIgnored while LockBodyToView is active.",
                    new AcceptableValueRange<float>(0f, 60f)));
            BodyTurnSpeed = BindSetting("Body Awareness", "04 Look limits", "BodyTurnSpeed", 480f,
                new ConfigDescription(
                    "How quickly your body follows your view, in degrees per second. Higher values turn faster.\nIgnored while LockBodyToView is active.",
                    new AcceptableValueRange<float>(120f, 900f)));
            YawResistanceStart = BindSetting("Body Awareness", "04 Look limits", "YawResistanceStart", 85f,
                new ConfigDescription(
                    "Sideways angle from your body where looking farther starts slowing, in degrees.\nLower values start sooner; turning back stays at normal speed.\nRequires LimitSidewaysLook on; ignored while LockBodyToView is active.",
                    new AcceptableValueRange<float>(30f, 120f)));
            YawResistanceWidth = BindSetting("Body Awareness", "04 Look limits", "YawResistanceWidth", 15f,
                new ConfigDescription(
                    "Degrees over which sideways look slows to 25% speed after SidewaysSlowdownStart.\nHigher values make the slowdown gentler. Turning back stays at normal speed.\nRequires LimitSidewaysLook on; ignored while LockBodyToView is active.",
                    new AcceptableValueRange<float>(5f, 60f)));
            MaxYawDegrees = BindSetting("Body Awareness", "04 Look limits", "MaxYawDegrees", 160f,
                new ConfigDescription(
                    "Farthest sideways view angle from your body, in degrees. Higher values allow more turning.\nRequires LimitSidewaysLook on; ignored while LockBodyToView is active.",
                    new AcceptableValueRange<float>(90f, 175f)));
            // The imported value is written only after YawResistanceStart is bound, replacing
            // whatever the binding produced.
            if (importedYawResistanceStart.HasValue)
            {
                YawResistanceStart.Value = importedYawResistanceStart.Value;
            }
            PoseResidualSmoothing = BindSetting("Body Awareness", "06 Advanced", "PoseResidualSmoothing", 0.04f,
                new ConfigDescription(
                    "Smooth camera movement when your character's animated head cannot be found, in seconds.\n0 disables this fallback smoothing. Normal head tracking is unaffected.",
                    new AcceptableValueRange<float>(0f, 0.15f)));
            MovementSwayAmount = BindSetting("Body Awareness", "03 Movement", "MovementSway", 1f,
                new ConfigDescription(
                    "Side-to-side and vertical walking sway: 0 off, 0.5 gentle, 1 normal, 2 strong.\nSettles when idle, drawing a bow, attacking, swimming, rolling or attached.",
                    new AcceptableValueRange<float>(0f, 2f)));

            // The retired MaxLookDown key is bound only so its saved value can be read. Clamped to
            // 20 to 69, it becomes BodyFadeStart's default: 75 gives 69 and 10 gives 20. The old
            // entry is then removed, so the final save does not write it back.
            ConfigEntry<float> legacyMaxLookDown = Config.Bind<float>("Camera", "MaxLookDown", 20f, (ConfigDescription)null);
            float bodyFadeDefault = Mathf.Clamp(legacyMaxLookDown.Value, 20f, 69f);
            Config.Remove(legacyMaxLookDown.Definition);
            BodyFadeStart = BindSetting("Camera", "04 Look limits", "BodyFadeStart", bodyFadeDefault,
                new ConfigDescription(
                    "Angle below the horizon where your body and equipment start fading, in degrees.\nLower values fade sooner, over up to 30 degrees. Downward look also starts slowing here;\nlooking up stays at normal speed.",
                    new AcceptableValueRange<float>(20f, 69f)));
            LookDownResistanceWidth = BindSetting("Camera", "04 Look limits", "LookDownResistanceWidth", 5f,
                new ConfigDescription(
                    "Degrees over which downward look slows after BodyFadeStart. Higher values make the\nslowdown gentler. Final speed is set by LookDownSensitivity; looking up is unaffected.",
                    new AcceptableValueRange<float>(1f, 20f)));
            LookDownSensitivity = BindSetting("Camera", "04 Look limits", "LookDownSensitivity", 0.7f,
                new ConfigDescription(
                    "Downward look speed after the slowdown: 0.7 = 70% of normal speed; 1 removes the slowdown.\nLooking up keeps its normal speed.",
                    new AcceptableValueRange<float>(0.5f, 1f)));
            MaxLookUp = BindSetting("Camera", "04 Look limits", "MaxLookUp", 100f,
                new ConfigDescription(
                    "How far you can look upward from the horizon, in degrees. 90 looks straight up; higher\nvalues let you look slightly beyond vertical.",
                    new AcceptableValueRange<float>(89f, 120f)));
            FirstPersonNearClip = BindSetting("Camera", "06 Advanced", "NearClip", 0.03f,
                new ConfigDescription(
                    "How close geometry can be before it is clipped, in meters. Lower values reveal more nearby\nhands and objects. 0.01 = 1 cm. This does not control plants' close-camera hiding effect.",
                    new AcceptableValueRange<float>(0.005f, 0.2f)));
            WaterContactMargin = BindSetting("Water", "05 Water", "WaterContactMargin", 0.07f,
                new ConfigDescription(
                    "Extra distance added to the water-blur trigger, in meters. 0.07 adds 7 cm.\nLarger values start the blur sooner. Used when UnderwaterBlur is on.",
                    new AcceptableValueRange<float>(0f, 0.08f)));
            ToggleHudKey = BindSetting("HUD", "01 Camera and controls", "ToggleHudKey", new KeyboardShortcut(KeyCode.F1),
                "Key for showing or hiding the HUD. Use None to disable, or a combination such as F1 + LeftShift.\nCtrl+F1 keeps its normal mouse-capture function.");
            ShowCrosshairWithBow = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithBow", true,
                "Show the center crosshair while holding a bow. ShowBowDrawCircle controls the draw circle\nseparately. An enabled sneaking rule can also show the crosshair.");
            ShowCrosshairWithHammer = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithHammer", true,
                "Show the center crosshair while holding a hammer.");
            ShowCrosshairWithCultivator = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithCultivator", true,
                "Show the center crosshair while holding a cultivator.");
            ShowCrosshairWithHoe = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWithHoe", true,
                "Show the center crosshair while holding a hoe.");
            ShowCrosshairWhileSneaking = BindSetting("HUD", "02 Crosshair", "ShowCrosshairWhileSneaking", true,
                "Show the center crosshair while sneaking. A matching equipment rule can also show it.\nThe game's sneak indicator remains available when this is off.");
            ShowCrosshairOtherwise = BindSetting("HUD", "02 Crosshair", "ShowCrosshairOtherwise", false,
                "Show the center crosshair when you're not sneaking and no listed equipment is in your hands.\nAny enabled matching equipment or sneaking rule can show it. The bow draw circle is separate.");
            ShowBowDrawCircle = BindSetting("HUD", "02 Crosshair", "ShowBowDrawCircle", true,
                "Show the circle that tightens while drawing a bow. Independent of the center crosshair.");
            DrawnBowRoll = BindSetting("Bow", "01 Camera and controls", "DrawnBowRollDegrees", 75f,
                new ConfigDescription(
                    "Tilt the visible bow while drawing, in degrees. Positive values tilt clockwise; negative\nvalues tilt the other way; 0 removes the tilt. Aiming and arrow direction stay unchanged.",
                    new AcceptableValueRange<float>(-180f, 180f)));
            ShowPlayerShadow = BindSetting("Body", "03 Movement", "ShowPlayerShadow", true,
                "Show your complete first-person shadow, including your head and equipped helmet.\nOff hides your own character and equipment shadows.");
            // Binding and then removing the retired HideHeadlessShadow key in both its old and new
            // sections drops it from the entries, so saving no longer writes it.
            Config.Remove(Config.Bind<bool>("03 Movement", "HideHeadlessShadow", true, (ConfigDescription)null).Definition);
            Config.Remove(Config.Bind<bool>("Body Awareness", "HideHeadlessShadow", true, (ConfigDescription)null).Definition);
            UnderwaterBlur = BindSetting("Water", "05 Water", "UnderwaterBlur", true,
                "Blur and tint your view at the water surface and underwater. Off removes the entire effect,\nincluding the fade after leaving water.");
            GrapplingFovEffect = BindSetting("Camera", "01 Camera and controls", "GrapplingFovEffect", true,
                "Keep the game's temporary grappling-hook field-of-view effect in first person.\nYour configured field of view returns when the effect ends.");
            BoatHelmZoomMultiplier = BindSetting("Camera", "01 Camera and controls", "BoatHelmZoomMultiplier", 4f,
                new ConfigDescription(
                    "Maximum third-person camera distance while steering a boat, as a multiplier.\n1 keeps the normal limit; 4 allows four times the distance. Normal zoom returns when you stop steering.",
                    new AcceptableValueRange<float>(1f, 8f)));
            BlockingShieldTransparency = BindSetting("Body", "03 Movement", "BlockingShieldTransparency", 90f,
                new ConfigDescription(
                    "Equipped shield transparency while blocking, in percent. 0 keeps it solid; 90 leaves it\nfaintly visible; 100 hides it. Looking-down fade still applies.",
                    new AcceptableValueRange<float>(0f, 100f)));
            PlayerDamageText = BindSetting("HUD", "02 HUD", "PlayerDamageText", PlayerDamageTextLocation.NearHealth,
                "Where your incoming damage numbers appear in first person: NearHealth places them above\nthe health bar; World keeps their normal position. Numbers keep their normal style and fade.");
            // One save after all binds, migrations and removals writes the whole set together.
            // Later assignments save on their own because SaveOnConfigSet is back on.
            Config.SaveOnConfigSet = true;
            Config.Save();

            // Registers the console commands. The boolean arguments are left false. Only ffpov
            // supplies an options fetcher, which feeds GetSettingOptions to the console's
            // suggestions and Tab completion.
            new Terminal.ConsoleCommand(
                "ffpov",
                "List settings; ffpov <setting> explains it; ffpov <setting> <value> changes and saves it.",
                new Terminal.ConsoleEvent(HandleSettingCommand),
                false, false, false, false, false, false,
                new Terminal.ConsoleOptionsFetcher(GetSettingOptions),
                false, false, false);
            // Clears only the session lock. The saved ForceFirstPerson value is unchanged, and
            // changing that setting later reapplies it.
            new Terminal.ConsoleCommand(
                "unlockfirstperson",
                "Unlock forced first-person mode for the current game session.",
                new Terminal.ConsoleEvent(args =>
                {
                    _firstPersonLocked = false;
                    args.Context.AddString("First Person POV: first-person lock disabled.");
                }),
                false, false, false, false, false, false,
                null,
                false, false, false);
            new Terminal.ConsoleCommand(
                "lockfirstperson",
                "Force first-person mode for the current game session.",
                new Terminal.ConsoleEvent(args =>
                {
                    // Besides setting the lock, it snaps the current camera distance to the
                    // minimum, so the view is already zoomed in when the lock takes effect.
                    _firstPersonLocked = true;
                    GameCamera gameCamera = GameCamera.instance;
                    if (gameCamera != null && CameraDistanceField != null)
                    {
                        CameraDistanceField.SetValue(gameCamera, gameCamera.m_minDistance);
                    }
                    args.Context.AddString("First Person POV: first-person lock enabled.");
                }),
                false, false, false, false, false, false,
                null,
                false, false, false);

            // Patches are applied after every setting is bound because the patch methods read
            // these static entries as soon as they run.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            // Unity invokes these for every camera. The handlers filter for the gameplay camera,
            // so only the main game view is changed around its render.
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Every setting goes through ConfigMigration.Bind with both the old and the new section
        /// name and the keys read from the saved file.
        /// </summary>
        private ConfigEntry<T> BindSetting<T>(string oldSection, string section, string name, T defaultValue, ConfigDescription description)
        {
            return ConfigMigration.Bind(Config, _savedDefinitions, oldSection, section, name, defaultValue, description);
        }

        /// <summary>
        /// Overload for plain text descriptions. These entries have no acceptable-value range, so
        /// TrySetSetting accepts any parsable value of their type.
        /// </summary>
        private ConfigEntry<T> BindSetting<T>(string oldSection, string section, string name, T defaultValue, string description)
        {
            return BindSetting(oldSection, section, name, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>
        /// Enumerates every entry in the plugin's config in ConfigFile order. Every bound setting
        /// is therefore listed, found and editable from the console.
        /// </summary>
        private IEnumerable<ConfigEntryBase> PlayerSettings()
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in Config)
            {
                yield return entry.Value;
            }
        }

        /// <summary>
        /// Maps an older setting name to its current key through ConfigMigration. It then matches
        /// the key case-insensitively across all sections, returning the first match or null when
        /// nothing matches.
        /// </summary>
        private ConfigEntryBase FindSetting(string name)
        {
            name = ConfigMigration.CurrentName(name);
            foreach (ConfigEntryBase setting in PlayerSettings())
            {
                if (setting.Definition.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return setting;
                }
            }
            return null;
        }

        /// <summary>
        /// Suggestions for ffpov's first argument: the three subcommands plus every setting key,
        /// sorted case-insensitively so the console shows them alphabetically.
        /// </summary>
        private List<string> GetSettingOptions()
        {
            List<string> options = new List<string> { "camera", "help", "list" };
            foreach (ConfigEntryBase setting in PlayerSettings())
            {
                options.Add(setting.Definition.Key);
            }
            options.Sort(StringComparer.OrdinalIgnoreCase);
            return options;
        }

        /// <summary>
        /// Strips a two-digit ordering prefix and its space for display, so "04 Look limits"
        /// becomes "Look limits". Names of three characters or fewer, or without digit-digit-space
        /// at the start, pass through unchanged.
        /// </summary>
        private static string SectionTitle(string section)
        {
            if (section.Length <= 3 || !char.IsDigit(section[0]) || !char.IsDigit(section[1]) || section[2] != ' ')
            {
                return section;
            }
            return section.Substring(3);
        }

        /// <summary>
        /// Builds the accepted-input text used in help and error messages. Type checks come before
        /// the range check, so enums, booleans and shortcuts get their own wording. A float range
        /// of 30 to 120 reads "a number from 30 to 120", printed in invariant culture. A float with
        /// no range falls back to "a number".
        /// </summary>
        private static string ValueHint(ConfigEntryBase setting)
        {
            if (setting.SettingType.IsEnum)
            {
                return string.Join(" or ", Enum.GetNames(setting.SettingType));
            }
            if (setting.SettingType == typeof(bool))
            {
                return "true or false (on/off also work)";
            }
            if (setting.SettingType == typeof(KeyboardShortcut))
            {
                return "a key such as F1, a combination such as F1 + LeftShift, or None";
            }
            AcceptableValueRange<float> range = setting.Description.AcceptableValues as AcceptableValueRange<float>;
            if (range != null)
            {
                return "a number from " + range.MinValue.ToString(CultureInfo.InvariantCulture) +
                    " to " + range.MaxValue.ToString(CultureInfo.InvariantCulture);
            }
            return "a number";
        }

        /// <summary>
        /// Prints the current value, the default with its accepted input, each description line,
        /// and a ready-to-run example. For a boolean the example is the opposite of the current
        /// value, so running it toggles the setting. Other types suggest the default, except
        /// MovementSway, which suggests 1.5.
        /// </summary>
        private static void PrintSettingDetails(Terminal terminal, ConfigEntryBase setting)
        {
            terminal.AddString(setting.Definition.Key + " = " + setting.GetSerializedValue());
            terminal.AddString("Default: " + TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.SettingType) +
                "; use " + ValueHint(setting) + ".");
            foreach (string line in setting.Description.Description.Split(new[] { '\n' }, StringSplitOptions.None))
            {
                terminal.AddString(line);
            }

            string example = setting.SettingType == typeof(bool)
                ? ((bool)setting.BoxedValue ? "false" : "true")
                : TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.SettingType);
            if (setting.Definition.Key == "MovementSway")
            {
                example = "1.5";
            }
            terminal.AddString("Change and save: ffpov " + setting.Definition.Key + " " + example);
        }

        /// <summary>
        /// Sorts settings by the concatenation of section and key with ordinal comparison. The
        /// two-digit section prefixes therefore order the groups, and a bracketed header is printed
        /// each time the section changes.
        /// </summary>
        private void PrintSettingHelp(Terminal terminal)
        {
            terminal.AddString("ffpov <setting> explains a setting; ffpov <setting> <value> changes and saves it.");
            terminal.AddString("Examples: ffpov MovementSway 1.5 | ffpov ShowCrosshairWithBow off");
            terminal.AddString("Apply FOV and eye-position defaults only: ffpov camera reset");
            terminal.AddString("Type 'ffpov ' for setting suggestions; Tab completes a suggestion.");
            List<ConfigEntryBase> settings = new List<ConfigEntryBase>(PlayerSettings());
            settings.Sort((left, right) => string.Compare(
                left.Definition.Section + left.Definition.Key,
                right.Definition.Section + right.Definition.Key,
                StringComparison.Ordinal));
            string currentSection = null;
            foreach (ConfigEntryBase setting in settings)
            {
                if (currentSection != setting.Definition.Section)
                {
                    currentSection = setting.Definition.Section;
                    terminal.AddString("[" + SectionTitle(currentSection) + "]");
                }
                terminal.AddString("  " + setting.Definition.Key + " = " + setting.GetSerializedValue());
            }
        }

        /// <summary>
        /// Dispatches ffpov. No argument, a blank one, help or list prints everything, and camera
        /// goes to HandleCameraCommand. Any other first argument names a setting: with no value its
        /// details are printed, otherwise the value is parsed, saved and echoed back, or the error
        /// hint is shown.
        /// </summary>
        private void HandleSettingCommand(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2 ||
                string.IsNullOrWhiteSpace(args[1]) ||
                args[1].Equals("help", StringComparison.OrdinalIgnoreCase) ||
                args[1].Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                PrintSettingHelp(args.Context);
                return;
            }

            if (args[1].Equals("camera", StringComparison.OrdinalIgnoreCase))
            {
                HandleCameraCommand(args);
                return;
            }

            ConfigEntryBase setting = FindSetting(args[1]);
            if (setting == null)
            {
                args.Context.AddString("Unknown setting '" + args[1] + "'. Type 'ffpov ' for suggestions, or run ffpov to list settings.");
                return;
            }

            // Words after the setting name are rejoined with single spaces, so a value such as "F1
            // + LeftShift" arrives as one string.
            string input = args.Length > 2 ? string.Join(" ", args.Args, 2, args.Args.Length - 2).Trim() : "";
            if (input.Length == 0)
            {
                PrintSettingDetails(args.Context, setting);
                return;
            }

            if (!TrySetSetting(setting, input, out string error))
            {
                args.Context.AddString(error);
                return;
            }
            args.Context.AddString(setting.Definition.Key + " = " + setting.GetSerializedValue() + " (saved)");
        }

        /// <summary>
        /// Accepts exactly "ffpov camera" or "ffpov camera reset", case-insensitive. Any other
        /// argument count prints usage. Reset writes only the FOV and both eye offsets back to
        /// their defaults and leaves every other setting alone.
        /// </summary>
        private void HandleCameraCommand(Terminal.ConsoleEventArgs args)
        {
            bool reset = args.Length == 3 && args[2].Equals("reset", StringComparison.OrdinalIgnoreCase);
            if (args.Length != 2 && !reset)
            {
                args.Context.AddString("Use ffpov camera to view settings, or ffpov camera reset to apply FOV and eye-position defaults.");
                return;
            }

            if (reset)
            {
                FirstPersonFov.Value = (float)FirstPersonFov.DefaultValue;
                ForwardOffset.Value = (float)ForwardOffset.DefaultValue;
                VerticalOffset.Value = (float)VerticalOffset.DefaultValue;
                // After Awake, saving on set is on, so each assignment above has already saved.
                // This explicit save matters only when that flag is off.
                if (!Config.SaveOnConfigSet)
                {
                    Config.Save();
                }
            }

            args.Context.AddString("Camera: FOV " + FirstPersonFov.GetSerializedValue() +
                " vertical; forward " + ForwardOffset.GetSerializedValue() +
                " m; height " + VerticalOffset.GetSerializedValue() + " m" +
                (reset ? " (saved)" : ""));
            if (!reset)
            {
                args.Context.AddString("Apply FOV and eye-position defaults only: ffpov camera reset");
            }
        }

        /// <summary>
        /// Parses the text by the setting's type, checks it against any acceptable-value range,
        /// then assigns it. The error message is built first, so every failure returns the same
        /// hint. An unsupported type fails without changing anything.
        /// </summary>
        private bool TrySetSetting(ConfigEntryBase setting, string input, out string error)
        {
            error = setting.Definition.Key + ": use " + ValueHint(setting) + ".";
            object value;
            if (setting.SettingType == typeof(float))
            {
                // Invariant culture makes "1.5" parse on every system locale, while "1,5" is
                // refused. NaN and infinities are rejected because they parse successfully but are
                // no usable value.
                if (!float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ||
                    float.IsNaN(number) ||
                    float.IsInfinity(number))
                {
                    return false;
                }
                value = number;
            }
            else if (setting.SettingType == typeof(bool))
            {
                // "on" and "off" are mapped to the words bool.TryParse understands. Its own "true"
                // and "false" still work in any letter case.
                if (input.Equals("on", StringComparison.OrdinalIgnoreCase))
                {
                    input = "true";
                }
                else if (input.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    input = "false";
                }
                if (!bool.TryParse(input, out bool flag))
                {
                    return false;
                }
                value = flag;
            }
            else if (setting.SettingType.IsEnum)
            {
                try
                {
                    // Enum.Parse also accepts numeric strings, so IsDefined is needed to reject a
                    // number that names no member, such as "42".
                    value = Enum.Parse(setting.SettingType, input, true);
                }
                catch (ArgumentException)
                {
                    return false;
                }
                if (!Enum.IsDefined(setting.SettingType, value))
                {
                    return false;
                }
            }
            else if (setting.SettingType == typeof(KeyboardShortcut))
            {
                // Deserialize yields no main key for text it cannot read. That result is accepted
                // only when the user literally typed None, which clears the shortcut.
                KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(input);
                if (shortcut.MainKey == KeyCode.None && !input.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                value = shortcut;
            }
            else
            {
                return false;
            }

            // The range is checked after parsing and refuses rather than clamps: 200 for
            // FirstPersonFOV, whose range is 30 to 120, returns the error and leaves the old
            // value.
            AcceptableValueBase acceptableValues = setting.Description.AcceptableValues;
            if (acceptableValues != null && !acceptableValues.IsValid(value))
            {
                return false;
            }

            setting.BoxedValue = value;
            // The lock is refreshed explicitly after the assignment. If the entry's SettingChanged
            // event also runs the handler, it only copies the same value again.
            if (ReferenceEquals(setting, ForceFirstPerson))
            {
                OnForceFirstPersonChanged(null, EventArgs.Empty);
            }
            if (!Config.SaveOnConfigSet)
            {
                Config.Save();
            }
            return true;
        }

        /// <summary>
        /// Copies the saved setting into the session lock, replacing any earlier lockfirstperson or
        /// unlockfirstperson choice.
        /// </summary>
        private static void OnForceFirstPersonChanged(object sender, EventArgs args)
        {
            _firstPersonLocked = ForceFirstPerson.Value;
        }

        /// <summary>
        /// Undoes everything Awake and the patches set up: events are unsubscribed, the water
        /// component is destroyed, and bow, crosshair, head, eye anchor, pickables, character
        /// visibility and beyond-vertical pitch are restored. Shared state is cleared, and finally
        /// every patch made under this plugin's Harmony id is removed.
        /// </summary>
        private void OnDestroy()
        {
            if (ForceFirstPerson != null)
            {
                ForceFirstPerson.SettingChanged -= OnForceFirstPersonChanged;
            }
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPostRender -= OnCameraPostRender;
            if (_waterScreen != null)
            {
                Destroy(_waterScreen);
            }
            _waterScreen = null;
            ResetBowVisual();
            RestoreCrosshairGraphics();
            RestoreHead();
            ResetStableAnchor();
            PickableVisibility.Cleanup();
            RestoreFirstPersonVisibility();
            RestoreVanillaPitch(Player.m_localPlayer);
            GameCamera gameCamera = GameCamera.instance;
            // FOV and near clip are restored only when FOV was written here; otherwise the camera
            // keeps whatever the game set.
            if (_fovOverridden && gameCamera != null)
            {
                RestoreVanillaFov(gameCamera);
                RestoreFreeFlyNearClip(gameCamera);
            }
            _grapple = null;
            _grappleFovTracked = false;
            _helmPlayer = null;
            _helmCamera = null;
            _wasHelming = false;
            _cameraPlayer = null;
            _fovOverridden = false;
            _firstPersonFrame = false;
            _wasFirstPerson = false;
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// First person is never used without a player, in free fly, or while the player is dead,
        /// in the intro, in a cutscene or teleporting.
        /// </summary>
        private static bool CanUseFirstPerson(Player player)
        {
            if (player == null || GameCamera.InFreeFly())
            {
                return false;
            }
            return !player.IsDead() && !player.InIntro() && !player.InCutscene() && !player.IsTeleporting();
        }

        /// <summary>
        /// Applies when first person is allowed and either the session lock is on or the zoom is at
        /// the minimum within 0.001. With a minimum of 1, a distance of 1.0005 still counts, while
        /// 1.01 does not.
        /// </summary>
        private static bool ShouldUseFirstPerson(Player player, float distance, float minDistance)
        {
            return CanUseFirstPerson(player) && (_firstPersonLocked || distance <= minDistance + Tolerance);
        }

        /// <summary>
        /// Body yaw control is limited to first person while not attached, not steering through a
        /// doodad controller and not rolling. Those states keep the game's own facing.
        /// </summary>
        private static bool ShouldApplyBodyYawController(Player player)
        {
            return player != null &&
                IsFirstPersonRequested(player) &&
                !player.IsAttached() &&
                player.GetDoodadController() == null &&
                !player.InDodge();
        }

        private static bool ShouldLockBodyToView(Player player)
        {
            return LockBodyToView.Value && ShouldApplyBodyYawController(player);
        }

        /// <summary>
        /// Rebuilds look yaw, eye rotation and look direction from the stored yaw and pitch. With
        /// the body locked, the body first snaps to the look yaw. Otherwise, with sideways limiting
        /// on, a look farther than MaxYawDegrees from the body is pulled back: body 0, look 170 and
        /// limit 160 give a look of 160. The look direction is then read from the rebuilt eye.
        /// </summary>
        private static void ApplyFirstPersonLookConstraints(Player player)
        {
            if (player == null || LookYawField == null || LookDirField == null || LookPitchField == null)
            {
                return;
            }

            Quaternion lookYaw = (Quaternion)LookYawField.GetValue(player);
            float cameraYaw = lookYaw.eulerAngles.y;
            bool lockBody = ShouldLockBodyToView(player);
            if (lockBody)
            {
                player.transform.rotation = lookYaw;
            }

            float bodyYaw = player.transform.eulerAngles.y;
            float delta = Mathf.DeltaAngle(bodyYaw, cameraYaw);
            float clampedDelta = Mathf.Clamp(delta, -MaxYawDegrees.Value, MaxYawDegrees.Value);
            // The clamp is written only when it moves the yaw by more than 0.001 degrees, so looks
            // already inside the limit keep their exact yaw.
            if (!lockBody && LimitSidewaysLook.Value && Mathf.Abs(Mathf.DeltaAngle(delta, clampedDelta)) > Tolerance)
            {
                cameraYaw = bodyYaw + clampedDelta;
            }

            float pitch = (float)LookPitchField.GetValue(player);
            Quaternion constrainedYaw = Quaternion.Euler(0f, cameraYaw, 0f);
            LookYawField.SetValue(player, constrainedYaw);
            player.m_eye.rotation = constrainedYaw * Quaternion.Euler(pitch, 0f, 0f);
            LookDirField.SetValue(player, player.m_eye.forward);
        }

        /// <summary>
        /// First person allows pitch below -89, which looks past straight up as far as MaxLookUp
        /// allows. Outside first person this pulls it back to -89 and rebuilds the eye and look
        /// direction, so -95 becomes -89. Pitches at or above -89 are left untouched.
        /// </summary>
        private static void RestoreVanillaPitch(Player player)
        {
            if (player == null || LookPitchField == null || LookDirField == null || LookYawField == null)
            {
                return;
            }
            if ((float)LookPitchField.GetValue(player) >= -89f)
            {
                return;
            }

            LookPitchField.SetValue(player, -89f);
            player.m_eye.rotation = (Quaternion)LookYawField.GetValue(player) * Quaternion.Euler(-89f, 0f, 0f);
            LookDirField.SetValue(player, player.m_eye.forward);
        }

        /// <summary>
        /// Forgets the cached anchor key, so the next EnsureStableAnchor call reinitialises the eye
        /// anchor, and also resets eye smoothing and sway.
        /// </summary>
        private static void ResetStableAnchor()
        {
            _anchorPlayer = null;
            _anchorVisualRoot = null;
            _anchorEye = null;
            _anchorHead = null;
            _anchorInitialized = false;
            ResetPoseResidual();
        }

        private static void ResetPoseResidual()
        {
            StableEye.ResetMotion();
            LocomotionSway.Reset();
        }

        /// <summary>
        /// Postures treated alike by the eye anchor and by walking sway. Swimming counts only while
        /// the player is off the ground.
        /// </summary>
        private static bool IsLowPosture(Player player)
        {
            return (player.IsSwimming() && !player.IsOnGround()) ||
                player.IsCrouching() ||
                player.IsAttached() ||
                player.IsSitting() ||
                player.InBed() ||
                player.InDodge() ||
                player.InEmote();
        }

        /// <summary>
        /// Returns true when an anchor exists, reinitialising StableEye only when the player,
        /// visual root, eye or head changed. Eye, visual root and head are captured in the player's
        /// local space, and a reference head from the body model replaces the live head when one is
        /// found. The last two arguments are true when a reference head was found or the player is
        /// upright and not attacking, and when no reference head was found while speed exceeds
        /// 0.25.
        /// </summary>
        private static bool EnsureStableAnchor(Player player)
        {
            if (player == null || player.m_eye == null)
            {
                ResetStableAnchor();
                return false;
            }

            // The visual child is used as the root when it can be read; otherwise the player's own
            // transform stands in.
            Transform visualRoot = player.transform;
            if (VisualField != null)
            {
                GameObject visual = VisualField.GetValue(player) as GameObject;
                if (visual != null)
                {
                    visualRoot = visual.transform;
                }
            }

            Transform head = HeadField != null ? HeadField.GetValue(player) as Transform : null;
            if (_anchorInitialized &&
                _anchorPlayer == player &&
                _anchorVisualRoot == visualRoot &&
                _anchorEye == player.m_eye &&
                _anchorHead == head)
            {
                return true;
            }

            _anchorPlayer = player;
            _anchorVisualRoot = visualRoot;
            _anchorEye = player.m_eye;
            _anchorHead = head;

            Transform root = player.transform;
            Vector3 eyeLocal = root.InverseTransformPoint(player.m_eye.position);
            Vector3 headLocal = head != null ? root.InverseTransformPoint(head.position) : Vector3.zero;
            VisEquipment equipment = player.GetComponentInChildren<VisEquipment>(true);
            SkinnedMeshRenderer bodyModel = equipment != null && BodyModelField != null
                ? BodyModelField.GetValue(equipment) as SkinnedMeshRenderer
                : null;
            bool hasReferenceHead = EyeAnchor.TryGetReferenceHead(root, head, bodyModel, out Vector3 referenceHead);
            StableEye.Initialize(
                eyeLocal,
                root.InverseTransformPoint(visualRoot.position),
                hasReferenceHead ? referenceHead : headLocal,
                head != null,
                hasReferenceHead || (!IsLowPosture(player) && !player.InAttack()),
                !hasReferenceHead && player.GetVelocity().magnitude > 0.25f);
            LocomotionSway.Reset();
            _anchorInitialized = true;
            return true;
        }

        /// <summary>
        /// Builds the camera's world position. Without an anchor it returns the raw eye position,
        /// or the origin with no player. Otherwise StableEye gets the current eye, visual root and
        /// head in player-local space, the posture, a standing-still flag (speed below 0.1) and the
        /// smoothing time. Walking sway and the vertical offset are added in local space, then the
        /// forward offset along the horizontal look yaw in world space.
        /// </summary>
        private static Vector3 EvaluateStableEye(Player player, float dt)
        {
            if (!EnsureStableAnchor(player))
            {
                if (player == null || player.m_eye == null)
                {
                    return Vector3.zero;
                }
                return player.m_eye.position;
            }

            Transform root = player.transform;
            Vector3 visualLocal = root.InverseTransformPoint(_anchorVisualRoot.position);
            Vector3 eyeLocal = root.InverseTransformPoint(player.m_eye.position);
            bool lowPosture = IsLowPosture(player);
            Vector3 velocity = player.GetVelocity();
            Vector3 headLocal = _anchorHead != null ? root.InverseTransformPoint(_anchorHead.position) : Vector3.zero;
            Vector3 eye = StableEye.Evaluate(
                eyeLocal,
                visualLocal,
                headLocal,
                _anchorHead != null,
                !lowPosture && !player.InAttack(),
                velocity.magnitude < 0.1f,
                dt,
                PoseResidualSmoothing.Value);

            Vector3 moveDirection = MoveDirField != null ? (Vector3)MoveDirField.GetValue(player) : Vector3.zero;
            // Sway counts as walking only when the player is grounded, not swimming, upright, not
            // attacking or drawing a bow, and has move input with a squared length above 0.01,
            // which means a length above 0.1.
            bool walking = player.IsOnGround() &&
                !player.IsSwimming() &&
                !lowPosture &&
                !player.InAttack() &&
                !player.IsDrawingBow() &&
                moveDirection.sqrMagnitude > 0.01f;
            // Only horizontal velocity feeds the sway, so jumping or falling adds nothing to its
            // speed.
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            eye += LocomotionSway.Update(dt, horizontalSpeed, walking, MovementSwayAmount.Value) +
                new Vector3(0f, VerticalOffset.Value, 0f);

            Quaternion lookYaw = LookYawField != null
                ? (Quaternion)LookYawField.GetValue(player)
                : Quaternion.Euler(0f, root.eulerAngles.y, 0f);
            // The forward offset is added after the local-to-world transform and follows the look
            // yaw, not the body, so the eye moves with where the player looks.
            return root.TransformPoint(eye) + CameraFeatures.EyeForward(lookYaw, ForwardOffset.Value);
        }

        /// <summary>
        /// Returns the transform of an equipment instance stored in a VisEquipment field, or null
        /// when the equipment, the field or the instance is missing.
        /// </summary>
        private static Transform EquipmentRoot(VisEquipment vis, FieldInfo field)
        {
            GameObject instance = vis != null && field != null ? field.GetValue(vis) as GameObject : null;
            return instance != null ? instance.transform : null;
        }

        /// <summary>
        /// Passes the head, helmet, hair and beard instance roots to BodyView together with the
        /// shadow setting. It runs both after the camera update and again in pre-cull, after
        /// earlier restores.
        /// </summary>
        private static void ApplyHeadHide(Player player)
        {
            if (player == null)
            {
                return;
            }

            VisEquipment equipment = player.GetComponentInChildren<VisEquipment>(true);
            BodyView.Apply(
                player.transform,
                HeadField != null ? HeadField.GetValue(player) as Transform : null,
                EquipmentRoot(equipment, HelmetItemInstanceField),
                EquipmentRoot(equipment, HairItemInstanceField),
                EquipmentRoot(equipment, BeardItemInstanceField),
                ShowPlayerShadow.Value);
        }

        private static void RestoreHead()
        {
            BodyView.Restore();
        }

        /// <summary>
        /// Undoes only the pose applied for the current render. ResetBowVisual also forgets the
        /// tracked bow and its smoothed roll and weight.
        /// </summary>
        private static void RestoreBowVisual()
        {
            DrawnBowPose.Restore();
        }

        private static void ResetBowVisual()
        {
            _bowVisual = null;
            _bowRollAngle = 0f;
            _bowPoseWeight = 0f;
            DrawnBowPose.Reset();
        }

        /// <summary>
        /// Returns the visible instance of the current weapon only when its attack uses bow draw.
        /// The hand is found by comparing the weapon object with the right, then the left, equipped
        /// item. A weapon held in neither field gives null.
        /// </summary>
        private static Transform GetEquippedBowVisual(Player player)
        {
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw)
            {
                return null;
            }

            VisEquipment equipment = player.GetComponentInChildren<VisEquipment>(true);
            if (equipment == null)
            {
                return null;
            }

            FieldInfo instanceField = null;
            if (RightEquippedItemField != null && ReferenceEquals(RightEquippedItemField.GetValue(player), weapon))
            {
                instanceField = RightItemInstanceField;
            }
            else if (LeftEquippedItemField != null && ReferenceEquals(LeftEquippedItemField.GetValue(player), weapon))
            {
                instanceField = LeftItemInstanceField;
            }

            GameObject instance = instanceField != null ? instanceField.GetValue(equipment) as GameObject : null;
            return instance != null ? instance.transform : null;
        }

        /// <summary>
        /// When the visible bow changes, all smoothed state resets, and the pose is configured from
        /// shoulder and hand bones only if the bow sits under one of the hand transforms. Each
        /// frame, weight and roll then ease exponentially in unscaled time: 0.08 s while drawing,
        /// 0.18 s on release. At 60 fps a drawing frame moves about 19% of the remaining gap, and a
        /// releasing frame about 9%.
        /// </summary>
        private static void UpdateBowVisual(Player player)
        {
            Transform bow = GetEquippedBowVisual(player);
            if (bow != _bowVisual)
            {
                ResetBowVisual();
                _bowVisual = bow;
                if (bow != null)
                {
                    VisEquipment equipment = player.GetComponentInChildren<VisEquipment>(true);
                    CharacterAnimEvent animEvent = player.GetComponentInChildren<CharacterAnimEvent>(true);
                    Transform leftHand = equipment != null && LeftHandField != null ? LeftHandField.GetValue(equipment) as Transform : null;
                    Transform rightHand = equipment != null && RightHandField != null ? RightHandField.GetValue(equipment) as Transform : null;
                    SkinnedMeshRenderer bodyModel = equipment != null && BodyModelField != null
                        ? BodyModelField.GetValue(equipment) as SkinnedMeshRenderer
                        : null;
                    if (animEvent != null && leftHand != null && rightHand != null &&
                        (bow.IsChildOf(leftHand) || bow.IsChildOf(rightHand)))
                    {
                        DrawnBowPose.Configure(
                            LeftShoulderField != null ? LeftShoulderField.GetValue(animEvent) as Transform : null,
                            RightShoulderField != null ? RightShoulderField.GetValue(animEvent) as Transform : null,
                            BowPose.FindHandBone(leftHand, bodyModel),
                            BowPose.FindHandBone(rightHand, bodyModel),
                            bow.IsChildOf(leftHand),
                            player.transform);
                    }
                }
            }

            if (_bowVisual == null)
            {
                return;
            }

            bool drawing = player.IsDrawingBow();
            float targetRoll = drawing ? DrawnBowRoll.Value : 0f;
            float poseBlend = 1f - Mathf.Exp(-Time.unscaledDeltaTime / (drawing ? 0.08f : 0.18f));
            _bowPoseWeight = Mathf.Lerp(_bowPoseWeight, drawing ? 1f : 0f, poseBlend);
            // Snapping small weights to zero lets a release end at exactly zero instead of
            // approaching it forever.
            if (!drawing && _bowPoseWeight < Tolerance)
            {
                _bowPoseWeight = 0f;
            }

            // The faster time applies whenever the roll target is nonzero. With a roll setting of
            // 0, drawing uses the slower 0.18 s time as well.
            float rollTime = Mathf.Abs(targetRoll) > 0.01f ? 0.08f : 0.18f;
            float rollBlend = 1f - Mathf.Exp(-Time.unscaledDeltaTime / rollTime);
            _bowRollAngle = Mathf.Lerp(_bowRollAngle, targetRoll, rollBlend);
            // The roll is snapped to zero only when the target is zero and it is within 0.05
            // degrees, so a configured tilt is never cut short.
            if (Mathf.Abs(_bowRollAngle) < 0.05f && targetRoll == 0f)
            {
                _bowRollAngle = 0f;
            }
        }

        /// <summary>
        /// Only the Camera component on the GameCamera counts. Every other camera Unity renders
        /// gets no first-person changes.
        /// </summary>
        private static bool IsGameplayCamera(Camera camera)
        {
            GameCamera gameCamera = GameCamera.instance;
            return gameCamera != null && camera == gameCamera.GetComponent<Camera>();
        }

        /// <summary>
        /// A new player resets the roll fade and jumps straight to the target opacity instead of
        /// fading from a stale value. After that, LookMath.FollowOpacity eases toward the
        /// pitch-based target each frame in unscaled time.
        /// </summary>
        private static void UpdateBodyOpacity(Player player)
        {
            if (_fadePlayer != player)
            {
                RollFade.Reset();
            }
            _rollFaded = RollFade.Update(player.InDodge(), Time.time);
            float targetOpacity = LookMath.BodyOpacity((float)LookPitchField.GetValue(player), BodyFadeStart.Value);
            if (_fadePlayer != player)
            {
                _fadePlayer = player;
                _bodyOpacity = targetOpacity;
                return;
            }
            _bodyOpacity = LookMath.FollowOpacity(_bodyOpacity, targetOpacity, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Held items use the look-down opacity, adjusted per hand by ShieldOpacity when that hand
        /// blocks with a shield and transparency is above zero. Only the body's opacity also takes
        /// the roll fade into account.
        /// </summary>
        private static void ApplyBodyFade(Camera camera, Player player)
        {
            if (player == null)
            {
                return;
            }

            VisEquipment equipment = player.GetComponentInChildren<VisEquipment>(true);
            GameObject leftItem = equipment != null && LeftItemInstanceField != null ? LeftItemInstanceField.GetValue(equipment) as GameObject : null;
            GameObject rightItem = equipment != null && RightItemInstanceField != null ? RightItemInstanceField.GetValue(equipment) as GameObject : null;
            bool blocking = player.IsBlocking();
            ItemDrop.ItemData leftEquipped = LeftEquippedItemField != null ? LeftEquippedItemField.GetValue(player) as ItemDrop.ItemData : null;
            ItemDrop.ItemData rightEquipped = RightEquippedItemField != null ? RightEquippedItemField.GetValue(player) as ItemDrop.ItemData : null;
            float opacity = _bodyOpacity;
            bool leftShieldBlocking = blocking && IsShield(leftEquipped) && BlockingShieldTransparency.Value > 0f;
            bool rightShieldBlocking = blocking && IsShield(rightEquipped) && BlockingShieldTransparency.Value > 0f;
            float leftOpacity = CameraFeatures.ShieldOpacity(opacity, BlockingShieldTransparency.Value, leftShieldBlocking);
            float rightOpacity = CameraFeatures.ShieldOpacity(opacity, BlockingShieldTransparency.Value, rightShieldBlocking);
            BodyFade.Apply(
                camera,
                GetLodGroup(player),
                leftItem != null ? leftItem.transform : null,
                rightItem != null ? rightItem.transform : null,
                CameraFeatures.RollOpacity(opacity, _rollFaded),
                leftOpacity,
                rightOpacity,
                leftShieldBlocking,
                rightShieldBlocking);
        }

        private static bool IsShield(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        private static void RestoreBodyFade()
        {
            BodyFade.Restore();
        }

        /// <summary>
        /// Runs for every camera before culling. For the gameplay camera it first manages the water
        /// component: one left on another camera object is destroyed, a new one is added only when
        /// blur is allowed, and an existing one is updated every frame, with infinite clearance
        /// when blur is not allowed. In a first-person frame outside free fly, head hiding, body
        /// fade and the bow pose are then applied for this render only.
        /// </summary>
        private static void OnCameraPreCull(Camera camera)
        {
            if (IsGameplayCamera(camera))
            {
                bool waterAllowed = WaterScreenAllowed(camera);
                if (_waterScreen != null && _waterScreen.gameObject != camera.gameObject)
                {
                    _waterScreen.Reset();
                    Destroy(_waterScreen);
                    _waterScreen = null;
                }
                if (_waterScreen == null && waterAllowed)
                {
                    _waterScreen = camera.gameObject.AddComponent<WaterScreen>();
                }
                if (_waterScreen != null)
                {
                    _waterScreen.UpdateWater(
                        waterAllowed,
                        waterAllowed ? WaterContact.SampleClearance(camera, SampleWaterLevel) : float.PositiveInfinity,
                        WaterContactMargin.Value);
                }
            }

            if (!IsGameplayCamera(camera) || !_firstPersonFrame || GameCamera.InFreeFly())
            {
                return;
            }

            ApplyHeadHide(Player.m_localPlayer);
            ApplyBodyFade(camera, Player.m_localPlayer);
            // The bow is restored first, so each Apply starts from the unposed bow.
            RestoreBowVisual();
            if (_bowVisual == null)
            {
                return;
            }
            DrawnBowPose.Apply(camera.transform.forward, _bowPoseWeight, _bowRollAngle);
        }

        /// <summary>
        /// Samples the water level at a point, with 1 as the second argument, for WaterContact to
        /// compare against the camera.
        /// </summary>
        private static float GetWaterLevel(Vector3 point)
        {
            return Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
        }

        /// <summary>
        /// The water screen is allowed only with blur on, on the gameplay camera, in a first-person
        /// frame where first person may be used, and outside free fly.
        /// </summary>
        internal static bool WaterScreenAllowed(Camera camera)
        {
            return UnderwaterBlur.Value &&
                IsGameplayCamera(camera) &&
                _firstPersonFrame &&
                CanUseFirstPerson(Player.m_localPlayer) &&
                !GameCamera.InFreeFly();
        }

        /// <summary>
        /// Undoes the pre-cull changes right after the gameplay camera renders, so game logic
        /// between frames and other cameras see the unchanged character and bow.
        /// </summary>
        private static void OnCameraPostRender(Camera camera)
        {
            if (IsGameplayCamera(camera))
            {
                RestoreBowVisual();
                RestoreBodyFade();
                RestoreHead();
            }
        }

        private static LODGroup GetLodGroup(Player player)
        {
            if (player == null || LodGroupField == null)
            {
                return null;
            }
            return LodGroupField.GetValue(player) as LODGroup;
        }

        /// <summary>
        /// Decides from the camera's current zoom distance, not from _firstPersonFrame, so input
        /// and rotation patches that run before this frame's camera update already see the request.
        /// Without a game camera or the distance field it returns false.
        /// </summary>
        private static bool IsFirstPersonRequested(Player player)
        {
            GameCamera gameCamera = GameCamera.instance;
            if (gameCamera == null || CameraDistanceField == null)
            {
                return false;
            }
            float distance = (float)CameraDistanceField.GetValue(gameCamera);
            return ShouldUseFirstPerson(player, distance, gameCamera.m_minDistance);
        }

        /// <summary>
        /// Replaces Character.SetVisible for the local player in first person. It forces the
        /// LOD-visible flag, turns off cross-fading and fade mode, and resets the LOD reference
        /// point to the character's original local reference. Original LOD settings are captured
        /// once; if the group changed, the old one is restored before the new one is captured.
        /// </summary>
        private static void ApplyFirstPersonVisibility(Player player)
        {
            if (player == null || LodVisibleField == null || OriginalLocalRefField == null)
            {
                return;
            }

            LODGroup lodGroup = GetLodGroup(player);
            if (lodGroup == null)
            {
                return;
            }

            if (_lodSettingsOverridden && _firstPersonLodGroup != lodGroup)
            {
                RestoreFirstPersonVisibility();
            }
            if (!_lodSettingsOverridden)
            {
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
        /// Clears fade, roll, damage-HUD and body-view state and writes back the captured LOD
        /// settings. It is safe to call repeatedly, because the LOD restore runs only while an
        /// override is recorded.
        /// </summary>
        private static void RestoreFirstPersonVisibility()
        {
            BodyFade.Cleanup();
            _fadePlayer = null;
            _bodyOpacity = 1f;
            _rollFaded = false;
            RollFade.Reset();
            PlayerDamageHud.Restore();
            BodyView.Cleanup();
            if (_lodSettingsOverridden && _firstPersonLodGroup != null)
            {
                _firstPersonLodGroup.fadeMode = _originalFadeMode;
                _firstPersonLodGroup.animateCrossFading = _originalAnimateCrossFading;
            }
            _lodSettingsOverridden = false;
            _firstPersonLodGroup = null;
        }

        /// <summary>
        /// Main and sky cameras get the same FOV, so the sky stays aligned with the world.
        /// </summary>
        private static void ApplyFirstPersonFov(GameCamera gameCamera)
        {
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null)
            {
                camera.fieldOfView = EvaluateFirstPersonFov(gameCamera);
            }
            if (gameCamera.m_skyCamera != null)
            {
                gameCamera.m_skyCamera.fieldOfView = EvaluateFirstPersonFov(gameCamera);
            }
            _fovOverridden = true;
        }

        /// <summary>
        /// The base FOV is the game's unmodified value, with m_fov as the fallback. Once the
        /// grapple is deactivated and the game's FOV is within 0.001 of its base, tracking ends and
        /// the configured FOV alone is used again. While tracking lasts and the grapple setting is
        /// on, CameraFeatures.Fov is told to take the grapple effect into account.
        /// </summary>
        private static float EvaluateFirstPersonFov(GameCamera camera)
        {
            float baseFov = CameraFovBaseField != null ? (float)CameraFovBaseField.GetValue(camera) : camera.m_fov;
            if (_grapple == null && Mathf.Abs(camera.m_fov - baseFov) < Tolerance)
            {
                _grappleFovTracked = false;
            }
            return CameraFeatures.Fov(FirstPersonFov.Value, camera.m_fov, baseFov, GrapplingFovEffect.Value && _grappleFovTracked);
        }

        /// <summary>
        /// Writes the game's own FOV back to the main and sky cameras.
        /// </summary>
        private static void RestoreVanillaFov(GameCamera gameCamera)
        {
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null)
            {
                camera.fieldOfView = gameCamera.m_fov;
            }
            if (gameCamera.m_skyCamera != null)
            {
                gameCamera.m_skyCamera.fieldOfView = gameCamera.m_fov;
            }
        }

        private static void ApplyFirstPersonNearClip(GameCamera gameCamera)
        {
            if (gameCamera == null)
            {
                return;
            }
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null)
            {
                camera.nearClipPlane = FirstPersonNearClip.Value;
            }
        }

        /// <summary>
        /// Writes the camera's maximum near clip back, undoing the small first-person near clip.
        /// </summary>
        private static void RestoreFreeFlyNearClip(GameCamera gameCamera)
        {
            if (gameCamera == null)
            {
                return;
            }
            Camera camera = gameCamera.GetComponent<Camera>();
            if (camera != null)
            {
                camera.nearClipPlane = gameCamera.m_nearClipPlaneMax;
            }
        }

        /// <summary>
        /// Runs before each camera update. While the local player steers a ship, the boat distance
        /// limit is raised to the multiplied value for this update, and the current distance is
        /// clamped to it. On the first update after steering stops, with the same camera and
        /// player, the distance is clamped to the normal maximum so the zoomed-out view does not
        /// persist. Returns what RestoreBoatZoom needs.
        /// </summary>
        private static BoatZoomState BeginBoatZoom(GameCamera camera)
        {
            Player player = Player.m_localPlayer;
            bool helming = player != null &&
                !player.IsDead() &&
                !player.IsTeleporting() &&
                !GameCamera.InFreeFly() &&
                player.GetControlledShip() != null;

            if (_helmCamera == camera && _helmPlayer == player && _wasHelming && !helming && CameraDistanceField != null)
            {
                float distance = (float)CameraDistanceField.GetValue(camera);
                CameraDistanceField.SetValue(camera, Mathf.Min(distance, camera.m_maxDistance));
            }

            _helmCamera = camera;
            _helmPlayer = player;
            _wasHelming = helming;

            BoatZoomState state = new BoatZoomState
            {
                Original = camera.m_maxDistanceBoat,
                Active = helming
            };
            state.Applied = CameraFeatures.HelmLimit(state.Original, BoatHelmZoomMultiplier.Value);
            if (state.Active)
            {
                camera.m_maxDistanceBoat = state.Applied;
                if (CameraDistanceField != null && (float)CameraDistanceField.GetValue(camera) > state.Applied)
                {
                    CameraDistanceField.SetValue(camera, state.Applied);
                }
            }
            return state;
        }

        /// <summary>
        /// Puts the original limit back only if the field still holds the value written here, so a
        /// change made by other code during the update is kept.
        /// </summary>
        private static void RestoreBoatZoom(GameCamera camera, BoatZoomState state)
        {
            if (state.Active && camera != null && camera.m_maxDistanceBoat == state.Applied)
            {
                camera.m_maxDistanceBoat = state.Original;
            }
        }

        /// <summary>
        /// Damage numbers move near the health bar only in a first-person frame where first person
        /// may be used and the setting asks for it.
        /// </summary>
        internal static bool DamageHudAllowed =>
            _firstPersonFrame &&
            CanUseFirstPerson(Player.m_localPlayer) &&
            PlayerDamageText.Value == PlayerDamageTextLocation.NearHealth;

        /// <summary>
        /// Bow types and bow-draw attacks are matched first, then exact shared-name tokens for the
        /// three tools. Any other item, or none, has no rule and returns null.
        /// </summary>
        private static ConfigEntry<bool> CrosshairSettingForItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return null;
            }
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                (item.m_shared.m_attack != null && item.m_shared.m_attack.m_bowDraw))
            {
                return ShowCrosshairWithBow;
            }
            switch (item.m_shared.m_name)
            {
                case "$item_hammer":
                    return ShowCrosshairWithHammer;
                case "$item_cultivator":
                    return ShowCrosshairWithCultivator;
                case "$item_hoe":
                    return ShowCrosshairWithHoe;
                default:
                    return null;
            }
        }

        /// <summary>
        /// When not sneaking and neither hand has a rule, ShowCrosshairOtherwise decides alone.
        /// Otherwise any enabled applicable rule shows it: sneaking with a bow, with the sneak rule
        /// off and the bow rule on, shows it. A hammer with its rule off while not sneaking hides
        /// it, even with ShowCrosshairOtherwise on.
        /// </summary>
        private static bool ShouldShowCrosshair(Player player)
        {
            bool sneaking = player.IsSneaking();
            ConfigEntry<bool> rightSetting = CrosshairSettingForItem(RightEquippedItemField.GetValue(player) as ItemDrop.ItemData);
            ConfigEntry<bool> leftSetting = CrosshairSettingForItem(LeftEquippedItemField.GetValue(player) as ItemDrop.ItemData);
            if (!sneaking && rightSetting == null && leftSetting == null)
            {
                return ShowCrosshairOtherwise.Value;
            }
            return (sneaking && ShowCrosshairWhileSneaking.Value) ||
                (rightSetting != null && rightSetting.Value) ||
                (leftSetting != null && leftSetting.Value);
        }

        private static void RestoreCrosshairGraphics()
        {
            foreach (KeyValuePair<UnityEngine.UI.Graphic, bool> entry in CrosshairGraphicStates)
            {
                if (entry.Key != null)
                {
                    entry.Key.enabled = entry.Value;
                }
            }
            CrosshairGraphicStates.Clear();
        }

        /// <summary>
        /// The original state is recorded only the first time, so hiding the same graphic twice
        /// before a restore does not store false as its original state.
        /// </summary>
        private static void HideCrosshairGraphic(UnityEngine.UI.Graphic graphic)
        {
            if (graphic == null)
            {
                return;
            }
            if (!CrosshairGraphicStates.ContainsKey(graphic))
            {
                CrosshairGraphicStates.Add(graphic, graphic.enabled);
            }
            graphic.enabled = false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge))]
        private static class RollVisibilityPatch
        {
            /// <summary>
            /// Updates the roll fade from the dodge step for the local player in first person, in
            /// addition to the update in UpdateBodyOpacity.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (ReferenceEquals(__instance, Player.m_localPlayer) && IsFirstPersonRequested(__instance))
                {
                    _rollFaded = RollFade.Update(__instance.InDodge(), Time.time);
                }
            }
        }

        // ----- First-person-only pickables -----

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
        private static class PickableVisibilityPatch
        {
            /// <summary>
            /// Every pickable is passed to PickableVisibility as it wakes, so it is known before
            /// any first-person change is applied.
            /// </summary>
            private static void Postfix(Pickable __instance)
            {
                PickableVisibility.Track(__instance);
            }
        }

        // ----- Own the local player's visibility in first person -----

        [HarmonyPatch(typeof(Character), nameof(Character.SetVisible))]
        private static class CharacterSetVisiblePatch
        {
            /// <summary>
            /// Returning false skips the game's visibility method for the local player while first
            /// person is requested, and ApplyFirstPersonVisibility is used instead. Other
            /// characters, and the local player in third person, run the game's method after any
            /// LOD overrides have been restored.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                Player player = __instance as Player;
                if (player == null || !ReferenceEquals(player, Player.m_localPlayer))
                {
                    return true;
                }

                if (IsFirstPersonRequested(player))
                {
                    ApplyFirstPersonVisibility(player);
                    return false;
                }

                // Not first-person: restore LOD settings we may have overridden.
                if (_lodSettingsOverridden)
                {
                    RestoreFirstPersonVisibility();
                }

                return true;
            }
        }

        // ----- Prevent behind-back fling while retaining normal first-person pitching -----

        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        private static class SetMouseLookPatch
        {
            /// <summary>
            /// Carries from prefix to postfix whether the look was reshaped and the pitch computed
            /// for it.
            /// </summary>
            private struct LookState
            {
                public bool Active;
                public float Pitch;
            }

            /// <summary>
            /// Reshapes mouse input before the game applies it. Vertical input is negated into
            /// downward terms, slowed past BodyFadeStart by LookDownResistanceWidth and
            /// LookDownSensitivity, then negated back. The resulting pitch under MaxLookUp is kept
            /// in state. When sideways limiting applies, horizontal input is slowed by
            /// YawResistance according to the current angle between body and look.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector2 mouseLook, out LookState __state)
            {
                __state = new LookState();
                if (!ReferenceEquals(__instance, Player.m_localPlayer) ||
                    !IsFirstPersonRequested(__instance) ||
                    LookYawField == null ||
                    LookPitchField == null)
                {
                    return;
                }
                __state.Active = true;
                float currentPitch = (float)LookPitchField.GetValue(__instance);
                mouseLook.y = -LookMath.ApplyDownwardInput(
                    currentPitch,
                    -mouseLook.y,
                    BodyFadeStart.Value,
                    LookDownResistanceWidth.Value,
                    LookDownSensitivity.Value);
                __state.Pitch = LookMath.ApplyPitch(currentPitch, mouseLook.y, MaxLookUp.Value);
                float bodyLookDelta = Mathf.DeltaAngle(
                    __instance.transform.eulerAngles.y,
                    ((Quaternion)LookYawField.GetValue(__instance)).eulerAngles.y);
                if (!ShouldLockBodyToView(__instance) && LimitSidewaysLook.Value)
                {
                    mouseLook.x = YawResistance.Apply(
                        bodyLookDelta,
                        mouseLook.x,
                        YawResistanceStart.Value,
                        YawResistanceWidth.Value,
                        MaxYawDegrees.Value);
                }
            }

            /// <summary>
            /// The pitch computed in the prefix replaces whatever the game's method produced, and
            /// the look constraints rebuild yaw, eye and look direction.
            /// </summary>
            private static void Postfix(Player __instance, LookState __state)
            {
                if (__state.Active && ReferenceEquals(__instance, Player.m_localPlayer) && IsFirstPersonRequested(__instance))
                {
                    LookPitchField.SetValue(__instance, __state.Pitch);
                    ApplyFirstPersonLookConstraints(__instance);
                }
            }
        }

        /// <summary>
        /// Turns the body toward a chosen target instead of the look. The look yaw is swapped for
        /// that target and the turn speed for BodyTurnSpeed during the game's rotation step, and
        /// the postfix restores the real look yaw. With LockBodyToView the target is the look yaw
        /// itself. Otherwise LookMath.BodyYawTarget picks it from the body-to-view angle,
        /// SoftYawDegrees, movement, swimming, and towing while standing still.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
        private static class BodyAwareRotationPatch
        {
            private struct RotationState
            {
                public bool Active;
                public Quaternion CameraYaw;
            }

            private static void Prefix(Character __instance, ref float turnSpeed, out RotationState __state)
            {
                __state = new RotationState();
                if (!(__instance is Player player) ||
                    !ReferenceEquals(player, Player.m_localPlayer) ||
                    !ShouldApplyBodyYawController(player) ||
                    LookYawField == null)
                {
                    return;
                }

                ApplyFirstPersonLookConstraints(player);
                Quaternion cameraYaw = (Quaternion)LookYawField.GetValue(player);
                float bodyTarget = cameraYaw.eulerAngles.y;
                if (!LockBodyToView.Value)
                {
                    float bodyYaw = player.transform.eulerAngles.y;
                    Vector3 moveDirection = MoveDirField != null ? (Vector3)MoveDirField.GetValue(player) : Vector3.zero;
                    bool moving = moveDirection.sqrMagnitude > 0.01f;
                    bool swimming = player.IsSwimming();
                    bodyTarget = LookMath.BodyYawTarget(
                        bodyYaw,
                        bodyTarget,
                        Mathf.DeltaAngle(bodyYaw, bodyTarget),
                        SoftYawDegrees.Value,
                        !moving && !swimming && VagonTowing.IsTowing(player),
                        swimming,
                        moving);
                }
                __state.Active = true;
                __state.CameraYaw = cameraYaw;
                // The flag makes AlwaysRotateCamera true only during this rotation call; the
                // postfix, and the next camera update, lower it.
                _forceBodyRotationCameraTarget = true;
                LookYawField.SetValue(player, Quaternion.Euler(0f, bodyTarget, 0f));
                turnSpeed = BodyTurnSpeed.Value;
            }

            private static void Postfix(Character __instance, RotationState __state)
            {
                if (!__state.Active)
                {
                    return;
                }

                _forceBodyRotationCameraTarget = false;
                if (!(__instance is Player player) ||
                    !ReferenceEquals(player, Player.m_localPlayer) ||
                    LookYawField == null)
                {
                    return;
                }

                LookYawField.SetValue(player, __state.CameraYaw);
                ApplyFirstPersonLookConstraints(player);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
        private static class AlwaysRotateCameraPatch
        {
            /// <summary>
            /// Forces true for the local player only while the rotation patch is active. Every
            /// other call keeps the game's result.
            /// </summary>
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (_forceBodyRotationCameraTarget && ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    __result = true;
                }
            }
        }

        // ----- Apply POV before the exact stepped distance can cause one-frame FPS wobble -----

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static class UpdateCameraPatch
        {
            /// <summary>
            /// Begins each camera update by undoing the previous frame's body fade, bow pose and
            /// head hiding and lowering the first-person flag. GetCameraPosition raises that flag
            /// again if this frame is first person. A changed local player also drops grapple, roll
            /// and damage-HUD state first.
            /// </summary>
            private static void Prefix(GameCamera __instance, out BoatZoomState __state)
            {
                if (!ReferenceEquals(_cameraPlayer, Player.m_localPlayer))
                {
                    _cameraPlayer = Player.m_localPlayer;
                    _grapple = null;
                    _grappleFovTracked = false;
                    RollFade.Reset();
                    PlayerDamageHud.Restore();
                }

                __state = BeginBoatZoom(__instance);
                RestoreBodyFade();
                RestoreBowVisual();
                RestoreHead();
                _forceBodyRotationCameraTarget = false;
                _firstPersonFrame = false;

                // Free Fly owns camera distance and near clipping, so track it
                // in real time. The state is invalid outside that camera mode.
                if (GameCamera.InFreeFly())
                {
                    RestoreVanillaPitch(Player.m_localPlayer);
                    RestoreFirstPersonVisibility();
                    ResetPoseResidual();
                    _wasFirstPerson = false;
                    if (_fovOverridden)
                    {
                        RestoreVanillaFov(__instance);
                        _fovOverridden = false;
                    }
                }
            }

            /// <summary>
            /// Restores the boat limit, then tells pickables whether this frame is first person.
            /// Leaving first person restores visibility and motion smoothing once. In first person
            /// it applies visibility, opacity, bow smoothing, FOV, near clip and head hiding, in
            /// that order.
            /// </summary>
            private static void Postfix(GameCamera __instance, BoatZoomState __state)
            {
                RestoreBoatZoom(__instance, __state);
                Player player = Player.m_localPlayer;
                bool firstPerson = _firstPersonFrame && player != null && !GameCamera.InFreeFly();
                PickableVisibility.SetFirstPerson(firstPerson);
                if (!firstPerson)
                {
                    ResetBowVisual();
                    if (_wasFirstPerson)
                    {
                        RestoreFirstPersonVisibility();
                        ResetPoseResidual();
                        _wasFirstPerson = false;
                    }
                    // Outside free fly the flag is only lowered and the FOV is left as it stands;
                    // inside free fly the prefix has already restored it.
                    if (!GameCamera.InFreeFly())
                    {
                        _fovOverridden = false;
                    }
                    return;
                }

                ApplyFirstPersonVisibility(player);
                UpdateBodyOpacity(player);
                UpdateBowVisual(player);
                _wasFirstPerson = true;

                ApplyFirstPersonFov(__instance);
                ApplyFirstPersonNearClip(__instance);
                ApplyHeadHide(player);
            }

            // Restore the boat zoom limit even if GetCameraPosition or the
            // vanilla update later throws. The original exception is returned.
            private static Exception Finalizer(GameCamera __instance, BoatZoomState __state, Exception __exception)
            {
                RestoreBoatZoom(__instance, __state);
                return __exception;
            }
        }

        // ----- Per-mod grappling FOV effect -----

        [HarmonyPatch(typeof(GrapplingPoint), nameof(GrapplingPoint.Activate))]
        private static class GrappleStartPatch
        {
            /// <summary>
            /// Only grapples by the local player with a nonzero FOV target are tracked. Tracking
            /// ends in EvaluateFirstPersonFov after deactivation, once the FOV has settled.
            /// </summary>
            private static void Postfix(GrapplingPoint __instance, Character character)
            {
                if (Player.m_localPlayer == null || character != Player.m_localPlayer || __instance.m_FOVTarget == 0f)
                {
                    return;
                }

                _grapple = __instance;
                _grappleFovTracked = true;
            }
        }

        [HarmonyPatch(typeof(GrapplingPoint), nameof(GrapplingPoint.Deactivate))]
        private static class GrappleEndPatch
        {
            private static void Prefix(GrapplingPoint __instance)
            {
                // Clears the grapple only when it is the one tracked; the FOV tracking flag stays
                // set until the FOV settles.
                if (ReferenceEquals(_grapple, __instance)) _grapple = null;
            }
        }

        // ----- Player damage numbers move with the body -----

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.AddInworldText))]
        private static class PlayerDamageTextPatch
        {
            /// <summary>
            /// The text type is read from the first argument by position and converted to an int.
            /// Only the player's own texts of types 0 to 3, 6 or 7 are tracked, and only when the
            /// damage HUD is allowed. The prefix stores PlayerDamageHud.Count before the text is
            /// added, so the postfix can pass it to Track; -1 marks a text that is not tracked.
            /// </summary>
            private static void Prefix(DamageText __instance, bool mySelf, object[] __args, out int __state)
            {
                int type = Convert.ToInt32(__args[0], CultureInfo.InvariantCulture);
                __state = mySelf && DamageHudAllowed && (type <= 3 || type == 6 || type == 7)
                    ? PlayerDamageHud.Count(__instance)
                    : -1;
            }

            private static void Postfix(DamageText __instance, int __state)
            {
                if (__state >= 0) PlayerDamageHud.Track(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(DamageText), nameof(DamageText.UpdateWorldTexts))]
        private static class PlayerDamagePositionPatch
        {
            /// <summary>
            /// Runs after the game positions world texts, so PlayerDamageHud updates tracked
            /// numbers last, or releases them when the HUD is not allowed.
            /// </summary>
            private static void Postfix()
            {
                PlayerDamageHud.Update(DamageHudAllowed);
            }
        }

        // ----- Apply POV immediately before view/audio and after animation -----

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        private static class GetCameraPositionPatch
        {
            /// <summary>
            /// Values the prefix overrides, saved so the postfix can put them back and place the
            /// camera at the computed eye.
            /// </summary>
            private struct CameraOverrideState
            {
                public bool Active;
                public float Distance;
                public Vector3 FpsOffset;
                public bool BaseOffsetOverridden;
                public Vector3 BaseOffset;
                public Vector3 EyeWorld;
            }

            /// <summary>
            /// Forces the minimum distance while locked. In first person it saves distance, fps
            /// offset and base offset, then zeroes the first two and sets the base offset to the
            /// eye minus the position the camera follows. On foot, off a ship and not attached, the
            /// camera's own player position is that reference instead of the transform, so the
            /// offset lands the camera at the eye.
            /// </summary>
            private static void Prefix(
                GameCamera __instance,
                float dt,
                ref float ___m_distance,
                ref Vector3 ___m_fpsOffset,
                out CameraOverrideState __state)
            {
                __state = new CameraOverrideState();
                Player player = Player.m_localPlayer;
                if (_firstPersonLocked && CanUseFirstPerson(player))
                {
                    ___m_distance = __instance.m_minDistance;
                }

                if (!ShouldUseFirstPerson(player, ___m_distance, __instance.m_minDistance))
                {
                    RestoreVanillaPitch(player);
                    return;
                }

                __state.Active = true;
                __state.Distance = ___m_distance;
                __state.FpsOffset = ___m_fpsOffset;
                ApplyFirstPersonLookConstraints(player);

                if (CameraBaseOffsetField != null)
                {
                    __state.BaseOffset = (Vector3)CameraBaseOffsetField.GetValue(__instance);
                    __state.BaseOffsetOverridden = true;

                    Vector3 eye = EvaluateStableEye(player, dt);
                    __state.EyeWorld = eye;

                    Vector3 playerPos = player.transform.position;
                    if (!player.IsAttached() && player.GetStandingOnShip() == null && CameraPlayerPosField != null)
                    {
                        playerPos = (Vector3)CameraPlayerPosField.GetValue(__instance);
                    }
                    CameraBaseOffsetField.SetValue(__instance, eye - playerPos);
                }

                ___m_distance = 0f;
                ___m_fpsOffset = Vector3.zero;
                _firstPersonFrame = true;
            }

            /// <summary>
            /// Forces the final position to the computed eye. When pitch is beyond -89, looking
            /// past straight up, it takes the rotation from the eye transform. Distance, fps offset
            /// and base offset are then put back, so the game's stored state is unchanged outside
            /// this call.
            /// </summary>
            private static void Postfix(
                GameCamera __instance,
                ref float ___m_distance,
                ref Vector3 ___m_fpsOffset,
                ref Vector3 pos,
                ref Quaternion rot,
                CameraOverrideState __state)
            {
                if (!__state.Active)
                {
                    return;
                }

                if (__state.BaseOffsetOverridden)
                {
                    pos = __state.EyeWorld;
                }

                if (Player.m_localPlayer != null && (float)LookPitchField.GetValue(Player.m_localPlayer) < -89f)
                {
                    rot = Player.m_localPlayer.m_eye.rotation;
                }

                ___m_distance = __state.Distance;
                ___m_fpsOffset = __state.FpsOffset;
                if (__state.BaseOffsetOverridden && CameraBaseOffsetField != null)
                {
                    CameraBaseOffsetField.SetValue(__instance, __state.BaseOffset);
                }
            }
        }

        // ----- Entering free fly: drop first-person body hide -----

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.ToggleFreeFly))]
        private static class ToggleFreeFlyPatch
        {
            /// <summary>
            /// Clears all first-person changes before free fly starts: bow, pitch, head, smoothing,
            /// visibility, near clip and FOV, then lowers the frame flag.
            /// </summary>
            private static void Prefix(GameCamera __instance)
            {
                ResetBowVisual();
                RestoreVanillaPitch(Player.m_localPlayer);
                RestoreHead();
                ResetPoseResidual();
                RestoreFirstPersonVisibility();
                RestoreFreeFlyNearClip(__instance);
                _wasFirstPerson = false;
                if (_fovOverridden)
                {
                    RestoreVanillaFov(__instance);
                    _fovOverridden = false;
                }
                _firstPersonFrame = false;
            }
        }

        // ----- Crosshair selectors -----

        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        private static class HudUpdatePatch
        {
            /// <summary>
            /// The configurable key flips the HUD's user-hidden flag once per press, and only while
            /// a local player exists.
            /// </summary>
            private static void Prefix(Hud __instance)
            {
                if (Player.m_localPlayer == null) return;

                if (ToggleHudKey.Value.IsDown())
                {
                    // KeyboardShortcut also rejects Ctrl+F1; that remains the
                    // game's built-in way to hide mouse capture.
                    __instance.m_userHidden = !__instance.m_userHidden;
                }
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class CrosshairPatch
        {
            /// <summary>
            /// Each crosshair update starts from the restored graphics, so a graphic hidden last
            /// frame reappears once its rule no longer hides it.
            /// </summary>
            private static void Prefix()
            {
                RestoreCrosshairGraphics();
            }

            /// <summary>
            /// The center crosshair and the bow draw circle are hidden separately, and only for the
            /// local player in first person.
            /// </summary>
            private static void Postfix(Hud __instance, Player player)
            {
                if (!ReferenceEquals(player, Player.m_localPlayer) || !IsFirstPersonRequested(player))
                {
                    return;
                }
                if (!ShouldShowCrosshair(player))
                {
                    HideCrosshairGraphic(__instance.m_crosshair);
                }
                if (!ShowBowDrawCircle.Value)
                {
                    HideCrosshairGraphic(__instance.m_crosshairBow);
                }
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        private static class ShipHudPatch
        {
            /// <summary>
            /// In first person, moves the ship controls panel to the screen point just above the
            /// rudder's bounds, and hides it when that point is behind the near plane or off
            /// screen. Outside first person the panel is simply made active. Nothing changes while
            /// the ship HUD is inactive.
            /// </summary>
            private static void Postfix(Hud __instance)
            {
                Player player = Player.m_localPlayer;
                if (__instance.m_shipHudRoot == null ||
                    !__instance.m_shipHudRoot.activeSelf ||
                    __instance.m_shipControlsRoot == null)
                {
                    return;
                }

                if (!IsFirstPersonRequested(player))
                {
                    __instance.m_shipControlsRoot.SetActive(true);
                    return;
                }

                Ship ship = player.GetControlledShip();
                if (ship == null || ship.m_rudderObject == null)
                {
                    return;
                }

                Renderer rudder = ship.m_rudderObject.GetComponentInChildren<Renderer>();
                Camera camera = Utils.GetMainCamera();
                if (rudder == null || camera == null)
                {
                    return;
                }

                Bounds bounds = rudder.bounds;
                Vector3 worldAnchor = new Vector3(bounds.center.x, bounds.max.y + 0.1f, bounds.center.z);
                Vector3 viewport = camera.WorldToViewportPoint(worldAnchor);
                // Viewport z is the distance in front of the camera, and x and y between 0 and 1
                // are on screen, so the anchor must pass all three checks to count as visible.
                bool visible = viewport.z > camera.nearClipPlane &&
                    viewport.x >= 0f && viewport.x <= 1f &&
                    viewport.y >= 0f && viewport.y <= 1f;

                // Keep the vanilla controls instead of drawing a forward-facing copy.
                __instance.m_shipControlsRoot.SetActive(visible);
                if (!visible)
                {
                    return;
                }

                __instance.m_shipControlsRoot.transform.position = Utils.WorldToScreenPointScaled(camera, worldAnchor);
            }
        }

        /// <summary>
        /// Per-update boat zoom state, carried from the UpdateCamera prefix to its postfix and
        /// finalizer: whether steering was active, the original limit and the limit written.
        /// </summary>
        private struct BoatZoomState
        {
            internal bool Active;
            internal float Original;
            internal float Applied;
        }
    }
}
