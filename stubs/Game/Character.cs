// Stand-in for the game's characters: Character, Humanoid, Player, VisEquipment,
// CharacterAnimEvent, ItemDrop.ItemData and Attack. Not the game: what the game computes from
// physics or animation is plain state that the host or a test sets (the public fields without an
// m_ prefix). Player.Update does the game's plain per-frame work: look, movement, rotation, dodge.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Transform m_eye;
    internal Transform m_head;
    internal GameObject m_visual;
    internal LODGroup m_lodGroup;
    internal bool m_lodVisible = true;
    internal Vector3 m_originalLocalRef;
    internal Quaternion m_lookYaw = Quaternion.identity;
    internal Vector3 m_lookDir = Vector3.forward;
    internal Vector3 m_moveDir;
    internal Vector3 m_velocity;

    public bool Swimming, OnGround = true, Crouching, Sitting, Attached, Dead, Attacking, Blocking, Dodging;

    public bool IsSwimming() => Swimming;
    public bool IsOnGround() => OnGround;
    public bool IsCrouching() => Crouching;
    public bool IsSitting() => Sitting;
    public bool IsAttached() => Attached;
    public bool IsDead() => Dead;
    public bool InAttack() => Attacking;
    public bool IsBlocking() => Blocking;
    public bool InDodge() => Dodging;
    public Vector3 GetVelocity() => m_velocity;
    public Vector3 GetLookDir() => m_lookDir;
    public Quaternion GetLookYaw() => m_lookYaw;
    public bool IsVisible() => m_lodVisible;

    /// <summary>Shows or hides the character's LOD group by moving its reference point far away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        if (m_lodGroup == null) return;
        m_lodVisible = visible;
        m_lodGroup.localReferencePoint = visible ? m_originalLocalRef : new Vector3(999999f, 999999f, 999999f);
    }

    /// <summary>The body turns toward the look yaw at turnSpeed while the game wants it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRotation(float turnSpeed, float dt)
    {
        bool turn = (this is Player player && player.AlwaysRotateCamera()) || m_moveDir.sqrMagnitude > 0.01f;
        if (turn) transform.rotation = Quaternion.RotateTowards(transform.rotation, m_lookYaw, turnSpeed * dt);
    }
}

public class Humanoid : Character
{
    internal ItemDrop.ItemData m_leftItem;
    internal ItemDrop.ItemData m_rightItem;
    internal ItemDrop.ItemData m_helmetItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>Bows and shields go to the left hand, helmets on the head, anything else to the right hand.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        VisEquipment equipment = GetComponentInChildren<VisEquipment>(true);
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
                m_leftItem = item;
                equipment.m_leftItemInstance = equipment.Hang(equipment.m_leftItemInstance, equipment.m_leftHand, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                m_helmetItem = item;
                equipment.m_helmetItemInstance = equipment.Hang(equipment.m_helmetItemInstance, equipment.m_helmet, item);
                break;
            default:
                m_rightItem = item;
                equipment.m_rightItemInstance = equipment.Hang(equipment.m_rightItemInstance, equipment.m_rightHand, item);
                break;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal float m_lookPitch;
    public float m_turnSpeed = 300f;
    public float m_walkSpeed = 4f;
    internal float m_dodgeTime;

    public bool Teleporting, Intro, Cutscene, Resting, Emoting, Sneaking, DrawingBow;
    public Ship ControlledShip, StandingOnShip;
    public object DoodadController;

    public bool IsTeleporting() => Teleporting;
    public bool InIntro() => Intro;
    public bool InCutscene() => Cutscene;
    public bool InBed() => Resting;
    public bool InEmote() => Emoting;
    public bool IsSneaking() => Sneaking;
    public bool IsDrawingBow() => DrawingBow;
    public Ship GetControlledShip() => ControlledShip;
    public Ship GetStandingOnShip() => StandingOnShip;
    public object GetDoodadController() => DoodadController;
    public float GetLookPitch() => m_lookPitch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => IsDrawingBow() || IsBlocking();

    private void Update()
    {
        if (this != m_localPlayer || Dead) return;
        float dt = Time.deltaTime;
        if (!GameCamera.InFreeFly()) SetMouseLook(Input.mouseMovement);
        Vector3 input = new Vector3(
            (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
            (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        m_moveDir = (m_lookYaw * input).normalized;
        m_velocity = m_moveDir * m_walkSpeed;
        transform.position += m_velocity * dt;
        UpdateRotation(m_turnSpeed, dt);
        UpdateDodge(dt);
    }

    /// <summary>Yaw by x, pitch minus y held to ±89, then eye and look direction rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = m_lookYaw * Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        m_lookDir = m_eye.forward;
    }

    /// <summary>Counts how long the current roll has lasted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        m_dodgeTime = InDodge() ? m_dodgeTime + dt : 0f;
    }
}

public class VisEquipment : MonoBehaviour
{
    internal Transform m_leftHand, m_rightHand, m_helmet;
    internal SkinnedMeshRenderer m_bodyModel;
    internal GameObject m_leftItemInstance, m_rightItemInstance, m_helmetItemInstance, m_hairItemInstance, m_beardItemInstance;

    /// <summary>Replaces the visual under an attach point with one for the item.</summary>
    internal GameObject Hang(GameObject previous, Transform attach, ItemDrop.ItemData item)
    {
        if (previous != null) Destroy(previous);
        return World.Model(item.m_shared.m_name, attach, Vector3.zero);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    internal Transform m_leftShoulder, m_rightShoulder;
}

public class Attack
{
    public bool m_bowDraw;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Tool, Torch }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Attack m_attack = new Attack();
        }
    }
}
