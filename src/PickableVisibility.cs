/*
 * Gives pickables whose materials use the _CAMCULL_ON keyword shared copies of those materials, so
 * camera culling can be switched off in first person without touching the originals. Track swaps
 * copies into renderers, Configure sets each copy from the static first-person flag, and Restore
 * or Cleanup put the originals back. One copy exists per original material and counts its users,
 * so it is destroyed when its last renderer slot lets go.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    internal sealed class PickableVisibility : MonoBehaviour
    {
        private const string Keyword = "_CAMCULL_ON";
        private static readonly int CamCull = Shader.PropertyToID("_CamCull");
        private static readonly Dictionary<Material, Variant> Materials = new Dictionary<Material, Variant>();
        private static readonly HashSet<PickableVisibility> Instances = new HashSet<PickableVisibility>();
        private readonly List<Entry> _entries = new List<Entry>();
        private static bool _firstPerson;

        private sealed class Variant
        {
            internal Material Original;
            internal Material Copy;
            internal int Users;
        }

        private sealed class Entry
        {
            internal Renderer Renderer;
            internal Material[] Original;
            internal Material[] Assigned;
        }

        private static void Configure(Variant variant)
        {
            // Outside first person the copy mirrors the original's keyword and _CamCull value; in
            // first person both are cleared.
            bool cull = !_firstPerson && variant.Original != null && variant.Original.IsKeywordEnabled(Keyword);
            if (cull) variant.Copy.EnableKeyword(Keyword);
            else variant.Copy.DisableKeyword(Keyword);
            variant.Copy.SetFloat(CamCull, cull ? variant.Original.GetFloat(CamCull) : 0f);
        }

        internal static void SetFirstPerson(bool active)
        {
            if (_firstPerson == active) return;
            _firstPerson = active;
            // Rewriting the shared copies reaches every renderer using them in one pass.
            foreach (Variant variant in Materials.Values) Configure(variant);
        }

        internal static void Track(Pickable pickable)
        {
            if (pickable.GetComponent<PickableVisibility>() != null) return;
            PickableVisibility component = null;
            foreach (Renderer renderer in pickable.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                Material[] assigned = null;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material original = materials[index];
                    if (original == null || !original.HasProperty(CamCull) ||
                        !original.IsKeywordEnabled(Keyword)) continue;
                    if (!Materials.TryGetValue(original, out Variant variant))
                    {
                        variant = new Variant { Original = original, Copy = new Material(original) };
                        variant.Copy.hideFlags = HideFlags.HideAndDontSave;
                        Configure(variant);
                        Materials.Add(original, variant);
                    }
                    variant.Users++;
                    // The renderer's array is cloned only on the first swapped slot, so renderers
                    // without culling materials are left alone and get no entry.
                    if (assigned == null) assigned = (Material[])materials.Clone();
                    assigned[index] = variant.Copy;
                }
                if (assigned == null) continue;
                // The component is added only when at least one renderer changed.
                if (component == null)
                {
                    component = pickable.gameObject.AddComponent<PickableVisibility>();
                    Instances.Add(component);
                }
                component._entries.Add(new Entry { Renderer = renderer, Original = materials, Assigned = assigned });
                renderer.sharedMaterials = assigned;
            }
        }

        private void OnDestroy()
        {
            Restore();
        }

        private void Restore()
        {
            foreach (Entry entry in _entries)
            {
                Material[] current = entry.Renderer != null ? entry.Renderer.sharedMaterials : null;
                bool changed = false;
                for (int index = 0; index < entry.Assigned.Length; index++)
                {
                    if (entry.Assigned[index] == entry.Original[index] ||
                        !Materials.TryGetValue(entry.Original[index], out Variant variant)) continue;
                    // A slot is reset only if it still shows the copy, so a material set there by
                    // other code is not overwritten; the user count still drops either way.
                    if (current != null && index < current.Length && current[index] == variant.Copy)
                    {
                        current[index] = entry.Original[index];
                        changed = true;
                    }
                    variant.Users--;
                    if (variant.Users == 0)
                    {
                        Object.Destroy(variant.Copy);
                        Materials.Remove(entry.Original[index]);
                    }
                }
                // sharedMaterials hands back a copy of the array, so edits take effect only when
                // written back.
                if (changed) entry.Renderer.sharedMaterials = current;
            }
            _entries.Clear();
            Instances.Remove(this);
        }

        internal static void Cleanup()
        {
            // Iterates a snapshot because Restore removes each component from Instances; the
            // OnDestroy that follows finds no entries and does nothing.
            foreach (PickableVisibility component in new List<PickableVisibility>(Instances))
            {
                if (component == null) continue;
                component.Restore();
                Object.Destroy(component);
            }
            foreach (Variant variant in Materials.Values) Object.Destroy(variant.Copy);
            Materials.Clear();
            Instances.Clear();
            _firstPerson = false;
        }
    }
}
