/*
 * Moves the player's own damage numbers from their world position to a staggered spot above the
 * health panel, and puts them back when that is turned off. It reaches DamageText's private text
 * list and each entry's GUI object, timer and duration by reflection. Count is read before a text
 * is added and Track afterwards, so only a single new entry is taken; Update places tracked texts
 * every frame, and RestoreOne returns each to its recorded parent, rect and layout state.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlbeRel.FirstPersonPOV
{
    internal enum PlayerDamageTextLocation
    {
        World = 0,
        NearHealth = 1
    }

    internal static class PlayerDamageHud
    {
        private static readonly System.Reflection.FieldInfo TextsField =
            AccessTools.Field(typeof(DamageText), "m_worldTexts");
        private static readonly System.Type TextType =
            TextsField != null && TextsField.FieldType.IsGenericType ?
            TextsField.FieldType.GetGenericArguments()[0] : null;
        private static readonly System.Reflection.FieldInfo GuiField =
            TextType != null ? AccessTools.Field(TextType, "m_gui") : null;
        private static readonly System.Reflection.FieldInfo TimerField =
            TextType != null ? AccessTools.Field(TextType, "m_timer") : null;
        private static readonly System.Reflection.FieldInfo DurationField =
            TextType != null ? AccessTools.Field(TextType, "m_duration") : null;
        private static readonly List<TextState> Active = new List<TextState>();
        private static DamageText _owner;

        private sealed class TextState
        {
            internal object Native;
            internal RectTransform Rect;
            internal Transform Parent;
            internal Vector2 AnchorMin;
            internal Vector2 AnchorMax;
            internal Vector2 Pivot;
            internal Vector2 Size;
            internal float Width;
            internal Vector3 Scale;
            internal LayoutElement Layout;
            internal bool HadLayout;
            internal bool IgnoreLayout;
        }

        internal static int Count(DamageText owner)
        {
            // Returns -1 when any reflected field or the health panel is missing.
            if (GuiField == null || TimerField == null || DurationField == null || HealthAnchor() == null) return -1;
            IList texts = TextsField.GetValue(owner) as IList;
            return texts != null ? texts.Count : -1;
        }

        internal static void Track(DamageText owner, int before)
        {
            IList texts = TextsField.GetValue(owner) as IList;
            // Only an addition of exactly one entry is taken, so the last list item is known to be
            // the new text.
            if (texts == null || texts.Count != before + 1) return;
            // Texts of an earlier owner are handed back before switching owners.
            if (_owner != owner)
            {
                Restore();
                _owner = owner;
            }
            object native = texts[texts.Count - 1];
            GameObject gui = GuiField.GetValue(native) as GameObject;
            RectTransform rect = gui != null ? gui.GetComponent<RectTransform>() : null;
            if (rect == null) return;
            TMP_Text text = gui.GetComponent<TMP_Text>();
            LayoutElement layout = rect.GetComponent<LayoutElement>();
            bool hadLayout = layout != null;
            bool ignoreLayout = hadLayout && layout.ignoreLayout;
            if (!hadLayout) layout = rect.gameObject.AddComponent<LayoutElement>();
            // Ignoring layout stops a layout group on the new parent from repositioning the text;
            // the prior state is recorded so it can be restored.
            layout.ignoreLayout = true;
            // At most 16 texts are held; the oldest has its timer set one second beyond its
            // duration and is handed back.
            if (Active.Count >= 16)
            {
                TextState oldest = Active[0];
                TimerField.SetValue(oldest.Native, (float)DurationField.GetValue(oldest.Native) + 1f);
                RestoreOne(oldest);
                Active.RemoveAt(0);
            }
            // Width is the text's preferred width plus 8, at least 16, or the current width when
            // no TMP_Text is present.
            Active.Add(new TextState
            {
                Native = native,
                Rect = rect,
                Parent = rect.parent,
                AnchorMin = rect.anchorMin,
                AnchorMax = rect.anchorMax,
                Pivot = rect.pivot,
                Scale = rect.localScale,
                Size = rect.sizeDelta,
                Width = text != null ? Mathf.Max(16f, text.preferredWidth + 8f) : rect.sizeDelta.x,
                Layout = layout,
                HadLayout = hadLayout,
                IgnoreLayout = ignoreLayout
            });
        }

        private static RectTransform HealthAnchor()
        {
            Hud hud = Hud.instance;
            return hud != null ? hud.m_healthPanel : null;
        }

        internal static void Update(bool allowed)
        {
            RectTransform anchor = HealthAnchor();
            if (!allowed || anchor == null)
            {
                Restore();
                return;
            }
            IList owned = _owner != null && TextsField != null ? TextsField.GetValue(_owner) as IList : null;
            // Walks backwards so RemoveAt does not skip entries.
            for (int index = Active.Count - 1; index >= 0; index--)
            {
                TextState text = Active[index];
                // Texts that were destroyed or are no longer in the owner's list are handed back
                // and dropped.
                if (text.Rect == null || owned == null || !owned.Contains(text.Native))
                {
                    RestoreOne(text);
                    Active.RemoveAt(index);
                    continue;
                }
                Transform parent = anchor.parent != null ? anchor.parent : anchor;
                if (text.Rect.parent != parent) text.Rect.SetParent(parent, false);
                text.Rect.pivot = new Vector2(0f, 0.5f);
                text.Rect.sizeDelta = new Vector2(text.Width, text.Size.y);
                text.Rect.localScale = text.Scale;
                float nativeAge = (float)TimerField.GetValue(text.Native);
                // Positions in the panel's space: the list index picks one of two columns and one
                // of three rows, and the text rises 16 units per second of its timer, e.g. index 4
                // sits at xMin + 24, yMax + 38 + 16 × age.
                text.Rect.position = anchor.TransformPoint(new Vector3(
                    anchor.rect.xMin + 24f + index % 2 * 56f, anchor.rect.yMax + 16f + index % 3 * 22f + nativeAge * 16f, 0f));
                text.Rect.gameObject.SetActive(!Hud.IsUserHidden());
            }
        }

        private static void RestoreOne(TextState text)
        {
            if (text.Rect == null) return;
            // World position is kept across reparenting so the text does not jump.
            Vector3 worldPosition = text.Rect.position;
            if (text.Parent != null) text.Rect.SetParent(text.Parent, false);
            text.Rect.anchorMin = text.AnchorMin;
            text.Rect.anchorMax = text.AnchorMax;
            text.Rect.pivot = text.Pivot;
            text.Rect.sizeDelta = text.Size;
            text.Rect.localScale = text.Scale;
            text.Rect.position = worldPosition;
            // A LayoutElement added by Track is destroyed; one that already existed gets its old
            // flag back.
            if (text.Layout != null)
            {
                if (text.HadLayout) text.Layout.ignoreLayout = text.IgnoreLayout;
                else Object.Destroy(text.Layout);
            }
        }

        internal static void Restore()
        {
            foreach (TextState text in Active) RestoreOne(text);
            Active.Clear();
            _owner = null;
        }
    }
}
