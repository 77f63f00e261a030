/*
 * Fades the player's body and held items by changing Unity state for one cycle and putting it back
 * on the next call. BodyFade.Apply first restores everything. It then hides renderers, or turns a
 * body LODGroup into a single cross-fading level sized so its fade follows the requested opacity,
 * or hands renderers to BodyShaderFade. BodyShaderFade swaps in cached copies of each material and
 * writes the opacity through per-material property blocks. The copy either has the cross-fade
 * keyword on, or, for shields, is rebuilt on the Standard shader with alpha blending. Every change
 * is recorded in static collections so Restore can undo it, and Cleanup also destroys the cached
 * materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlbeRel.FirstPersonPOV;

internal static class BodyFade
{
    /// <summary>
    /// Snapshot of a LODGroup's settings taken before FadeGroup overwrites them; Restore writes
    /// every field back.
    /// </summary>
    private sealed class GroupState
    {
        internal LODGroup Group;
        internal LOD[] Lods;
        internal Vector3 Reference;
        internal float Size;
        internal LODFadeMode FadeMode;
        internal bool Animate;
    }

    /// <summary>
    /// Groups faded since the last Restore. It also serves as FadeGroup's duplicate check, so a
    /// group's untouched settings are captured only once per cycle.
    /// </summary>
    private static readonly List<GroupState> Groups = new();
    /// <summary>
    /// Maps each hidden renderer to its forceRenderingOff value from before its first hide, so a
    /// second hide in the same cycle can't record true as the original.
    /// </summary>
    private static readonly Dictionary<Renderer, bool> HiddenStates = new();

    /// <summary>
    /// Opacities of 0.999 or more count as fully opaque, and 0 or less as hidden. Each call starts
    /// from a clean state, so it is meant to be called with current values every time; when all
    /// three are opaque it returns with everything restored.
    /// </summary>
    internal static void Apply(
        Camera camera, LODGroup group, Transform leftItem, Transform rightItem,
        float opacity, float leftOpacity, float rightOpacity,
        bool leftShield, bool rightShield)
    {
        Restore();
        if (opacity >= 0.999f && leftOpacity >= 0.999f && rightOpacity >= 0.999f)
        {
            return;
        }

        // Shields go first. ApplyMaterial skips a renderer that is already active, so shield
        // renderers claimed here keep the transparent shield material even if they also belong to
        // the body LODGroup.
        if (leftShield && leftOpacity < 0.999f)
        {
            FadeHeldItem(camera, leftItem, leftOpacity, true);
        }
        if (rightShield && rightOpacity < 0.999f)
        {
            FadeHeldItem(camera, rightItem, rightOpacity, true);
        }
        if (opacity < 0.999f)
        {
            FadeGroup(camera, group, opacity);
        }
        // Ordinary items run after the body, so renderers already faded or hidden through the body
        // group are skipped by ApplyMaterial, and a nested LODGroup that is the body group is
        // skipped by FadeGroup.
        if (!leftShield && leftOpacity < 0.999f)
        {
            FadeHeldItem(camera, leftItem, leftOpacity, false);
        }
        if (!rightShield && rightOpacity < 0.999f)
        {
            FadeHeldItem(camera, rightItem, rightOpacity, false);
        }
    }

    /// <summary>
    /// For ordinary items, nested LODGroups are faded first, which hides their lower-detail
    /// renderers. The renderer loop then leaves those alone, because ApplyMaterial returns for
    /// renderers with forceRenderingOff set. Shields skip the LOD path and only get the
    /// alpha-blended material.
    /// </summary>
    private static void FadeHeldItem(
        Camera camera, Transform item, float opacity, bool shield)
    {
        if (item == null)
        {
            return;
        }
        if (!shield)
        {
            foreach (LODGroup nested in item.GetComponentsInChildren<LODGroup>(true))
            {
                FadeGroup(camera, nested, opacity);
            }
        }

        foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            // At zero or below the renderer is hidden rather than faded, since ApplyMaterial
            // ignores opacities at or below zero.
            if (opacity <= 0.0f)
            {
                HideRenderer(renderer);
            }
            else if (shield)
            {
                BodyShaderFade.ApplyShield(renderer, opacity);
            }
            else
            {
                BodyShaderFade.Apply(renderer, opacity);
            }
        }
    }

    private static void FadeGroup(Camera camera, LODGroup group, float opacity)
    {
        if (group == null)
        {
            return;
        }
        // A group already handled since the last Restore is left as is, which keeps the snapshot
        // of its original settings intact.
        foreach (GroupState state in Groups)
        {
            if (state.Group == group)
            {
                return;
            }
        }

        LOD[] originals = group.GetLODs();
        // Groups without LODs are neither recorded nor changed.
        if (originals.Length == 0)
        {
            return;
        }
        Groups.Add(new GroupState
        {
            Group = group,
            Lods = originals,
            Reference = group.localReferencePoint,
            Size = group.size,
            FadeMode = group.fadeMode,
            Animate = group.animateCrossFading
        });

        // LOD 0 renderers are the ones that stay visible; the set drops duplicates and makes the
        // membership test below cheap.
        HashSet<Renderer> primary = new(originals[0].renderers);
        foreach (Renderer renderer in primary)
        {
            if (opacity <= 0.0f)
            {
                HideRenderer(renderer);
            }
            else
            {
                BodyShaderFade.Apply(renderer, opacity);
            }
        }
        // Renderers that appear only in lower-detail levels are hidden, so just the closest level
        // draws; a renderer shared with LOD 0 stays visible.
        for (int i = 1; i < originals.Length; i++)
        {
            foreach (Renderer renderer in originals[i].renderers)
            {
                if (!primary.Contains(renderer))
                {
                    HideRenderer(renderer);
                }
            }
        }

        // A single level with a .01 threshold and a transition width of 1 spreads the cross-fade
        // over the whole level rather than a narrow band near its threshold.
        LOD close = new(.01f, originals[0].renderers)
        {
            fadeTransitionWidth = 1.0f
        };
        group.SetLODs(new[] { close });
        group.fadeMode = LODFadeMode.CrossFade;
        group.animateCrossFading = false;
        // The reference point is moved 10 units ahead of the camera along its view, giving the
        // size formula below a fixed distance wherever the body actually is.
        group.localReferencePoint = group.transform.InverseTransformPoint(
            camera.transform.position + camera.transform.forward * 10.0f);
        // Takes the largest absolute scale axis, floored at 0.0001 so a zero scale can't divide by
        // zero; LOD bias gets the same floor.
        Vector3 scale = group.transform.lossyScale;
        float maxScale = Mathf.Max(Mathf.Abs(scale.x),
            Mathf.Abs(scale.y), Mathf.Abs(scale.z), 0.0001f);
        // The 20 is twice the 10-unit reference distance. Multiplying by tan(half FOV) and
        // dividing by LOD bias and scale makes those terms cancel out of the screen height Unity
        // computes at that distance. LookMath.FadeScreenHeight(opacity) is then left to decide it.
        group.size = 20.0f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f)
            * LookMath.FadeScreenHeight(opacity) /
            (Mathf.Max(QualitySettings.lodBias, 0.0001f) * maxScale);
    }

    /// <summary>
    /// Shadows-only renderers are never hidden, so their shadows stay.
    /// </summary>
    private static void HideRenderer(Renderer renderer)
    {
        if (renderer == null || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
        {
            return;
        }
        if (!HiddenStates.ContainsKey(renderer))
        {
            HiddenStates.Add(renderer, renderer.forceRenderingOff);
        }
        renderer.forceRenderingOff = true;
    }

    /// <summary>
    /// Undoes everything since the last Apply: material swaps first, then LODGroup settings, then
    /// hidden flags. Destroyed groups and renderers are skipped but still dropped from the records.
    /// </summary>
    internal static void Restore()
    {
        BodyShaderFade.Restore();
        foreach (GroupState state in Groups)
        {
            if (state.Group != null)
            {
                state.Group.SetLODs(state.Lods);
                state.Group.localReferencePoint = state.Reference;
                state.Group.size = state.Size;
                state.Group.fadeMode = state.FadeMode;
                state.Group.animateCrossFading = state.Animate;
            }
        }
        Groups.Clear();

        foreach (KeyValuePair<Renderer, bool> pair in HiddenStates)
        {
            if (pair.Key != null)
            {
                pair.Key.forceRenderingOff = pair.Value;
            }
        }
        HiddenStates.Clear();
    }

    /// <summary>
    /// Besides restoring, it destroys BodyShaderFade's cached materials; a later Apply would
    /// rebuild them.
    /// </summary>
    internal static void Cleanup()
    {
        Restore();
        BodyShaderFade.Cleanup();
    }
}

internal static class BodyShaderFade
{
    /// <summary>
    /// Holds two blocks per material index: the renderer's own block, saved for Restore, and a
    /// working copy that carries the opacity. Applied marks the indices Restore must put back.
    /// </summary>
    private sealed class Slot
    {
        internal bool Applied;
        internal readonly MaterialPropertyBlock Original = new();
        internal readonly MaterialPropertyBlock Working = new();
    }

    /// <summary>
    /// Kept per renderer across cycles so its arrays and slots are reused. Active is true only
    /// between a successful ApplyMaterial and the next Restore.
    /// </summary>
    private sealed class RendererState
    {
        internal Renderer Renderer;
        internal Material[] Original;
        internal Material[] Assigned;
        internal readonly List<Slot> Slots = new();
        internal bool Active;
    }

    private const string Keyword = "LOD_FADE_CROSSFADE";
    private const string ShieldAlphaKeyword = "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A";
    private static readonly int FadeId = Shader.PropertyToID("unity_LODFade");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Map each original material to its faded copy, so copies are made once and reused until
    /// Cleanup.
    /// </summary>
    private static readonly Dictionary<Material, Material> Materials = new();
    private static readonly Dictionary<Material, Material> ShieldMaterials = new();
    private static readonly Dictionary<Renderer, RendererState> States = new();
    /// <summary>
    /// Renderers whose materials were swapped since the last Restore.
    /// </summary>
    private static readonly List<RendererState> Active = new();
    private static Shader _shieldShader;
    /// <summary>
    /// Remembers a failed lookup, so the shader search and warning happen once until Cleanup.
    /// </summary>
    private static bool _missingShieldShader;

    internal static void Apply(Renderer renderer, float opacity)
    {
        ApplyMaterial(renderer, opacity, false);
    }

    internal static void ApplyShield(Renderer renderer, float opacity)
    {
        ApplyMaterial(renderer, opacity, true);
    }

    private static void ApplyMaterial(Renderer renderer, float opacity, bool shield)
    {
        if (renderer == null || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly
            || renderer.forceRenderingOff || opacity <= 0.0f || opacity >= 0.999f)
        {
            return;
        }
        if (shield && !EnsureShieldShader())
        {
            return;
        }
        if (!States.TryGetValue(renderer, out RendererState state))
        {
            state = new RendererState { Renderer = renderer };
            States.Add(renderer, state);
        }
        // Only the first fade of a renderer in a cycle takes effect; later calls return here,
        // including a shield call after a body fade.
        if (state.Active)
        {
            return;
        }

        Material[] originals = renderer.sharedMaterials;
        // The Assigned array is reused while the material count is unchanged. Slots only grows, so
        // a renderer that loses materials keeps unused extra slots.
        if (state.Assigned == null || state.Assigned.Length != originals.Length)
        {
            state.Assigned = new Material[originals.Length];
        }
        while (state.Slots.Count < originals.Length)
        {
            state.Slots.Add(new Slot());
        }
        bool changed = false;
        for (int i = 0; i < originals.Length; i++)
        {
            Material original = originals[i];
            Slot slot = state.Slots[i];
            // Each slot starts unapplied and keeps its original material, so skipped indices stay
            // exactly as they were.
            slot.Applied = false;
            state.Assigned[i] = original;
            if (original == null || original.shader == null)
            {
                continue;
            }
            // Non-shield fading needs a shader that declares the cross-fade keyword; materials
            // without it keep drawing at full opacity.
            if (!shield && !original.shader.keywordSpace.FindKeyword(Keyword).isValid)
            {
                continue;
            }
            Shader target = shield ? _shieldShader : original.shader;
            Dictionary<Material, Material> cache = shield ? ShieldMaterials : Materials;
            // A cached copy is rebuilt if it is missing, destroyed, or on a shader other than the
            // target, for example after the original's shader changed. The stale copy is destroyed
            // first.
            if (!cache.TryGetValue(original, out Material replacement)
                || replacement == null || replacement.shader != target)
            {
                if (replacement != null)
                {
                    UnityEngine.Object.Destroy(replacement);
                }
                replacement = new Material(original)
                {
                    shader = target,
                    hideFlags = HideFlags.HideAndDontSave
                };
                cache[original] = replacement;
            }
            // Properties are recopied every time, so edits made to the original since the copy was
            // created carry over.
            replacement.CopyPropertiesFromMaterial(original);
            if (shield)
            {
                ConfigureShieldMaterial(replacement);
            }
            else
            {
                replacement.EnableKeyword(Keyword);
            }
            state.Assigned[i] = replacement;
            renderer.GetPropertyBlock(slot.Original, i);
            // If no per-index block is set, the renderer-wide block is the starting point, so
            // existing renderer-level overrides end up in the per-index block written below.
            if (slot.Original.isEmpty)
            {
                renderer.GetPropertyBlock(slot.Working);
            }
            else
            {
                renderer.GetPropertyBlock(slot.Working, i);
            }
            if (shield)
            {
                // Keeps the existing tint and changes only alpha. The colour comes from the block,
                // else from the material, else it is white.
                Color color = slot.Working.HasProperty(ColorId)
                    ? slot.Working.GetColor(ColorId)
                    : original.HasProperty(ColorId) ? original.GetColor(ColorId) : Color.white;
                color.a = opacity;
                slot.Working.SetColor(ColorId, color);
            }
            else
            {
                // The fade value goes in the first two components: opacity .4 gives (.4, .4, 0,
                // 0).
                slot.Working.SetVector(FadeId, new Vector4(opacity, opacity, 0.0f, 0.0f));
            }
            renderer.SetPropertyBlock(slot.Working, i);
            slot.Applied = true;
            changed = true;
        }
        // When no material qualified, nothing is swapped and the state stays inactive, so a later
        // call in the same cycle can still try.
        if (!changed)
        {
            return;
        }
        state.Original = originals;
        renderer.sharedMaterials = state.Assigned;
        state.Active = true;
        Active.Add(state);
    }

    /// <summary>
    /// Requires the Standard shader to be supported and to declare both the alpha-blend keyword and
    /// the albedo-alpha smoothness keyword; otherwise shields are not faded at all.
    /// </summary>
    private static bool EnsureShieldShader()
    {
        if (_shieldShader != null)
        {
            return true;
        }
        if (_missingShieldShader)
        {
            return false;
        }
        _shieldShader = Shader.Find("Standard");
        if (_shieldShader != null && _shieldShader.isSupported
            && _shieldShader.keywordSpace.FindKeyword("_ALPHABLEND_ON").isValid
            && _shieldShader.keywordSpace.FindKeyword(ShieldAlphaKeyword).isValid)
        {
            return true;
        }
        _shieldShader = null;
        _missingShieldShader = true;
        Debug.LogWarning("First Person POV: Standard shield-fade shader is unavailable; shield keeps its normal appearance.");
        return false;
    }

    /// <summary>
    /// Turns the copy into an alpha-blended transparent material: it blends by source alpha, writes
    /// no depth and draws in the transparent queue. The alpha written per slot therefore makes the
    /// shield see-through.
    /// </summary>
    private static void ConfigureShieldMaterial(Material material)
    {
        material.DisableKeyword(Keyword);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.EnableKeyword(ShieldAlphaKeyword);
        // Smoothness reads from albedo alpha here, not from a second texture.
        material.SetFloat("_SmoothnessTextureChannel", 1.0f);
        // With a scale of zero, the smoothness taken from that channel stays zero whatever alpha
        // is set.
        material.SetFloat("_GlossMapScale", 0.0f);
        material.SetFloat("_Mode", 2.0f);
        material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0.0f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.renderQueue = (int)RenderQueue.Transparent;
    }

    internal static void Restore()
    {
        foreach (RendererState state in Active)
        {
            Renderer renderer = state.Renderer;
            if (renderer != null)
            {
                Material[] current = renderer.sharedMaterials;
                // The original materials go back only if the renderer still holds exactly the
                // array assigned here, so materials set by something else in the meantime are not
                // overwritten.
                bool assigned = current.Length == state.Assigned.Length;
                for (int i = 0; assigned && i < current.Length; i++)
                {
                    assigned = current[i] == state.Assigned[i];
                }
                if (assigned)
                {
                    renderer.sharedMaterials = state.Original;
                }
                for (int i = 0; i < state.Original.Length && i < current.Length; i++)
                {
                    Slot slot = state.Slots[i];
                    if (slot.Applied)
                    {
                        // Property blocks are restored even when the materials were not. An empty
                        // saved block is written as null, which clears the per-index block rather
                        // than leaving the fade value in place.
                        renderer.SetPropertyBlock(slot.Original.isEmpty ? null : slot.Original, i);
                    }
                }
            }
            state.Active = false;
        }
        Active.Clear();
    }

    /// <summary>
    /// Also clears States and the shader lookup, so records for renderers from earlier sessions do
    /// not outlive cleanup.
    /// </summary>
    internal static void Cleanup()
    {
        Restore();
        foreach (Material material in Materials.Values)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        foreach (Material material in ShieldMaterials.Values)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        Materials.Clear();
        ShieldMaterials.Clear();
        States.Clear();
        _shieldShader = null;
        _missingShieldShader = false;
    }
}
