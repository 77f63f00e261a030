/*
 * Drives the whole first-person view through GameHarness frames and checks renderer, material and
 * transform state both inside a camera render and after it. The cases are: body fade while looking
 * down and dodging, the see-through blocking shield, the hidden head with shadow-only copies, the
 * drawn-bow hand line, the underwater screen tint, and pickable near-camera culling. Each test
 * compares the tuple returned by DuringRender with the same state read once it returns, showing
 * that the changes hold only for the render. Console commands typed through the harness switch
 * settings between phases.
 */
using System.Collections.Generic;
using AlbeRel.FirstPersonPOV;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FirstPersonPOV.Tests
{
    public class BodyTests
    {
        private static readonly int Fade = Shader.PropertyToID("unity_LODFade");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Reads the renderer's property block for one material slot. For the colour id, only the
        /// colour's alpha is returned, in w, with the other parts zero. Any other id is read as a
        /// vector. A slot with no block reads as all zeros.
        /// </summary>
        private static Vector4 Block(Renderer renderer, int index, int id)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, index);
            return id == ColorId ? new Vector4(0f, 0f, 0f, block.GetColor(id).a) : block.GetVector(id);
        }

        [Fact]
        public void LookingDownFadesTheBodyForTheRenderOnly()
        {
            using GameHarness game = new GameHarness();
            game.ZoomIn();
            game.Look(0f, -30f);
            game.Frames(20);
            // The expected opacity comes from LookMath for the player's current pitch and 20. The
            // test first checks that the look down gives a partial fade, between 0.5 and 0.95.
            float opacity = LookMath.BodyOpacity(game.Player.GetLookPitch(), 20f);
            Assert.InRange(opacity, 0.5f, 0.95f);
            SkinnedMeshRenderer body = game.Part("Body").GetComponent<SkinnedMeshRenderer>();
            Renderer low = game.Part("BodyLow").GetComponent<Renderer>();
            LODGroup group = game.Player.GetComponentInChildren<LODGroup>(true);
            Material original = body.sharedMaterial;

            // Inside the render, the body is expected to show a different material with
            // LOD_FADE_CROSSFADE enabled and unity_LODFade carrying the opacity in x and y with 0
            // in z. The low LOD renderer is forced off and the group is cut to one LOD.
            // Afterwards, the original material, the empty block, the visible low renderer and
            // both LODs must be back.
            var seen = game.DuringRender(() => (body.sharedMaterial, Block(body, 0, Fade), low.forceRenderingOff, group.GetLODs().Length));
            Assert.NotSame(original, seen.Item1);
            Assert.True(seen.Item1.IsKeywordEnabled("LOD_FADE_CROSSFADE"));
            Assert.Equal(opacity, seen.Item2.x, 4);
            Assert.Equal(opacity, seen.Item2.y, 4);
            Assert.Equal(0f, seen.Item2.z);
            Assert.True(seen.Item3);
            Assert.Equal(1, seen.Item4);

            Assert.Same(original, body.sharedMaterial);
            Assert.False(body.HasPropertyBlock());
            Assert.False(low.forceRenderingOff);
            Assert.Equal(2, group.GetLODs().Length);

            // Dodging forces the fade to 0.1. It is still 0.1 100 frames after dodging stops and
            // is back to the look-down opacity 20 frames later, so the return is held and then
            // timed.
            game.Player.Dodging = true;
            Assert.Equal(0.1f, game.DuringRender(() => Block(body, 0, Fade).x), 4);
            game.Player.Dodging = false;
            game.Frames(100);
            Assert.Equal(0.1f, game.DuringRender(() => Block(body, 0, Fade).x), 4);
            game.Frames(20);
            Assert.Equal(opacity, game.DuringRender(() => Block(body, 0, Fade).x), 4);
        }

        [Fact]
        public void ABlockingShieldGetsAnAlphaBlendedCopy()
        {
            using GameHarness game = new GameHarness();
            game.Player.EquipItem(GameHarness.Item("$item_shield", ItemDrop.ItemData.ItemType.Shield));
            game.ZoomIn();
            Renderer shield = game.Part("$item_shield").GetComponent<Renderer>();
            Renderer body = game.Part("Body").GetComponent<Renderer>();
            game.Player.Blocking = true;
            // While blocking, the shield is drawn with an alpha-blended Standard copy in queue
            // 3000 whose colour alpha is 0.1, and the body gets no property block. Once blocking
            // stops, the shield's Custom/Creature material is drawn again.
            var seen = game.DuringRender(() => (shield.sharedMaterial, Block(shield, 0, ColorId).w, body.HasPropertyBlock()));
            Assert.Equal("Standard", seen.Item1.shader.name);
            Assert.True(seen.Item1.IsKeywordEnabled("_ALPHABLEND_ON"));
            Assert.Equal(3000, seen.Item1.renderQueue);
            Assert.Equal(0.1f, seen.Item2, 4);
            Assert.False(seen.Item3);
            game.Player.Blocking = false;
            Assert.Equal("Custom/Creature", game.DuringRender(() => shield.sharedMaterial.shader.name));
        }

        [Fact]
        public void TheHeadHidesAndTheShadowFollowsShowPlayerShadow()
        {
            using GameHarness game = new GameHarness();
            game.Player.EquipItem(GameHarness.Item("$item_helmet", ItemDrop.ItemData.ItemType.Helmet));
            game.ZoomIn();
            Transform head = game.Part("Head");
            Renderer body = game.Part("Body").GetComponent<Renderer>();
            Renderer[] attachments = { game.Part("Hair").GetComponent<Renderer>(), game.Part("Beard").GetComponent<Renderer>(),
                game.Part("$item_helmet").GetComponent<Renderer>() };
            // Counts only copies that are enabled and cast shadows only. The true argument also
            // walks inactive children, so disabled copies are skipped by the check rather than
            // missed by the search.
            List<Renderer> Shadows()
            {
                List<Renderer> shown = new List<Renderer>();
                foreach (FirstPersonShadow copy in game.Player.GetComponentsInChildren<FirstPersonShadow>(true))
                {
                    Renderer renderer = copy.GetComponent<Renderer>();
                    if (renderer.enabled && renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) shown.Add(renderer);
                }
                return shown;
            }

            // During the render, the head is scaled to 0.0001, hair, beard and helmet are forced
            // off, the body casts no shadow and five shadow-only copies stand in for them. After
            // the render, scale, visibility and the body's shadow mode are back and no copy is
            // enabled.
            var seen = game.DuringRender(() => (head.localScale, attachments[0].forceRenderingOff && attachments[1].forceRenderingOff &&
                attachments[2].forceRenderingOff, body.shadowCastingMode, Shadows().Count));
            Assert.Equal(0.0001f, seen.Item1.x, 6);
            Assert.True(seen.Item2);
            Assert.Equal(ShadowCastingMode.Off, seen.Item3);
            Assert.Equal(5, seen.Item4);
            Assert.Equal(Vector3.one, head.localScale);
            Assert.False(attachments[0].forceRenderingOff);
            Assert.Equal(ShadowCastingMode.On, body.shadowCastingMode);
            Assert.Empty(Shadows());

            // With ShowPlayerShadow turned off, no shadow copy may be shown even during the
            // render.
            game.Type("ffpov ShowPlayerShadow off");
            Assert.Equal(0, game.DuringRender(() => Shadows().Count));
        }

        [Fact]
        public void DrawingABowTurnsTheHandLineOntoTheViewAndRollsTheHands()
        {
            using GameHarness game = new GameHarness();
            game.Player.EquipItem(GameHarness.Item("$item_bow", ItemDrop.ItemData.ItemType.Bow, true));
            game.ZoomIn();
            Transform left = game.Part("LeftHand"), right = game.Part("RightHand"), shoulder = game.Part("LeftShoulder");
            game.Player.DrawingBow = true;
            game.Frames(60);
            // After 60 frames of drawing, the line from the right hand to the left must point
            // along the camera's forward to within a dot product of 0.9999. The shoulder's local
            // rotation and position must stay at their rest values.
            var posed = game.DuringRender(() => (left.position - right.position, left.rotation, game.Camera.transform.forward));
            Assert.True(Vector3.Dot(posed.Item1.normalized, posed.Item3) > 0.9999f, "hand line " + posed.Item1);
            Assert.Equal(Quaternion.identity, shoulder.localRotation);
            Assert.Equal(new Vector3(-0.2f, 0.15f, 0f), shoulder.localPosition);

            // Setting the roll to 0 changes the left hand's rotation by 75 degrees, which is the
            // roll applied by default. After the bow is released, the hands must return to their
            // rest spacing: half the x gap is -0.75, so the left hand sits 1.5 units left of the
            // right.
            game.Type("ffpov DrawnBowRollDegrees 0");
            game.Frames(60);
            Quaternion unrolled = game.DuringRender(() => left.rotation);
            Assert.Equal(75f, Quaternion.Angle(posed.Item2, unrolled), 0);

            game.Player.DrawingBow = false;
            game.Frames(60);
            Assert.Equal(new Vector3(-0.75f, 0f, 0f).x, game.DuringRender(() => left.position - right.position).x * 0.5f, 2);
        }

        [Fact]
        public void UnderwaterTheScreenTurnsBlueAndFadesAfterLeaving()
        {
            using GameHarness game = new GameHarness();
            Color grey = game.Camera.backgroundColor;
            game.ZoomIn();
            // A water level of 1.66 puts the camera under water: blue must stay within 0.1 of grey
            // while red drops more than 0.2 below it. After the water drops, red is part-way back
            // after 5 frames and fully grey 10 frames later.
            Floating.waterLevel = 1.66f;
            game.Frames();
            Color under = game.Camera.screenColor;
            Assert.True(under.b > grey.b - 0.1f && under.r < grey.r - 0.2f, under.ToString());

            Floating.waterLevel = -10000f;
            game.Frames(5);
            Color leaving = game.Camera.screenColor;
            Assert.True(leaving.r > under.r && leaving.r < grey.r, leaving.ToString());
            game.Frames(10);
            Assert.Equal(grey.r, game.Camera.screenColor.r, 4);

            // With UnderwaterBlur off, the screen stays grey even with the water at 2.
            game.Type("ffpov UnderwaterBlur off");
            Floating.waterLevel = 2f;
            game.Frames();
            Assert.Equal(grey.r, game.Camera.screenColor.r, 4);
            game.Type("ffpov UnderwaterBlur on");
            game.ZoomOut();
            Assert.Equal(grey.r, game.Camera.screenColor.r, 4);
        }

        [Fact]
        public void PickablesStopCullingNearTheCameraInFirstPerson()
        {
            using GameHarness game = new GameHarness();
            // A spawned pickable's copy carries HideAndDontSave with camera culling on. Zooming in
            // turns the keyword and _CamCull off, and zooming out turns them back on.
            Pickable pickable = World.SpawnPickable(new Vector3(0f, 0f, 2f));
            Renderer renderer = pickable.GetComponent<Renderer>();
            Material copy = renderer.sharedMaterial;
            Assert.Equal(HideFlags.HideAndDontSave, copy.hideFlags);
            Assert.True(copy.IsKeywordEnabled("_CAMCULL_ON"));
            Assert.Equal(1f, copy.GetFloat("_CamCull"));

            game.ZoomIn();
            Assert.False(copy.IsKeywordEnabled("_CAMCULL_ON"));
            Assert.Equal(0f, copy.GetFloat("_CamCull"));
            game.ZoomOut();
            Assert.True(copy.IsKeywordEnabled("_CAMCULL_ON"));
            Assert.Equal(1f, copy.GetFloat("_CamCull"));

            // Destroying the pickable must hand its renderer a material with no hide flags and
            // destroy the copy. That is checked with == null because the destroyed object still
            // has a reference.
            Object.Destroy(pickable.gameObject);
            Assert.NotSame(copy, renderer.sharedMaterial);
            Assert.Equal(HideFlags.None, renderer.sharedMaterial.hideFlags);
            Assert.True(copy == null);
        }
    }
}
