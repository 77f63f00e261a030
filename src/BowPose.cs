/*
 * Holds small pieces of first-person behaviour: a temporary arm pose for bow aiming, a timer that
 * keeps the body visible around a roll, camera and opacity arithmetic, and migration of settings
 * from a legacy configuration. BowPose is configured once with shoulder and hand bones. Each
 * frame, Apply undoes its previous pose, rotates both arms about the shoulder midpoint so the line
 * between the hands points along the aim, and can also twist the hands. Restore or Reset puts the
 * bones back. ConfigMigration reads which keys a file actually contains, so renamed settings carry
 * their saved values over without overwriting new ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV;

internal sealed class BowPose
{
    private readonly List<SkinnedMeshRenderer> _renderers = new();
    private readonly List<bool> _originalSkinning = new();
    private Transform _leftShoulder, _rightShoulder, _leftHand, _rightHand;
    private Transform _leftForearm, _rightForearm;
    private Transform _skinRoot;
    private Vector3 _leftPosition, _rightPosition;
    private Quaternion _leftRotation, _rightRotation;
    private Quaternion _leftHandRotation, _rightHandRotation;
    private Quaternion _leftForearmRotation, _rightForearmRotation;
    private bool _leftBow;
    private bool _applied;

    /// <summary>
    /// Walks up from the attachment through its parents and returns the first transform that is one
    /// of the body's bones, so an item attached below a hand resolves to that hand bone. Returns
    /// null when the body is missing or no ancestor is a bone.
    /// </summary>
    internal static Transform FindHandBone(Transform attachment, SkinnedMeshRenderer body)
    {
        if (body == null)
        {
            return null;
        }
        Transform[] bones = body.bones;
        for (Transform current = attachment; current != null; current = current.parent)
        {
            foreach (Transform bone in bones)
            {
                if (bone != null && bone == current)
                {
                    return bone;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Undoes any earlier pose and drops old references first. The bones are rejected, leaving
    /// BowPose unconfigured so Apply returns false, unless each hand lies under its own shoulder,
    /// no hand is its shoulder, and neither shoulder is nested in the other.
    /// </summary>
    internal void Configure(
        Transform leftShoulder, Transform rightShoulder, Transform leftHand,
        Transform rightHand, bool leftBow, Transform skinRoot = null)
    {
        Reset();
        if (leftShoulder == null || rightShoulder == null || leftHand == null
            || rightHand == null || leftShoulder.IsChildOf(rightShoulder)
            || rightShoulder.IsChildOf(leftShoulder) || leftHand == leftShoulder
            || rightHand == rightShoulder || !leftHand.IsChildOf(leftShoulder)
            || !rightHand.IsChildOf(rightShoulder))
        {
            return;
        }
        _leftShoulder = leftShoulder;
        _rightShoulder = rightShoulder;
        _leftHand = leftHand;
        _rightHand = rightHand;
        // The hand's parent counts as the forearm only when it is not the shoulder itself;
        // otherwise there is no forearm to twist.
        _leftForearm = leftHand.parent != leftShoulder ? leftHand.parent : null;
        _rightForearm = rightHand.parent != rightShoulder ? rightHand.parent : null;
        _skinRoot = skinRoot;
        _leftBow = leftBow;
    }

    /// <summary>
    /// Returns true only when a pose was applied. It restores the previous pose first, so calling
    /// it every frame does not stack corrections. Weight is clamped to 0..1, and a zero or negative
    /// weight leaves the arms untouched.
    /// </summary>
    internal bool Apply(Vector3 aimDirection, float weight, float rollDegrees = 0f)
    {
        Restore();
        if (_leftShoulder == null || _rightShoulder == null || _leftHand == null
            || _rightHand == null || weight <= 0.0f || aimDirection.sqrMagnitude < .0001f)
        {
            return false;
        }
        // The draw line points from the string hand to the bow hand: with a left-hand bow it runs
        // from the right hand to the left.
        Vector3 drawDirection = _leftBow ? _leftHand.position - _rightHand.position
            : _rightHand.position - _leftHand.position;
        if (drawDirection.sqrMagnitude < .0001f)
        {
            return false;
        }
        // The rotation that takes the draw line onto the aim, scaled by weight. A draw line along
        // x and an aim along z give a 90° turn about the vertical, and weight .5 makes it 45°.
        Quaternion correction = Quaternion.Slerp(Quaternion.identity,
            Quaternion.FromToRotation(drawDirection, aimDirection), Mathf.Clamp01(weight));
        // Both shoulders turn about their midpoint, so the arms keep their spacing and move as one
        // piece.
        Vector3 center = (_leftShoulder.position + _rightShoulder.position) * .5f;
        // Local values are saved before any bone moves. _applied is set only after saving, so
        // Restore never writes back stale values.
        _leftPosition = _leftShoulder.localPosition;
        _rightPosition = _rightShoulder.localPosition;
        _leftRotation = _leftShoulder.localRotation;
        _rightRotation = _rightShoulder.localRotation;
        _leftHandRotation = _leftHand.localRotation;
        _rightHandRotation = _rightHand.localRotation;
        if (_leftForearm != null)
        {
            _leftForearmRotation = _leftForearm.localRotation;
        }
        if (_rightForearm != null)
        {
            _rightForearmRotation = _rightForearm.localRotation;
        }
        _applied = true;
        // Hands and forearms follow, since Configure ensured they sit under the shoulders.
        _leftShoulder.position = center + correction * (_leftShoulder.position - center);
        _leftShoulder.rotation = correction * _leftShoulder.rotation;
        _rightShoulder.position = center + correction * (_rightShoulder.position - center);
        _rightShoulder.rotation = correction * _rightShoulder.rotation;
        // Rolls under .05° are ignored; both hands share the same roll about the aim axis.
        if (Mathf.Abs(rollDegrees) >= .05f)
        {
            Quaternion roll = Quaternion.AngleAxis(-rollDegrees, aimDirection);
            TwistHand(_leftHand, _leftForearm, roll, rollDegrees);
            TwistHand(_rightHand, _rightForearm, roll, rollDegrees);
        }
        // Skinned renderers under the skin root get forceMatrixRecalculationPerRender turned on
        // while posed. Their old values are stored in the same order, so Restore can match them by
        // index.
        if (_skinRoot != null)
        {
            _skinRoot.GetComponentsInChildren(true, _renderers);
            foreach (SkinnedMeshRenderer renderer in _renderers)
            {
                _originalSkinning.Add(renderer.forceMatrixRecalculationPerRender);
                renderer.forceMatrixRecalculationPerRender = true;
            }
        }
        return true;
    }

    /// <summary>
    /// The hand's world rotation is captured before the forearm twists, because twisting the
    /// forearm carries the child hand with it. Setting the hand from the captured value gives it
    /// exactly the roll, not roll plus the forearm twist. The forearm turns about its own line to
    /// the hand by the same angle.
    /// </summary>
    private static void TwistHand(Transform hand, Transform forearm,
        Quaternion roll, float degrees)
    {
        Quaternion originalHand = hand.rotation;
        if (forearm != null)
        {
            Vector3 handAxis = hand.position - forearm.position;
            if (handAxis.sqrMagnitude > 0.0001f)
            {
                forearm.rotation = Quaternion.AngleAxis(-degrees, handAxis)
                    * forearm.rotation;
            }
        }
        hand.rotation = roll * originalHand;
    }

    /// <summary>
    /// Does nothing unless Apply posed the bones. Writes back the local values, skipping destroyed
    /// bones, then restores the renderer flags and empties both lists so the next Apply starts
    /// fresh.
    /// </summary>
    internal void Restore()
    {
        if (!_applied)
        {
            return;
        }
        if (_leftShoulder != null)
        {
            _leftShoulder.localPosition = _leftPosition;
            _leftShoulder.localRotation = _leftRotation;
        }
        if (_rightShoulder != null)
        {
            _rightShoulder.localPosition = _rightPosition;
            _rightShoulder.localRotation = _rightRotation;
        }
        if (_leftForearm != null)
        {
            _leftForearm.localRotation = _leftForearmRotation;
        }
        if (_rightForearm != null)
        {
            _rightForearm.localRotation = _rightForearmRotation;
        }
        if (_leftHand != null)
        {
            _leftHand.localRotation = _leftHandRotation;
        }
        if (_rightHand != null)
        {
            _rightHand.localRotation = _rightHandRotation;
        }
        for (int i = 0; i < _renderers.Count; i++)
        {
            if (_renderers[i] != null)
            {
                _renderers[i].forceMatrixRecalculationPerRender = _originalSkinning[i];
            }
        }
        _renderers.Clear();
        _originalSkinning.Clear();
        _applied = false;
    }

    /// <summary>
    /// After Reset, Apply returns false until Configure succeeds again; the bow side is left as is
    /// until Configure sets it.
    /// </summary>
    internal void Reset()
    {
        Restore();
        _leftShoulder = _rightShoulder = _leftHand = _rightHand = null;
        _leftForearm = _rightForearm = null;
        _skinRoot = null;
    }
}

/// <summary>
/// Only the start of a roll opens the window, so the result is true for the whole roll and for 2
/// seconds after it began, not after it ended. A roll starting at 10 and ending at 10.5 gives true
/// until 12.
/// </summary>
internal sealed class RollVisibility
{
    private bool _rolling;
    private float _until;

    internal bool Update(bool rolling, float time)
    {
        if (rolling && !_rolling)
        {
            _until = time + 2.0f;
        }
        _rolling = rolling;
        return rolling || time < _until;
    }

    /// <summary>
    /// Clears the window and the previous state, so the next rolling update counts as a new start.
    /// </summary>
    internal void Reset()
    {
        _rolling = false;
        _until = 0.0f;
    }
}

internal static class CameraFeatures
{
    /// <summary>
    /// Returns the point distance units straight ahead in the yaw's frame; identity with distance 2
    /// gives (0, 0, 2).
    /// </summary>
    internal static Vector3 EyeForward(Quaternion viewYaw, float distance)
    {
        return viewYaw * new Vector3(0.0f, 0.0f, distance);
    }

    /// <summary>
    /// With the effect on and a positive base, the native FOV's offset from its base is added to
    /// the first-person FOV. For example, 90 with native 75 over base 70 gives 95. The result is
    /// clamped to 1..179.
    /// </summary>
    internal static float Fov(float firstPerson, float native, float nativeBase,
        bool effect)
    {
        float movement = effect && nativeBase > 0.0f ? native - nativeBase : 0.0f;
        return Math.Max(1.0f, Math.Min(179.0f, firstPerson + movement));
    }

    /// <summary>
    /// Transparency is a percentage clamped to 0..100 and applies only while blocking, so 60 gives
    /// .4. The result never exceeds body opacity, so a faded body also fades the shield.
    /// </summary>
    internal static float ShieldOpacity(float bodyOpacity, float transparency,
        bool blocking)
    {
        float requested = blocking ? 1.0f - Math.Max(0.0f,
            Math.Min(100.0f, transparency)) / 100.0f : 1.0f;
        return Math.Min(bodyOpacity, requested);
    }

    /// <summary>
    /// During a roll, opacity is capped at .1; a body already below that keeps its value.
    /// </summary>
    internal static float RollOpacity(float bodyOpacity, bool rolling)
    {
        return rolling ? Math.Min(bodyOpacity, .1f) : bodyOpacity;
    }

    /// <summary>
    /// The multiplier is clamped to 1..8, so normal 2 with multiplier 10 gives 16, and with 0.5
    /// gives 2.
    /// </summary>
    internal static float HelmLimit(float normal, float multiplier)
    {
        return normal * Math.Max(1f, Math.Min(8f, multiplier));
    }
}

internal static class ConfigMigration
{
    internal const string LegacyGuid = "alberel.naturalfirstperson";

    /// <summary>
    /// Matching ignores case, and name must not be null; unknown names come back unchanged with
    /// their case kept.
    /// </summary>
    internal static string CurrentName(string name)
    {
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

    /// <summary>
    /// Lists the section and key pairs actually written in a config file, so callers can tell a
    /// saved value from a default. A missing file gives an empty set. Lines starting with '#' are
    /// skipped, a bracketed line sets the section, and text before the first '=' is a key. Keys
    /// before any section go under an empty section, and a line starting with '=' is ignored.
    /// </summary>
    internal static HashSet<BepInEx.Configuration.ConfigDefinition> ReadDefinitions(
        string path)
    {
        HashSet<BepInEx.Configuration.ConfigDefinition> result = new();
        if (!System.IO.File.Exists(path))
        {
            return result;
        }
        string section = "";
        foreach (string rawLine in System.IO.File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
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
            if (equals > 0)
            {
                result.Add(new BepInEx.Configuration.ConfigDefinition(section,
                    line.Substring(0, equals).Trim()));
            }
        }
        return result;
    }

    /// <summary>
    /// Binds the setting under its new section and name. If the file held it under a different old
    /// definition, the old value is copied over unless the new key was saved too. The old entry is
    /// then removed, so migration happens once.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<T> Bind<T>(
        BepInEx.Configuration.ConfigFile config,
        HashSet<BepInEx.Configuration.ConfigDefinition> saved,
        string oldSection, string section, string oldName, T defaultValue,
        BepInEx.Configuration.ConfigDescription description)
    {
        BepInEx.Configuration.ConfigDefinition old = new(oldSection, oldName);
        BepInEx.Configuration.ConfigDefinition current = new(section, CurrentName(oldName));
        BepInEx.Configuration.ConfigEntry<T> entry = config.Bind(
            current, defaultValue, description);
        if (saved.Contains(old) && !old.Equals(current))
        {
            BepInEx.Configuration.ConfigEntry<T> legacy = config.Bind(old, defaultValue, null);
            if (!saved.Contains(current))
            {
                // Leave an explicit new setting untouched after migration.
                entry.Value = legacy.Value;
            }
            config.Remove(old);
        }
        return entry;
    }

    /// <summary>
    /// Returns the yaw resistance start derived from the legacy yaw settings, or null when nothing
    /// was imported.
    /// </summary>
    internal static float? Import(
        BepInEx.Configuration.ConfigFile config, string legacyPath)
    {
        // A populated configuration always wins.  This keeps updates harmless.
        if (System.IO.File.Exists(config.ConfigFilePath) || !System.IO.File.Exists(legacyPath))
        {
            return null;
        }
        BepInEx.Configuration.ConfigFile old = new(legacyPath, false) { SaveOnConfigSet = false };
        float hard = old.Bind("Body Awareness", "HardYawDegrees", 75f, null).Value;
        float soft = old.Bind("Body Awareness", "SoftYawDegrees", 40f, null).Value;
        // Takes the larger legacy angle plus 10, capped at 90: hard 75 and soft 40 give 85, and
        // hard 85 gives 90.
        float yawResistanceStart = Math.Min(90f, Math.Max(hard, soft) + 10f);
        // A NaN, or negative infinity from both angles, falls back to 85.
        if (float.IsNaN(yawResistanceStart) || float.IsInfinity(yawResistanceStart))
        {
            yawResistanceStart = 85f;
        }

        // Preserve every other key.
        System.IO.File.Copy(legacyPath, config.ConfigFilePath);
        // Reload reads the copied file; each key below is bound and then removed, dropping
        // HardYawDegrees and LookDefaultsRevision from the loaded configuration.
        config.Reload();
        config.Remove(config.Bind("Body Awareness", "HardYawDegrees", 75f, null).Definition);
        config.Remove(config.Bind("Internal", "LookDefaultsRevision", 0, null).Definition);
        return yawResistanceStart;
    }
}
