/*
 * Tests the first-person body rules one at a time: fading a renderer's body-shader materials,
 * rebuilding shadow copies after a mesh swap, the bow pose's bone checks, the water screen
 * strength and the clearance sampling behind it, and sharing pickable material copies. Most tests
 * open a GameHarness with using, so it is disposed when the test ends. The two water tests build
 * only what they need, and the clearance test destroys its own camera. Each test calls the type
 * under test directly and asserts on renderer, material and transform state afterwards.
 */
using AlbeRel.FirstPersonPOV;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FirstPersonPOV.Tests
{
    public class BodyRulesTests
    {
        [Fact]
        public void ShaderFadeSkipsMaterialsWithoutTheKeywordAndShadowsOnlyRenderers()
        {
            using GameHarness game = new GameHarness();
            Material plain = new Material(Shader.Find("Standard"));
            Material fading = new Material(World.BodyShader);
            MeshRenderer mixed = new GameObject("Mixed").AddComponent<MeshRenderer>();
            mixed.sharedMaterials = new[] { plain, fading };
            MeshRenderer shadow = new GameObject("Shadow").AddComponent<MeshRenderer>();
            shadow.sharedMaterials = new[] { fading };
            shadow.shadowCastingMode = ShadowCastingMode.ShadowsOnly;

            BodyShaderFade.Apply(mixed, 0.5f);
            BodyShaderFade.Apply(shadow, 0.5f);
            // sharedMaterials returns a fresh array each time, so each read here shows the
            // renderer's slots as they are at that moment.
            Assert.Same(plain, mixed.sharedMaterials[0]);
            Assert.NotSame(fading, mixed.sharedMaterials[1]);
            Assert.Same(fading, shadow.sharedMaterial);
            // After Restore, the original body-shader material must be back in slot 1. Cleanup
            // runs last so the faded copy is not left behind.
            BodyShaderFade.Restore();
            Assert.Same(fading, mixed.sharedMaterials[1]);
            BodyShaderFade.Cleanup();
        }

        [Fact]
        public void FirstPersonBodyRebuildsACopyAfterAMeshChange()
        {
            using GameHarness game = new GameHarness();
            FirstPersonBody body = new FirstPersonBody();
            Transform head = game.Part("Head");
            MeshFilter hair = game.Part("Hair").GetComponent<MeshFilter>();
            // Counts FirstPersonShadow copies whose MeshFilter shares the given mesh. The true
            // argument includes inactive children, so copies switched off by Restore are still
            // counted.
            int CopiesOf(Mesh mesh)
            {
                int count = 0;
                foreach (FirstPersonShadow copy in game.Player.GetComponentsInChildren<FirstPersonShadow>(true))
                {
                    if (copy.GetComponent<MeshFilter>()?.sharedMesh == mesh) count++;
                }
                return count;
            }

            body.Apply(game.Player.transform, head, null, hair.transform, null, true);
            // One copy of the hair mesh is expected to outlive Restore. After the hair gets a new
            // mesh, the next Apply must drop the old copy and build exactly one for the new mesh.
            body.Restore();
            Mesh old = hair.sharedMesh;
            Assert.Equal(1, CopiesOf(old));
            hair.sharedMesh = new Mesh();
            body.Apply(game.Player.transform, head, null, hair.transform, null, true);
            Assert.Equal(0, CopiesOf(old));
            Assert.Equal(1, CopiesOf(hair.sharedMesh));
            body.Cleanup();
            Assert.Empty(game.Player.GetComponentsInChildren<FirstPersonShadow>(true));
        }

        [Fact]
        public void BowPoseRefusesBonesNotUnderTheirShoulders()
        {
            using GameHarness game = new GameHarness();
            BowPose pose = new BowPose();
            Transform leftShoulder = game.Part("LeftShoulder"), rightShoulder = game.Part("RightShoulder");
            Transform leftHand = game.Part("LeftHand"), rightHand = game.Part("RightHand");
            // Three refused setups: hands passed to the wrong sides, one shoulder given twice, and
            // a valid setup applied with 0 instead of 1. Only the last call with 1 succeeds. Reset
            // must then put the shoulder's local rotation back to identity.
            pose.Configure(leftShoulder, rightShoulder, rightHand, leftHand, true);
            Assert.False(pose.Apply(Vector3.forward, 1f));
            pose.Configure(leftShoulder, leftShoulder, leftHand, rightHand, true);
            Assert.False(pose.Apply(Vector3.forward, 1f));
            pose.Configure(leftShoulder, rightShoulder, leftHand, rightHand, true);
            Assert.False(pose.Apply(Vector3.forward, 0f));
            Assert.True(pose.Apply(Vector3.forward, 1f));
            pose.Reset();
            Assert.Equal(Quaternion.identity, leftShoulder.localRotation);
            // FindHandBone is expected to map the LeftHand_Attach point to the LeftHand bone,
            // found through the body's skinned renderer.
            Assert.Same(game.Part("LeftHand"), BowPose.FindHandBone(game.Part("LeftHand_Attach"), game.Part("Body").GetComponent<SkinnedMeshRenderer>()));
        }

        [Fact]
        public void WaterContactHasHysteresisAndFadesOver018Seconds()
        {
            WaterScreenState state = new WaterScreenState();
            // Strength stays at 0.5 for 0.04 and 0.07, jumps to 1 at -0.5, and holds at 1 at 0.08.
            // At frame 5, 0.09 s is half of 0.18 s, so it falls to 0.5. Repeating the call with
            // the fourth argument still 5 leaves it at 0.5. Passing false drops it straight to 0.
            state.Update(true, 0.04f, 0.02f, 1, 0.016f);
            Assert.Equal(0.5f, state.Strength, 4);
            state.Update(true, 0.07f, 0.02f, 2, 0.016f);
            Assert.Equal(0.5f, state.Strength, 4);
            state.Update(true, -0.5f, 0.02f, 3, 0.016f);
            Assert.Equal(1f, state.Strength);
            state.Update(true, 0.08f, 0.02f, 4, 0.016f);
            Assert.Equal(1f, state.Strength);
            state.Update(true, 0.1f, 0.02f, 5, 0.09f);
            Assert.Equal(0.5f, state.Strength, 4);
            state.Update(true, 0.1f, 0.02f, 5, 0.09f);
            Assert.Equal(0.5f, state.Strength, 4);
            state.Update(false, -1f, 0.02f, 6, 0.016f);
            Assert.Equal(0f, state.Strength);
        }

        [Fact]
        public void WaterClearanceIgnoresPointsWithoutWater()
        {
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 2f, 0f);
            camera.nearClipPlane = 0.1f;
            // Sampler heights of -10000 and NaN both count as no water, so the clearance is
            // infinite. With the camera at height 2 and water at 1.5 only for points with x below
            // zero, the gap is 2 − 1.5 = 0.5, and the result is expected just under it, between
            // 0.4 and 0.5.
            Assert.Equal(float.PositiveInfinity, WaterContact.SampleClearance(camera, point => -10000f));
            Assert.Equal(float.PositiveInfinity, WaterContact.SampleClearance(camera, point => float.NaN));
            float clearance = WaterContact.SampleClearance(camera, point => point.x < 0f ? 1.5f : -20000f);
            Assert.True(clearance < 0.5f && clearance > 0.4f, clearance.ToString());
            UnityEngine.Object.Destroy(camera.gameObject);
        }

        [Fact]
        public void PickableCopiesAreSharedAndDestroyedWithTheirLastUser()
        {
            using GameHarness game = new GameHarness();
            Material original = new Material(World.PickableShader);
            original.EnableKeyword("_CAMCULL_ON");
            original.SetFloat("_CamCull", 1f);
            GameObject plant = new GameObject("Plant"), other = new GameObject("Other");
            MeshRenderer plantRenderer = plant.AddComponent<MeshRenderer>(), otherRenderer = other.AddComponent<MeshRenderer>();
            plantRenderer.sharedMaterials = new[] { original };
            otherRenderer.sharedMaterials = new[] { original };
            plant.AddComponent<Pickable>();
            other.AddComponent<Pickable>();
            // Two pickables built on the same original must share one copy.
            Material copy = plantRenderer.sharedMaterial;
            Assert.NotSame(original, copy);
            Assert.Same(copy, otherRenderer.sharedMaterial);
            UnityEngine.Object.Destroy(plant);
            // Uses == null rather than Assert.Null because a destroyed Unity object compares equal
            // to null through the overloaded operator while the reference itself stays set. The
            // copy must survive its first user and die with the second, and that renderer must get
            // the original back.
            Assert.True(copy != null);
            UnityEngine.Object.Destroy(other);
            Assert.True(copy == null);
            Assert.Same(original, otherRenderer.sharedMaterial);
        }
    }
}
