/*
 * Reports whether the player is hitched to a cart. It reads Vagon's private instance list and each
 * cart's attach joint through reflection, then checks whether the joint's connected body belongs
 * to the player's game object.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV.V2
{
    internal static class VagonTowing
    {
        private static readonly FieldInfo InstancesField =
            typeof(Vagon).GetField("m_instances", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo JointField =
            typeof(Vagon).GetField("m_attachJoin", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool IsTowing(Player player)
        {
            // If either private field was not found, towing is reported as false rather than
            // throwing.
            if (player == null || InstancesField == null || JointField == null) return false;
            if (!(InstancesField.GetValue(null) is List<Vagon> vagons)) return false;
            for (int i = 0; i < vagons.Count; i++)
            {
                Vagon vagon = vagons[i];
                if (!vagon) continue;
                if (!(JointField.GetValue(vagon) is ConfigurableJoint joint) || !joint
                    || !joint.connectedBody) continue;
                if (joint.connectedBody.gameObject == player.gameObject) return true;
            }
            return false;
        }
    }
}
