using System.Linq;
using DarkTonic.MasterAudio;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    // The game's scripts with the plugin stand-ins they call (tweens, sounds).
    public class PluginsTests
    {
        [Fact]
        public void ScaleOnEnablePopsInWithAWooshAndStopsWhenDisabled()
        {
            Engine.Reset();
            var go = new GameObject("popup");
            go.SetActive(false);
            go.AddComponent<ScaleOnEnable>();
            int sounds = MasterAudio.History.Count;

            go.SetActive(true);                       // OnEnable: scale to zero, a woosh, the scale tween
            Assert.Equal(Vector3.zero, go.transform.localScale);
            var woosh = MasterAudio.History.Skip(sounds).Single();
            Assert.Equal("Woosh", woosh.group);
            Assert.Equal("Woosh4", woosh.variationName);
            Assert.InRange(woosh.pitch.Value, 1.1f, 1.88f);

            for (int i = 0; i < 10; i++) Engine.Step(1f / 60f);
            float midway = go.transform.localScale.x;
            Assert.InRange(midway, 0.01f, 1.2f);
            Assert.True(Engine.StepUntil(() => go.transform.localScale == Vector3.one, 60));

            go.SetActive(false);
            go.SetActive(true);                       // pops in again from zero
            for (int i = 0; i < 5; i++) Engine.Step(1f / 60f);
            go.SetActive(false);                      // OnDisable kills the tween where it is
            var stopped = go.transform.localScale;
            Assert.True(stopped.x > 0f && stopped.x < 1f);
            for (int i = 0; i < 60; i++) Engine.Step(1f / 60f);
            Assert.Equal(stopped, go.transform.localScale);
        }
    }
}
