using UnityEngine;
using Xunit;

namespace Program.Tests
{
    // The game's scripts on the engine stand-in: the lifecycle, coroutines and messages that they rest on.
    public class EngineTests
    {
        [Fact]
        public void FlickerTurnsItsOwnEmissionOffForAMomentThenOnAgain()
        {
            Engine.Reset();
            var shared = new Material(Shader.Find("Standard"));
            var go = new GameObject("lamp");
            go.SetActive(false);
            go.AddComponent<MeshRenderer>().sharedMaterial = shared;
            var flicker = go.AddComponent<Flicker>();
            go.SetActive(true);                       // Awake: the renderer's own material, emission on

            var own = go.GetComponent<Renderer>().sharedMaterial;
            Assert.NotSame(shared, own);
            Assert.True(own.IsKeywordEnabled("_EMISSION"));

            Engine.Step(0.01f);                       // first Update: the flicker coroutine starts
            Assert.False(own.IsKeywordEnabled("_EMISSION"));
            Assert.True(Engine.StepUntil(() => own.IsKeywordEnabled("_EMISSION"), 40, 0.01f));
            Assert.False(shared.IsKeywordEnabled("_EMISSION"));
        }
    }
}
