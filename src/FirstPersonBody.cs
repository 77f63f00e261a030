/*
 * While active, stops every renderer under the character root from casting shadows, fully hides
 * the helmet, hair and beard renderers, and scales the head down to 0.0001. Each mesh renderer
 * gets a hidden shadows-only copy that mirrors its materials, property blocks and blend shapes.
 * Apply records each source's original settings in an Entry, and Restore writes them back. Entries
 * are kept between cycles and rebuilt only when their mesh changes or their renderer disappears.
 * Cleanup, which also runs when Apply sees a new root or head, destroys every copy and the pose
 * root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlbeRel.FirstPersonPOV {
/// <summary>
/// Marks the copies so that Apply never builds a copy of a copy.
/// </summary>
internal sealed class FirstPersonShadow : MonoBehaviour { }

internal sealed class FirstPersonBody {
  /// <summary>
  /// Holds one source renderer's copy, the mesh the copy was built from, and the saved settings;
  /// Applied is true while those settings still need restoring.
  /// </summary>
  private sealed class Entry {
    internal Renderer Source, Shadow;
    internal Mesh Original;
    internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
    internal ShadowCastingMode Mode;
    internal bool Hidden, Applied, SkinRefresh;
  }

  private readonly Dictionary<Renderer, Entry> _entries =
      new Dictionary<Renderer, Entry>();
  private readonly List<Renderer> _renderers = new List<Renderer>();
  private readonly List<Renderer> _removed = new List<Renderer>();
  private Transform _root, _head;
  private ShadowHeadPose _shadowPose;
  private Vector3 _headScale;
  private bool _active;

  internal void Apply(Transform root, Transform head, Transform helmet,
      Transform hair, Transform beard, bool showShadow) {
    if (_root != root || _head != head) {
      Cleanup();
      _root = root;
      _head = head;
      _shadowPose = new ShadowHeadPose(head,
          CreatePoseTransform, DestroyPoseTransform);
    }
    // Repeated calls do nothing until Restore, so the saved values are never overwritten by the
    // modified ones, such as Mode already being Off.
    if (_active || root == null) return;

    root.GetComponentsInChildren(true, _renderers);
    _removed.Clear();
    // Stale keys are collected first, because the dictionary cannot change while it is being
    // enumerated.
    foreach (KeyValuePair<Renderer, Entry> pair in _entries) {
      if (pair.Key == null || !_renderers.Contains(pair.Key))
        _removed.Add(pair.Key);
    }
    foreach (Renderer renderer in _removed) {
      Release(_entries[renderer]);
      _entries.Remove(renderer);
    }

    foreach (Renderer renderer in _renderers) {
      if (renderer == null ||
          renderer.GetComponent<FirstPersonShadow>() != null) continue;
      bool attachment = Under(renderer.transform, helmet) ||
          Under(renderer.transform, hair) || Under(renderer.transform, beard);
      Mesh mesh = MeshOf(renderer);
      Entry entry;
      // The source's mesh was swapped since the copy was built, so the copy is rebuilt.
      if (_entries.TryGetValue(renderer, out entry)
          && mesh != entry.Original) {
        Release(entry);
        _entries.Remove(renderer);
        entry = null;
      }
      if (entry == null) {
        entry = new Entry { Source = renderer, Original = mesh };
        CreateShadow(entry);
        _entries.Add(renderer, entry);
      }
      // Settings are recorded here, before they are changed below.
      entry.Mode = renderer.shadowCastingMode;
      entry.Hidden = renderer.forceRenderingOff;
      entry.Applied = true;

      var skinned = renderer as SkinnedMeshRenderer;
      if (skinned != null) {
        entry.SkinRefresh = skinned.forceMatrixRecalculationPerRender;
        skinned.forceMatrixRecalculationPerRender = true;
      }
      if (entry.Shadow != null) {
        var materials = renderer.sharedMaterials;
        entry.Shadow.sharedMaterials = materials;
        // The whole-renderer block is copied first, then each per-material block; empty
        // per-material blocks are passed as null.
        renderer.GetPropertyBlock(entry.Block);
        entry.Shadow.SetPropertyBlock(entry.Block);
        for (int index = 0; index < materials.Length; index++) {
          renderer.GetPropertyBlock(entry.Block, index);
          entry.Shadow.SetPropertyBlock(
              entry.Block.isEmpty ? null : entry.Block, index);
        }
        // The copy casts a shadow only if the source would have cast one itself.
        entry.Shadow.enabled = showShadow && renderer.enabled
            && !entry.Hidden && entry.Mode != ShadowCastingMode.Off;
        CopyBlendShapes(skinned, entry.Shadow as SkinnedMeshRenderer);
      }
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      // Attachments are not drawn at all; other parts still render but now cast their shadow only
      // through their copy.
      if (attachment) renderer.forceRenderingOff = true;
    }

    // Capture runs before the head is shrunk below.
    if (_shadowPose != null) _shadowPose.Capture();
    if (head != null) {
      _headScale = head.localScale;
      // The original scale is saved so that Restore can put it back.
      head.localScale = _headScale * 0.0001f;
    }
    _active = true;
  }

  private static bool Under(Transform child, Transform parent) {
    return parent != null && child.IsChildOf(parent);
  }

  private static Mesh MeshOf(Renderer renderer) {
    var skinned = renderer as SkinnedMeshRenderer;
    if (skinned != null) return skinned.sharedMesh;
    var filter = renderer.GetComponent<MeshFilter>();
    return filter != null ? filter.sharedMesh : null;
  }

  private static Transform CreatePoseTransform() {
    var go = new GameObject("FirstPersonPOV shadow pose");
    go.hideFlags = HideFlags.HideAndDontSave;
    return go.transform;
  }

  private static void DestroyPoseTransform(Transform transform) {
    if (transform != null) Object.Destroy(transform.gameObject);
  }

  private void CreateShadow(Entry entry) {
    // No copy is made without a mesh, or for renderers that are neither skinned nor MeshRenderer;
    // Shadow stays null and Apply skips it.
    if (entry.Original == null) return;
    var skinned = entry.Source as SkinnedMeshRenderer;
    if (skinned == null && !(entry.Source is MeshRenderer)) return;

    var go = new GameObject("FirstPersonPOV shadow");
    go.hideFlags = HideFlags.HideAndDontSave;
    go.AddComponent<FirstPersonShadow>();
    go.layer = entry.Source.gameObject.layer;
    // The copy and its bones hang from transforms given by _shadowPose.Resolve, not from the
    // source hierarchy.
    go.transform.SetParent(
        _shadowPose.Resolve(entry.Source.transform), false);
    if (skinned != null) {
      var shadow = go.AddComponent<SkinnedMeshRenderer>();
      shadow.sharedMesh = entry.Original;
      var bones = (Transform[])skinned.bones.Clone();
      for (int index = 0; index < bones.Length; index++)
        bones[index] = _shadowPose.Resolve(bones[index]);
      shadow.bones = bones;
      shadow.rootBone = _shadowPose.Resolve(skinned.rootBone);
      shadow.localBounds = skinned.localBounds;
      shadow.quality = skinned.quality;
      shadow.updateWhenOffscreen = true;
      shadow.forceMatrixRecalculationPerRender = true;
      entry.Shadow = shadow;
    } else {
      go.AddComponent<MeshFilter>().sharedMesh = entry.Original;
      entry.Shadow = go.AddComponent<MeshRenderer>();
    }
    entry.Shadow.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
    entry.Shadow.receiveShadows = false;
    // Copies start disabled; Apply decides whether each is shown.
    entry.Shadow.enabled = false;
  }

  private static void CopyBlendShapes(
      SkinnedMeshRenderer source, SkinnedMeshRenderer target) {
    if (source == null || target == null || source.sharedMesh == null
        || target.sharedMesh == null) return;
    // Only indices that exist on both meshes are copied.
    int count = Mathf.Min(
        source.sharedMesh.blendShapeCount,
        target.sharedMesh.blendShapeCount);
    for (int index = 0; index < count; index++)
      target.SetBlendShapeWeight(index, source.GetBlendShapeWeight(index));
  }

  internal void Restore() {
    if (!_active) return;
    if (_head != null) _head.localScale = _headScale;
    foreach (Entry entry in _entries.Values) {
      if (entry.Shadow != null) entry.Shadow.enabled = false;
      // Copies are disabled even for entries that have nothing left to restore.
      if (!entry.Applied) continue;
      if (entry.Source != null) {
        var skinned = entry.Source as SkinnedMeshRenderer;
        if (skinned != null)
          skinned.forceMatrixRecalculationPerRender = entry.SkinRefresh;
        entry.Source.shadowCastingMode = entry.Mode;
        entry.Source.forceRenderingOff = entry.Hidden;
      }
      entry.Applied = false;
    }
    _active = false;
  }

  private void Release(Entry entry) {
    if (entry.Shadow != null) {
      entry.Shadow.enabled = false;
      // Destroy takes effect later, so the copy is disabled first to stop it drawing in the
      // meantime.
      Object.Destroy(entry.Shadow.gameObject);
    }
  }

  internal void Cleanup() {
    // Original settings are restored before the entries that hold them are dropped.
    Restore();
    foreach (Entry entry in _entries.Values) Release(entry);
    _entries.Clear();
    if (_shadowPose != null && _shadowPose.Root != null)
      Object.Destroy(_shadowPose.Root.gameObject);
    _shadowPose = null;
    _root = _head = null;
  }
}
}
