using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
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
    
        [Fact]
        public void ContinueImmediatelyLoadsItsLevelATenthOfASecondAfterStart()
        {
            Engine.Reset();
            var built = new List<string>();
            var loaded = new List<string>();
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> onLoaded = (s, m) => loaded.Add(s.name);
            SceneManager.sceneBuilder = built.Add;
            SceneManager.sceneLoaded += onLoaded;
            try
            {
                var go = new GameObject("splash");
                go.SetActive(false);
                go.AddComponent<ContinueImmediately>().levelName = "Maker3DStart";
                go.SetActive(true);

                Engine.Step(0.05f);                   // Start: the load is set for 0.1 s later
                Assert.Empty(built);
                Engine.StepUntil(() => loaded.Count > 0, 20, 0.05f);
                Assert.Equal(new[] { "Maker3DStart" }, built);
                Assert.Equal("Maker3DStart", SceneManager.GetActiveScene().name);
                Assert.True(go == null);              // a single load leaves the splash scene's objects behind
            }
            finally { SceneManager.sceneBuilder = null; SceneManager.sceneLoaded -= onLoaded; }
        }
    }
}
