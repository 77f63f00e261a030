/*
 * Fades the body and held items by an opacity value, and undoes every change on the next Apply or
 * on Restore. Apply first restores the previous frame's state. It then passes each renderer to
 * BodyShaderFade. When LOD use is on, it also rewrites each LODGroup to a single near level whose
 * cross-fade Unity drives from a computed size. Renderers that must vanish get forceRenderingOff.
 * Rewritten groups and hidden renderers are recorded in static state, so Restore can write the old
 * values back.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AlbeRel.FirstPersonPOV.V2 {
internal static class BodyFade {
    private sealed class GroupState { internal LODGroup Group; internal LOD[] Lods; internal Vector3 Reference; internal float Size;
        internal LODFadeMode FadeMode; internal bool Animate; }
    /// <summary>
    /// HiddenStates keeps each renderer's forceRenderingOff value from before its first hide, so a
    /// renderer hidden twice still restores to its true original.
    /// </summary>
    private static readonly List<GroupState> Groups = new List<GroupState>(); private static readonly Dictionary<Renderer,bool> HiddenStates = new Dictionary<Renderer,bool>();
    internal static void Apply(Camera camera, LODGroup group, Transform leftItem, Transform rightItem, float opacity, bool useLod = true, bool writeUniform = true) {
        Restore(); BodyShaderFade.Begin(opacity);
        // At 0.999 or above nothing is faded, so the call only clears the last frame's changes.
        if (opacity >= 0.999f) return;
        FadeGroup(camera,group,opacity,useLod,writeUniform);
        FadeHeldItem(camera,leftItem,opacity,useLod,writeUniform);
        FadeHeldItem(camera,rightItem,opacity,useLod,writeUniform);
    }
    private static void FadeHeldItem(Camera camera,Transform item,float opacity,bool useLod,bool writeUniform){
        if(item==null)return;
        foreach(var g in item.GetComponentsInChildren<LODGroup>(true))
            FadeGroup(camera,g,opacity,useLod,writeUniform);
        foreach(var renderer in item.GetComponentsInChildren<Renderer>(true))BodyShaderFade.Apply(renderer,opacity,writeUniform);
        // BodyShaderFade skips zero opacity, so at zero the renderers are switched off outright
        // instead.
        if(opacity<=0f)foreach(var renderer in item.GetComponentsInChildren<Renderer>(true))HideRenderer(renderer);
    }
    private static void FadeGroup(Camera camera,LODGroup group,float opacity,bool useLod,bool writeUniform){
        // A group already handled since the last Restore is skipped, so a group reached twice is
        // rewritten once. Groups with no levels are left alone.
        if(group==null)return;foreach(var s in Groups)if(s.Group==group)return;var lods=group.GetLODs();if(lods.Length==0)return;
        Groups.Add(new GroupState{Group=group,Lods=lods,Reference=group.localReferencePoint,Size=group.size,FadeMode=group.fadeMode,Animate=group.animateCrossFading});
        var nearRenderers=new HashSet<Renderer>(lods[0].renderers);foreach(var renderer in nearRenderers)BodyShaderFade.Apply(renderer,opacity,writeUniform);
        if(!useLod)return;
        // Only level 0 survives the rewrite, so renderers found only in lower levels are hidden.
        for(int i=1;i<lods.Length;i++)foreach(var renderer in lods[i].renderers)if(!nearRenderers.Contains(renderer))HideRenderer(renderer);
        var near=new LOD(0.01f, lods[0].renderers){fadeTransitionWidth = 1f};
        group.SetLODs(new[]{near});group.fadeMode=LODFadeMode.CrossFade;group.animateCrossFading=false;
        // The reference point moves 10 units ahead of the camera, where the view is 20·tan(fov/2)
        // high. The size below is that height times LookMath.FadeScreenHeight(opacity), divided by
        // lodBias and by the largest absolute axis scale. Unity takes the one level's cross-fade
        // from the resulting screen height. For example, a lossyScale of (-2,1,1) gives a scale of
        // 2.
        group.localReferencePoint=group.transform.InverseTransformPoint(camera.transform.position+camera.transform.forward*10f);
        var sc=group.transform.lossyScale;float scale=Mathf.Max(new[]{Mathf.Abs(sc.x),Mathf.Abs(sc.y),Mathf.Abs(sc.z),.0001f});
        group.size=(20f*Mathf.Tan(camera.fieldOfView*Mathf.Deg2Rad*.5f)*LookMath.FadeScreenHeight(opacity))/
            (Mathf.Max(QualitySettings.lodBias,.0001f)*scale);
        if(opacity<=0f)foreach(var renderer in nearRenderers)HideRenderer(renderer);
    }
    private static void HideRenderer(Renderer renderer){
        if(renderer==null)return;if(!HiddenStates.ContainsKey(renderer))
            HiddenStates.Add(renderer,renderer.forceRenderingOff);
        renderer.forceRenderingOff=true;
    }
    internal static void Restore(){BodyShaderFade.Restore();
        foreach(var s in Groups)if(s.Group!=null){s.Group.SetLODs(s.Lods);s.Group.localReferencePoint=s.Reference;s.Group.size=s.Size;s.Group.fadeMode=s.FadeMode;s.Group.animateCrossFading=s.Animate;}
        Groups.Clear();foreach(var state in HiddenStates)if(state.Key!=null)state.Key.forceRenderingOff=state.Value;HiddenStates.Clear();}
    internal static void Cleanup(){Restore();BodyShaderFade.Cleanup();}
}
internal enum BodyFadeTestMode { Off, Native, Manual, Early, Visible }
internal static class BodyFadeTest {
    internal static BodyFadeTestMode Mode = BodyFadeTestMode.Off;
    /// <summary>
    /// Manual turns off the LOD rewrite, and Native and Early stop writing the fade uniform. Off
    /// passes gameplay opacity through, Visible forces 1, and every other mode fixes 0.5.
    /// </summary>
    internal static bool UseLod => Mode != BodyFadeTestMode.Manual;
    internal static bool WriteUniform => Mode != BodyFadeTestMode.Native && Mode != BodyFadeTestMode.Early;
    internal static float Opacity(float gameplayOpacity)
        => Mode == BodyFadeTestMode.Off ? gameplayOpacity
            : Mode == BodyFadeTestMode.Visible ? 1f : .5f;
    /// <summary>
    /// "reset" succeeds with Off. Null counts as empty and, like any unknown word, returns false
    /// with Off. Matching ignores case.
    /// </summary>
    internal static bool TryParse(string value,out BodyFadeTestMode mode){mode=BodyFadeTestMode.Off;switch((value??"").ToLowerInvariant()){case "reset":return true;case "native":mode=BodyFadeTestMode.Native;return true;case "manual":mode=BodyFadeTestMode.Manual;return true;case "early":mode=BodyFadeTestMode.Early;return true;case "visible":mode=BodyFadeTestMode.Visible;return true;default:return false;}}
}
}
