/*
 * Tells whether any cart is attached to the player by reading Vagon's private instance list and
 * attach joint through reflection; it returns false when either field cannot be found.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlbeRel.FirstPersonPOV
{
    internal static class VagonTowing
    {
        private static readonly FieldInfo InstancesField = typeof(Vagon).GetField(
            "m_instances", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo JointField = typeof(Vagon).GetField(
            "m_attachJoin", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool IsTowing(Player player)
        {
            if (player == null || InstancesField == null || JointField == null ||
                !(InstancesField.GetValue(null) is List<Vagon> instances)) return false;
            for (int index = 0; index < instances.Count; index++)
            {
                Vagon vagon = instances[index];
                // The extra null test catches a destroyed joint, which the type pattern alone
                // still accepts.
                if (vagon == null || !(JointField.GetValue(vagon) is ConfigurableJoint joint) || joint == null) continue;
                if (joint.connectedBody != null && joint.connectedBody.gameObject == player.gameObject) return true;
            }
            return false;
        }
    }
}
