/*
 * Keeps a mirrored copy of a head transform and its descendants, built on demand through the
 * create callback and refreshed by copying local position, rotation and scale. Resolve maps any
 * transform inside the head's subtree to its copy and leaves others unchanged; Capture syncs all
 * copies and drops pairs whose original or copy is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    internal sealed class ShadowHeadPose
    {
        private readonly Transform _head;
        private readonly Func<Transform> _create;
        private readonly Action<Transform> _destroy;
        private readonly Dictionary<Transform, Transform> _copies = new Dictionary<Transform, Transform>();
        private readonly List<Transform> _missing = new List<Transform>();

        internal Transform Root { get; private set; }

        internal ShadowHeadPose(Transform head, Func<Transform> create, Action<Transform> destroy = null)
        {
            _head = head;
            _create = create;
            _destroy = destroy;
        }

        internal Transform Resolve(Transform original)
        {
            if (original == null || _head == null || !original.IsChildOf(_head)) return original;
            if (_copies.TryGetValue(original, out Transform existing)) return existing;
            // Parents are resolved first, so copies form the same hierarchy; the head's copy hangs
            // from the head's real parent and becomes Root.
            Transform parent = original == _head ? original.parent : Resolve(original.parent);
            Transform copy = _create();
            // The parent is set before local values are copied so they apply relative to the
            // copied parent.
            copy.parent = parent;
            _copies.Add(original, copy);
            Copy(original, copy);
            if (original == _head) Root = copy;
            return copy;
        }

        internal void Capture()
        {
            _missing.Clear();
            foreach (KeyValuePair<Transform, Transform> pair in _copies)
            {
                if (pair.Key != null && pair.Value != null) Copy(pair.Key, pair.Value);
                else _missing.Add(pair.Key);
            }
            // Removal waits until enumeration ends, since the dictionary cannot change while
            // enumerated.
            foreach (Transform key in _missing)
            {
                Transform copy = _copies[key];
                if (copy != null && _destroy != null) _destroy(copy);
                _copies.Remove(key);
            }
        }

        private static void Copy(Transform original, Transform copy)
        {
            copy.localPosition = original.localPosition;
            copy.localRotation = original.localRotation;
            copy.localScale = original.localScale;
        }
    }
}
