// Stand-in for the game's HUD (Hud) and damage numbers (DamageText). Not the game: Hud.Update runs
// UpdateCrosshair and UpdateShipHud; DamageText.LateUpdate ages, places and expires world texts.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public RectTransform m_healthPanel;
    public GameObject m_shipHudRoot;
    public GameObject m_shipControlsRoot;
    /// <summary>Where the game draws the ship controls panel.</summary>
    public Vector3 m_shipControlsPosition = new Vector3(960f, 160f, 0f);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateCrosshair(player, player.IsDrawingBow() ? 1f : 0f);
        UpdateShipHud(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        m_crosshair.enabled = true;
        m_crosshairBow.enabled = bowDrawPercentage > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateShipHud(Player player, float dt)
    {
        bool steering = player.GetControlledShip() != null;
        m_shipHudRoot.SetActive(steering);
        if (steering) m_shipControlsRoot.transform.position = m_shipControlsPosition;
    }
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    public float m_textDuration = 1.5f;
    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public float m_duration;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Stand-in only: the texts shown now.</summary>
    public IEnumerable<RectTransform> Texts()
    {
        foreach (WorldTextInstance text in m_worldTexts) yield return text.m_gui.GetComponent<RectTransform>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(int type, Vector3 pos, float distance, float dmg, bool mySelf)
    {
        GameObject gui = new GameObject("DamageText", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        // The type argument is a plain int and is ignored, so the text is always the damage as a
        // whole number; the game's DamageText takes a TextType there and picks the text's colour
        // from it.
        gui.AddComponent<TMP_Text>().text = dmg.ToString("0", CultureInfo.InvariantCulture);
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = gui, m_duration = m_textDuration });
    }

    private void LateUpdate() => UpdateWorldTexts(Time.deltaTime);

    /// <summary>Ages each text, places it over its world point rising with age, and expires it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWorldTexts(float dt)
    {
        Camera camera = Utils.GetMainCamera();
        for (int index = m_worldTexts.Count - 1; index >= 0; index--)
        {
            WorldTextInstance text = m_worldTexts[index];
            text.m_timer += dt;
            if (text.m_timer > text.m_duration)
            {
                Destroy(text.m_gui);
                m_worldTexts.RemoveAt(index);
                continue;
            }
            if (camera != null) text.m_gui.transform.position = camera.WorldToScreenPoint(text.m_worldPos) + new Vector3(0f, text.m_timer * 20f, 0f);
        }
    }
}
