/*
 * Checks the HUD side of first person: crosshair and bow-circle rules per item and setting, the
 * HUD hide key, the ship panel, where damage numbers appear and the grapple FOV. Settings are
 * changed through the "ffpov" console command, whose frame lets each new value take effect before
 * the assertion. The last tests check that destroying the plug-in leaves the game as if it had
 * never loaded, and the limits of the CameraFeatures helpers.
 */
using System.Linq;
using AlbeRel.FirstPersonPOV;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FirstPersonPOV.Tests
{
    public class HudTests
    {
        [Fact]
        public void TheCrosshairFollowsItsRulesInFirstPersonAndTheHudKeyFlipsOncePerPress()
        {
            using GameHarness game = new GameHarness();
            Hud hud = Hud.instance;
            game.ZoomIn();
            // In first person with no special state, the crosshair is hidden by default.
            Assert.False(hud.m_crosshair.enabled);
            game.Player.Sneaking = true;
            game.Frames();
            // Sneaking brings the crosshair back.
            Assert.True(hud.m_crosshair.enabled);
            game.Player.Sneaking = false;
            game.Type("ffpov ShowCrosshairOtherwise on");
            Assert.True(hud.m_crosshair.enabled);
            game.Player.EquipItem(GameHarness.Item("$item_hammer", ItemDrop.ItemData.ItemType.Tool));
            game.Type("ffpov ShowCrosshairWithHammer off");
            // With the hammer equipped its own setting wins over ShowCrosshairOtherwise.
            Assert.False(hud.m_crosshair.enabled);
            game.ZoomOut();
            // The crosshair rules only apply in first person; zoomed out the game shows it again.
            Assert.True(hud.m_crosshair.enabled);

            game.ZoomIn();
            game.Player.DrawingBow = true;
            game.Frames();
            Assert.True(hud.m_crosshairBow.enabled);
            game.Type("ffpov ShowBowDrawCircle off");
            Assert.False(hud.m_crosshairBow.enabled);

            Input.Press(KeyCode.F1);
            // Three frames with F1 held still flip the HUD only once.
            game.Frames(3);
            Assert.True(hud.m_userHidden);
            Input.Press(KeyCode.LeftControl);
            Input.Press(KeyCode.F1);
            game.Frames();
            // Control+F1 leaves the HUD as it was.
            Assert.True(hud.m_userHidden);
            Input.Release(KeyCode.LeftControl);
            Input.Press(KeyCode.F1);
            game.Frames();
            Assert.False(hud.m_userHidden);
        }

        [Fact]
        public void EachItemHasItsCrosshairRule()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            // A crossbow is a two-handed weapon with bow draw, so it falls under the bow setting
            // rather than ShowCrosshairOtherwise.
            var rules = new (ItemDrop.ItemData Item, string Setting)[]
            {
                (GameHarness.Item("$item_cultivator", ItemDrop.ItemData.ItemType.Tool), "ShowCrosshairWithCultivator"),
                (GameHarness.Item("$item_hoe", ItemDrop.ItemData.ItemType.Tool), "ShowCrosshairWithHoe"),
                (GameHarness.Item("$item_crossbow", ItemDrop.ItemData.ItemType.TwoHandedWeapon, true), "ShowCrosshairWithBow"),
                (GameHarness.Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon), "ShowCrosshairOtherwise"),
                (GameHarness.Item("$item_bow", ItemDrop.ItemData.ItemType.Bow), "ShowCrosshairWithBow"),
            };
            foreach (var rule in rules)
            {
                game.Player.EquipItem(rule.Item);
                game.Type("ffpov " + rule.Setting + " off");
                // The item name is the failure message, so a failing rule names its item.
                Assert.False(Hud.instance.m_crosshair.enabled, rule.Item.m_shared.m_name);
                game.Type("ffpov " + rule.Setting + " on");
                Assert.True(Hud.instance.m_crosshair.enabled, rule.Item.m_shared.m_name);
            }
        }

        [Fact]
        public void SteeringWidensTheZoomAndThePanelFollowsTheRudder()
        {
            using GameHarness game = new GameHarness();
            Ship ship = World.SpawnShip(new Vector3(0f, 1f, 3f));
            game.Player.ControlledShip = ship;
            game.ZoomOut();
            // While steering, the zoom goes out to 24 even though the boat maximum field reads 6.
            Assert.Equal(24f, game.GameCamera.Distance);
            Assert.Equal(6f, game.GameCamera.m_maxDistanceBoat);
            game.Player.ControlledShip = null;
            game.Frames();
            // Once the player lets go of the ship, the next frame brings the distance back to 6.
            Assert.Equal(6f, game.GameCamera.Distance);

            game.Player.ControlledShip = ship;
            game.ZoomIn();
            GameObject panel = Hud.instance.m_shipControlsRoot;
            Assert.True(panel.activeSelf);
            // The panel sits at the screen point of (0, 1.6, 3), 0.6 above the ship's origin,
            // rather than at its usual spot.
            Assert.Equal(game.Camera.WorldToScreenPoint(new Vector3(0f, 1.6f, 3f)), panel.transform.position);
            ship.m_rudderObject.transform.localPosition = new Vector3(0f, 1f, -3f);
            game.Frames();
            // With the rudder moved to local (0, 1, −3), the panel is hidden in first person.
            Assert.False(panel.activeSelf);
            game.ZoomOut();
            Assert.True(panel.activeSelf);
            // Out of first person the panel is active again at the game's own panel position.
            Assert.Equal(Hud.instance.m_shipControlsPosition, panel.transform.position);
        }

        [Fact]
        public void OwnDamageNumbersRiseAboveTheHealthPanel()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            DamageText damage = DamageText.instance;
            damage.AddInworldText(0, new Vector3(0f, 1f, 2f), 1f, 12f, true);
            damage.AddInworldText(0, new Vector3(0f, 1f, 2f), 1f, 7f, false);
            // Three texts: own with type 0, not own with type 0, and own with type 4; only the
            // first is expected to move to the health panel's parent.
            damage.AddInworldText(4, new Vector3(0f, 1f, 2f), 1f, 5f, true);
            game.Frames();
            RectTransform[] texts = damage.Texts().ToArray();
            RectTransform health = Hud.instance.m_healthPanel;
            Assert.Same(health.parent, texts[0].parent);
            Assert.Same(damage.transform, texts[1].parent);
            Assert.Same(damage.transform, texts[2].parent);
            float height = texts[0].position.y;
            // The number must start above the top edge of the health panel's rect.
            Assert.True(height > health.position.y + health.rect.yMax, height.ToString());
            game.Frames(10);
            // Ten frames later the number has risen further.
            Assert.True(texts[0].position.y > height);

            game.Type("ffpov PlayerDamageText World");
            // Switching PlayerDamageText to World sends the already moved text back under the
            // DamageText object.
            Assert.Same(damage.transform, texts[0].parent);
        }

        [Fact]
        public void AtMostSixteenNumbersAreHeldAndANewOwnerTakesOver()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            DamageText damage = DamageText.instance;
            // Seventeen own numbers are added, but only sixteen are held afterwards.
            for (int i = 0; i < 17; i++) damage.AddInworldText(1, Vector3.zero, 1f, i, true);
            game.Frames();
            RectTransform[] texts = damage.Texts().ToArray();
            Assert.Equal(16, texts.Length);
            Assert.All(texts, text => Assert.Same(Hud.instance.m_healthPanel.parent, text.parent));

            DamageText other = new GameObject("OtherDamageText").AddComponent<DamageText>();
            other.AddInworldText(1, Vector3.zero, 1f, 3f, true);
            game.Frames();
            // When another DamageText instance adds a number, the first instance's texts all go
            // back to it and the new one's text moves to the health panel.
            Assert.All(texts, text => Assert.Same(damage.transform, text.parent));
            Assert.Same(Hud.instance.m_healthPanel.parent, other.Texts().Single().parent);
        }

        [Fact]
        public void TheGrappleWidensTheFirstPersonFov()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            GrapplingPoint grapple = new GameObject("Grapple").AddComponent<GrapplingPoint>();
            grapple.Activate(game.Player);
            game.Frames();
            // An active grapple widens the first-person FOV from 85 to 90; deactivating returns it
            // to 85.
            Assert.Equal(90f, game.Camera.fieldOfView);
            grapple.Deactivate();
            game.Frames();
            Assert.Equal(85f, game.Camera.fieldOfView);

            game.Type("ffpov GrapplingFovEffect off");
            grapple.Activate(game.Player);
            game.Frames();
            Assert.Equal(85f, game.Camera.fieldOfView);
        }

        [Fact]
        public void AfterUnloadTheGameRunsAsWithoutThePlugin()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            game.Player.EquipItem(GameHarness.Item("$item_helmet", ItemDrop.ItemData.ItemType.Helmet));
            game.DestroyPlugin();
            // Destroying the plug-in removes every Harmony patch under its GUID at once.
            Assert.False(Harmony.HasAnyPatches(FirstPersonPOVPlugin.PluginGuid));
            game.Frames();
            // Without the plug-in, full zoom-in leaves the camera at the game's own offset, not at
            // the eye.
            Assert.Equal(new Vector3(0.3f, 1.7f, -1f), game.Camera.transform.position);
            game.Look(0f, -60f);
            Assert.Equal(60f, game.Player.GetLookPitch());
            Assert.Equal(70f, game.Camera.fieldOfView);
            Assert.Equal(0.3f, game.Camera.nearClipPlane);
            Assert.False(game.Player.IsVisible());
            Transform head = game.Part("Head");
            Renderer body = game.Part("Body").GetComponent<Renderer>();
            Material material = body.sharedMaterial;
            // Reads head scale, body material and the helmet's render switch during the gameplay
            // camera's render, where first-person changes would show.
            var seen = game.DuringRender(() => (head.localScale, body.sharedMaterial, game.Part("$item_helmet").GetComponent<Renderer>().forceRenderingOff));
            Assert.Equal(Vector3.one, seen.Item1);
            Assert.Same(material, seen.Item2);
            Assert.False(seen.Item3);
        }

        [Fact]
        public void CameraFeatureLimits()
        {
            Assert.Equal(new Vector3(0f, 0f, 2f), CameraFeatures.EyeForward(Quaternion.identity, 2f));
            // Each expected value equals the first argument plus the second minus the third (90 +
            // 75 − 70 = 95), or just the first when the flag is false or the third is 0.
            Assert.Equal(95f, CameraFeatures.Fov(90f, 75f, 70f, true));
            Assert.Equal(90f, CameraFeatures.Fov(90f, 75f, 70f, false));
            Assert.Equal(90f, CameraFeatures.Fov(90f, 75f, 0f, true));
            // 175 + 90 − 70 = 195 and 5 + 10 − 70 = −55, so the result is held to the range 1 to
            // 179.
            Assert.Equal(179f, CameraFeatures.Fov(175f, 90f, 70f, true));
            Assert.Equal(1f, CameraFeatures.Fov(5f, 10f, 70f, true));
            // At 60 the opacity is held to at most 0.4, a lower value such as 0.3 stays, at 150 it
            // is 0, and with the flag false it is unchanged.
            Assert.Equal(0.4f, CameraFeatures.ShieldOpacity(1f, 60f, true), 4);
            Assert.Equal(0.3f, CameraFeatures.ShieldOpacity(0.3f, 60f, true), 4);
            Assert.Equal(0f, CameraFeatures.ShieldOpacity(1f, 150f, true));
            Assert.Equal(1f, CameraFeatures.ShieldOpacity(1f, 60f, false));
            // Roll opacity is held to at most 0.1 while lower values pass through.
            Assert.Equal(0.1f, CameraFeatures.RollOpacity(0.8f, true));
            Assert.Equal(0.05f, CameraFeatures.RollOpacity(0.05f, true));
            Assert.Equal(16f, CameraFeatures.HelmLimit(2f, 10f));
            Assert.Equal(2f, CameraFeatures.HelmLimit(2f, 0.5f));
        }
    }
}
