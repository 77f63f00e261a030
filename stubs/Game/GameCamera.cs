// Stand-in for the game's camera (GameCamera) and Utils. Not the game: LateUpdate runs
// UpdateCamera, which zooms by scroll, shows or hides the local player, places the camera from
// GetCameraPosition and sets the FOV of the main and sky cameras from m_fov.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 1f;
    public float m_fov = 70f;
    public float m_nearClipPlaneMax = 0.3f;
    public Camera m_skyCamera;
    public Vector3 m_fpsOffset = new Vector3(0.3f, 0.2f, 0f);
    private float m_fovBase;
    private float m_distance = 4f;
    private Vector3 m_currentBaseOffset = new Vector3(0f, 1.5f, 0f);
    private Vector3 m_playerPos;
    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
        m_fovBase = m_fov;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    /// <summary>Stand-in only: the current zoom distance.</summary>
    public float Distance => m_distance;
    internal float FovBase => m_fovBase;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        Camera camera = GetComponent<Camera>();
        if (player == null) return;
        if (!m_freeFly)
        {
            float max = player.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
            m_distance = Mathf.Clamp(m_distance - Input.scroll * m_zoomSens, m_minDistance, max);
            player.SetVisible(m_distance > m_minDistance);
            m_playerPos = player.transform.position;
            GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
            transform.position = pos;
            transform.rotation = rot;
            camera.nearClipPlane = m_nearClipPlaneMax;
        }
        camera.fieldOfView = m_fov;
        if (m_skyCamera != null) m_skyCamera.fieldOfView = m_fov;
    }

    /// <summary>Looks along the player's look direction from behind the followed position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        rot = Quaternion.LookRotation(player.GetLookDir());
        Vector3 target = m_playerPos + m_currentBaseOffset + rot * m_fpsOffset;
        pos = target - rot * Vector3.forward * m_distance;
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}
