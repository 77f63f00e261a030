// Stand-in for the rest of the game that src/ touches (Ship, Vagon, Pickable, GrapplingPoint,
// Floating, LiquidType) and a stand-in-only World that spawns what the game's prefabs would: the
// local player with its skeleton, LOD levels and equipment, the game camera with its sky camera,
// the HUD, the damage text layer and the console. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Ship : MonoBehaviour
{
    public GameObject m_rudderObject;
}

public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();
    private ConfigurableJoint m_attachJoin;

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    /// <summary>Joins the cart to the body of the object that pulls it.</summary>
    public void AttachTo(GameObject puller)
    {
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        // Only the connected body is set here. The game's cart also sets the joint's anchors and
        // motion limits.
        m_attachJoin.connectedBody = puller.GetComponent<Rigidbody>();
    }
}

public class Pickable : MonoBehaviour
{
    /// <summary>
    /// The Awake below is empty in this stub. The game's Pickable.Awake does the pickable's setup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class GrapplingPoint : MonoBehaviour
{
    public float m_FOVTarget = 75f;

    /// <summary>Moves the game's FOV to the grapple's target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(Character character)
    {
        if (GameCamera.instance != null && m_FOVTarget != 0f) GameCamera.instance.m_fov = m_FOVTarget;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deactivate()
    {
        if (GameCamera.instance != null) GameCamera.instance.m_fov = GameCamera.instance.FovBase;
    }
}

public enum LiquidType { Water, Tar }

public static class Floating
{
    /// <summary>Stand-in only: the height of the one water surface, -10000 for none.</summary>
    public static float waterLevel = -10000f;

    /// <summary>
    /// There is a single global level here: point and waveFactor are ignored, and tar never has a
    /// surface. The game's version finds the liquid at the point and adds its waves. -10000 still
    /// means no liquid.
    /// </summary>
    public static float GetLiquidLevel(Vector3 point, float waveFactor, LiquidType type) => type == LiquidType.Water ? waterLevel : -10000f;
}

/// <summary>Stand-in only: builds what the game's prefabs would.</summary>
public static class World
{
    public static readonly Shader BodyShader = Shader.Register("Custom/Creature", "LOD_FADE_CROSSFADE");
    public static readonly Shader PickableShader = Shader.Register("Custom/Vegetation", "_CAMCULL_ON");

    public static Terminal Console { get; private set; }

    /// <summary>The game camera, the local player at the origin, the HUD, damage texts and the console.</summary>
    public static void Spawn()
    {
        SpawnCamera();
        SpawnPlayer(Vector3.zero);
        SpawnHud();
        new GameObject("DamageText").AddComponent<DamageText>();
        Console = new GameObject("Console").AddComponent<Terminal>();
    }

    public static GameCamera SpawnCamera()
    {
        GameObject root = new GameObject("GameCamera", typeof(Camera));
        GameObject sky = new GameObject("SkyCamera", typeof(Camera));
        sky.transform.SetParent(root.transform, false);
        GameCamera gameCamera = root.AddComponent<GameCamera>();
        gameCamera.m_skyCamera = sky.GetComponent<Camera>();
        return gameCamera;
    }

    private static Transform Node(string name, Transform parent, Vector3 local)
    {
        Transform node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = local;
        return node;
    }

    /// <summary>A visible part: a mesh renderer on the body shader.</summary>
    public static GameObject Model(string name, Transform parent, Vector3 local)
    {
        Transform node = Node(name, parent, local);
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        node.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(BodyShader) { name = name } };
        return node.gameObject;
    }

    public static Player SpawnPlayer(Vector3 position)
    {
        GameObject root = new GameObject("Player", typeof(Rigidbody));
        root.transform.position = position;
        Transform visual = Node("Visual", root.transform, Vector3.zero);
        Transform hips = Node("Hips", visual, new Vector3(0f, 1f, 0f));
        Transform spine = Node("Spine", hips, new Vector3(0f, 0.3f, 0f));
        Transform neck = Node("Neck", spine, new Vector3(0f, 0.2f, 0f));
        Transform head = Node("Head", neck, new Vector3(0f, 0.1f, 0f));
        Transform leftShoulder = Node("LeftShoulder", spine, new Vector3(-0.2f, 0.15f, 0f));
        Transform leftForearm = Node("LeftForeArm", leftShoulder, new Vector3(-0.3f, 0f, 0f));
        Transform leftHand = Node("LeftHand", leftForearm, new Vector3(-0.25f, 0f, 0f));
        Transform rightShoulder = Node("RightShoulder", spine, new Vector3(0.2f, 0.15f, 0f));
        Transform rightForearm = Node("RightForeArm", rightShoulder, new Vector3(0.3f, 0f, 0f));
        Transform rightHand = Node("RightHand", rightForearm, new Vector3(0.25f, 0f, 0f));
        Transform[] bones = { hips, spine, neck, head, leftShoulder, leftForearm, leftHand, rightShoulder, rightForearm, rightHand };

        SkinnedMeshRenderer body = Node("Body", visual, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        Matrix4x4[] bindposes = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++) bindposes[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
        body.sharedMesh = new Mesh { bindposes = bindposes, blendShapeCount = 2 };
        body.bones = bones;
        body.rootBone = hips;
        body.sharedMaterials = new[] { new Material(BodyShader) { name = "Body" } };
        body.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f));
        MeshRenderer lowDetail = Model("BodyLow", visual, Vector3.zero).GetComponent<MeshRenderer>();
        LODGroup lodGroup = visual.gameObject.AddComponent<LODGroup>();
        lodGroup.SetLODs(new[] { new LOD(0.3f, new Renderer[] { body }), new LOD(0.05f, new Renderer[] { lowDetail }) });
        lodGroup.fadeMode = LODFadeMode.CrossFade;
        lodGroup.animateCrossFading = true;
        lodGroup.localReferencePoint = new Vector3(0f, 1f, 0f);

        CharacterAnimEvent animEvent = visual.gameObject.AddComponent<CharacterAnimEvent>();
        animEvent.m_leftShoulder = leftShoulder;
        animEvent.m_rightShoulder = rightShoulder;
        VisEquipment equipment = root.AddComponent<VisEquipment>();
        equipment.m_leftHand = Node("LeftHand_Attach", leftHand, new Vector3(-0.05f, 0f, 0f));
        equipment.m_rightHand = Node("RightHand_Attach", rightHand, new Vector3(0.05f, 0f, 0f));
        equipment.m_helmet = Node("Helmet_Attach", head, new Vector3(0f, 0.1f, 0f));
        equipment.m_bodyModel = body;
        equipment.m_hairItemInstance = Model("Hair", head, new Vector3(0f, 0.12f, -0.02f));
        equipment.m_beardItemInstance = Model("Beard", head, new Vector3(0f, -0.08f, 0.08f));

        Player player = root.AddComponent<Player>();
        player.m_eye = Node("EyePos", root.transform, new Vector3(0f, 1.7f, 0.1f));
        player.m_head = head;
        player.m_visual = visual.gameObject;
        player.m_lodGroup = lodGroup;
        player.m_originalLocalRef = lodGroup.localReferencePoint;
        Player.m_localPlayer = player;
        return player;
    }

    public static Hud SpawnHud()
    {
        GameObject root = new GameObject("Hud", typeof(RectTransform));
        Hud hud = root.AddComponent<Hud>();
        hud.m_crosshair = new GameObject("Crosshair", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        hud.m_crosshairBow = new GameObject("CrosshairBow", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        GameObject health = new GameObject("HealthPanel", typeof(RectTransform));
        hud.m_healthPanel = health.GetComponent<RectTransform>();
        hud.m_healthPanel.sizeDelta = new Vector2(200f, 40f);
        hud.m_healthPanel.position = new Vector3(160f, 80f, 0f);
        hud.m_shipHudRoot = new GameObject("ShipHud", typeof(RectTransform));
        hud.m_shipHudRoot.SetActive(false);
        hud.m_shipControlsRoot = new GameObject("ShipControls", typeof(RectTransform));
        foreach (GameObject part in new[] { hud.m_crosshair.gameObject, hud.m_crosshairBow.gameObject, health, hud.m_shipHudRoot })
        {
            part.transform.SetParent(root.transform, false);
        }
        hud.m_shipControlsRoot.transform.SetParent(hud.m_shipHudRoot.transform, false);
        return hud;
    }

    /// <summary>A ship the player steers, with its rudder behind the helm.</summary>
    public static Ship SpawnShip(Vector3 rudderPosition)
    {
        Ship ship = new GameObject("Ship").AddComponent<Ship>();
        ship.m_rudderObject = Model("Rudder", ship.transform, rudderPosition);
        return ship;
    }

    /// <summary>A cart joined to the puller's body.</summary>
    public static Vagon SpawnCart(GameObject puller)
    {
        Vagon cart = new GameObject("Cart", typeof(Rigidbody)).AddComponent<Vagon>();
        cart.AttachTo(puller);
        return cart;
    }

    /// <summary>A pickable whose material hides it near the camera.</summary>
    public static Pickable SpawnPickable(Vector3 position)
    {
        GameObject plant = new GameObject("Pickable");
        plant.transform.position = position;
        Material material = new Material(PickableShader) { name = "Plant" };
        material.EnableKeyword("_CAMCULL_ON");
        material.SetFloat("_CamCull", 1f);
        plant.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        return plant.AddComponent<Pickable>();
    }
}
