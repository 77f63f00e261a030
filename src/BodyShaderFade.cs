/*
 * Fades renderers by swapping each material whose shader supports the LOD_FADE_CROSSFADE keyword
 * for a cached copy with that keyword enabled. When writeUniform is set, it also writes the
 * opacity into unity_LODFade through per-material property blocks. Apply records each renderer's
 * original materials and blocks and queues it in Active. Restore puts them back and must run
 * before the next Apply, because a renderer still marked active is skipped. BowDiagnostics reads
 * private player and equipment fields by reflection and reports a text snapshot of held items,
 * equipment slots and LOD levels.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AlbeRel.FirstPersonPOV.V2 {
internal static class BodyShaderFade {
    private static readonly int FadeId = Shader.PropertyToID("unity_LODFade");private const string Keyword="LOD_FADE_CROSSFADE";
    /// <summary>
    /// One slot per material index holds the block found on the renderer before Apply, the working
    /// block that carries the fade vector, and whether that block was written.
    /// </summary>
    private sealed class Slot { internal readonly MaterialPropertyBlock Original=new MaterialPropertyBlock();
        internal readonly MaterialPropertyBlock Working=new MaterialPropertyBlock();internal bool Applied; }
    private sealed class RendererState { internal Renderer Renderer; internal Material[] Original,Assigned;internal bool Active;
        internal readonly List<Slot> Slots=new List<Slot>(); }
    /// <summary>
    /// Maps each original material to its owned fade copy. Copies are reused across frames and
    /// destroyed only in Cleanup or when the original's shader has changed.
    /// </summary>
    private static readonly Dictionary<Material,Material> Materials=new Dictionary<Material,Material>();
    private static readonly Dictionary<Renderer,RendererState> States=new Dictionary<Renderer,RendererState>();
    private static readonly List<RendererState> Active=new List<RendererState>();private static int _lastSlots;private static float _lastOpacity=1f;
    internal static void Begin(float opacity){_lastSlots=0;_lastOpacity=opacity;}
    internal static void Apply(Renderer renderer,float opacity,bool writeUniform=true){
        // Hidden renderers, and opacities outside the range (0, 0.999), get no shader fade.
        if(renderer==null||renderer.forceRenderingOff||opacity<=0f||opacity>=.999f)return;
        if(!States.TryGetValue(renderer,out RendererState state)){state=new RendererState{Renderer=renderer};States.Add(renderer,state);}
        // A renderer already changed since the last Restore is left alone, so reaching it through
        // both a group and a held item applies one fade.
        if(state.Active)return;var shared=renderer.sharedMaterials;if(state.Assigned==null||state.Assigned.Length!=shared.Length)
            state.Assigned=new Material[shared.Length];while(state.Slots.Count<shared.Length)state.Slots.Add(new Slot());
        bool any=false;for(int i=0;i<shared.Length;i++){var original=shared[i];var slot=state.Slots[i];slot.Applied=false;state.Assigned[i]=original;
            // A slot whose shader lacks the keyword keeps its own material and gets no property
            // block.
            if(original==null||original.shader==null||!original.shader.keywordSpace.FindKeyword(Keyword).isValid)continue;
            if(!Materials.TryGetValue(original,out Material fade)||fade==null||fade.shader!=original.shader){
                if(fade!=null)Object.Destroy(fade);fade=new Material(original){hideFlags=HideFlags.HideAndDontSave};Materials[original]=fade;}
            fade.CopyPropertiesFromMaterial(original);fade.EnableKeyword(Keyword);state.Assigned[i]=fade;
            if(writeUniform){
                renderer.GetPropertyBlock(slot.Original,i);
                // The working block starts from the slot's own block, or from the renderer-wide
                // block when that is empty, so properties already set survive. Both x and y
                // receive the opacity; for example, 0.5 gives (0.5,0.5,0,0).
                if(slot.Original.isEmpty)renderer.GetPropertyBlock(slot.Working);else renderer.GetPropertyBlock(slot.Working,i);
                slot.Working.SetVector(FadeId,new Vector4(opacity,opacity,0f,0f));renderer.SetPropertyBlock(slot.Working,i);slot.Applied=true;}
            any=true;_lastSlots++;
        }
        // If no slot could fade, the renderer is not added to Active and its materials stay
        // untouched.
        if(!any)return;state.Original=shared;renderer.sharedMaterials=state.Assigned;state.Active=true;Active.Add(state);
    }
    internal static void Restore(){foreach(var state in Active){var r=state.Renderer;if(r!=null){var current=r.sharedMaterials;
        // The original materials go back only if the renderer still holds exactly the assigned
        // array, so a change made in between is not overwritten. Property blocks are restored
        // either way, and an empty saved block is restored by passing null.
        bool same=current.Length==state.Assigned.Length;for(int i=0;same&&i<current.Length;i++)same=current[i]==state.Assigned[i];if(same)r.sharedMaterials=state.Original;
        for(int i=0;i<state.Original.Length&&i<current.Length;i++) {var slot=state.Slots[i];if(slot.Applied)r.SetPropertyBlock(slot.Original.isEmpty?null:slot.Original,i);}}state.Active=false;}Active.Clear();}
    internal static void Cleanup(){Restore();foreach(var material in Materials.Values)if(material!=null)Object.Destroy(material);Materials.Clear();States.Clear();_lastSlots=0;_lastOpacity=1f;}
    internal static string Describe()=>"Manual body fade: lastRenderSlots="+_lastSlots+"; opacity="+_lastOpacity.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)+"; ownedMaterialCopies="+Materials.Count;
}
internal static class BowDiagnostics {
    /// <summary>
    /// A missing field yields a descriptive string instead of a value, and Describe then prints
    /// that string through ToString.
    /// </summary>
    private static object Read(object instance, System.Type type, string name){var field=HarmonyLib.AccessTools.Field(type,name);
        return field!=null?field.GetValue(instance):"missing field: "+type.Name+"."+name;}
    internal static string Describe(object value){if(value==null)return "null";if(value is ItemDrop.ItemData item)
        return item.m_dropPrefab!=null?item.m_dropPrefab.name:"item without prefab";
        if(value is GameObject go&&go!=null){var p=go.transform.parent;var renderers=go.GetComponentsInChildren<Renderer>(true);int enabled=0;foreach(var r in renderers)if(r!=null&&r.enabled)enabled++;
        return go.name+"#"+go.GetInstanceID()+"; parent="+(p!=null?p.name+"#"+p.GetInstanceID():"none")+
            "; active="+go.activeInHierarchy+"; enabledRenderers="+enabled+"/"+renderers.Length;}
        // A GameObject that fails Unity's null check but is still a live C# reference falls
        // through to here and is reported as destroyed.
        return value is Object?"destroyed Unity object":value.ToString();}
    internal static void Capture(Player player, System.Action<string> report){if(player==null){report("No local player.");return;}
        report("Current weapon: "+Describe(player.GetCurrentWeapon()));
        foreach(var name in new[]{"m_leftItem","m_rightItem","m_hiddenLeftItem","m_hiddenRightItem"})
            report("Humanoid."+name+"="+Describe(Read(player,typeof(Humanoid),name)));
        var vis=player.GetComponentInChildren<VisEquipment>(true);if(vis==null){report("No local VisEquipment.");return;}
        report("VisEquipment enabled="+vis.isActiveAndEnabled+"; registered="+VisEquipment.Instances.Contains(vis));
        var nview=Read(vis,typeof(VisEquipment),"m_nview") as ZNetView;var zdo=nview!=null?nview.GetZDO():null;
        report("Equipment ZDO present="+(zdo!=null)+"; owner="+(nview!=null&&nview.IsOwner()));
        foreach(var slot in new[]{"LeftItem","RightItem","LeftBackItem","RightBackItem"}){
            // Lowering the first letter turns a slot name into its field name, for example
            // RightBackItem into m_rightBackItem, and into the static ZDOVars field
            // s_rightBackItem.
            var field="m_"+char.ToLowerInvariant(slot[0])+slot.Substring(1);
            object hash=Read(null,typeof(ZDOVars),"s_"+field.Substring(2));
            report(slot+": desired="+Describe(Read(vis,typeof(VisEquipment),field))+"; currentHash="+
                Describe(Read(vis,typeof(VisEquipment),"m_current"+slot+"Hash"))+"; ZDO="+(zdo!=null&&hash is int id?zdo.GetInt(id,0).ToString():"unavailable")+
                "; visual="+Describe(Read(vis,typeof(VisEquipment),field+"Instance")));}
        foreach(string name in new[]{"m_leftHand","m_rightHand","m_backBow","m_backMelee","m_backShield","m_backTool","m_backAtgeir","m_backTwohandedMelee"}){
            if(!(Read(vis,typeof(VisEquipment),name) is Transform t)||t==null)continue;report(name+" children="+t.childCount);
            // At most 12 children per hand or back bone are listed, and likewise at most 12
            // renderers per LOD level.
            for(int i=0;i<System.Math.Min(t.childCount,12);i++)report("  "+Describe(t.GetChild(i).gameObject));}
        var lod=Read(player,typeof(Character),"m_lodGroup") as LODGroup;
        if(lod!=null){report("LOD fade="+lod.fadeMode+"; crossFading="+lod.animateCrossFading+"; visible="+Describe(Read(player,typeof(Character),"m_lodVisible")));
            var lods=lod.GetLODs();for(int i=0;i<lods.Length;i++){var renderers=lods[i].renderers;report("LOD "+i+" renderer count="+renderers.Length);
            for(int r=0;r<System.Math.Min(renderers.Length,12);r++)report("  "+(renderers[r]!=null?Describe(renderers[r].gameObject):"destroyed/null renderer"));}}
        report("End bow snapshot.");
    }
}
}
