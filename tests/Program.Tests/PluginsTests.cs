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
            // Kept inactive while the component is added, so the pop-in comes from the
            // SetActive(true) below.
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
            // Ten 1/60 s frames (about 0.17 s) put the tween midway: off zero but not yet settled
            // at full size.
            Assert.InRange(midway, 0.01f, 1.2f);
            Assert.True(Engine.StepUntil(() => go.transform.localScale == Vector3.one, 60));

            go.SetActive(false);
            go.SetActive(true);                       // pops in again from zero
            for (int i = 0; i < 5; i++) Engine.Step(1f / 60f);
            go.SetActive(false);                      // OnDisable kills the tween where it is
            var stopped = go.transform.localScale;
            // Five frames into the restarted tween the scale is strictly between 0 and 1, which
            // shows it began from zero again.
            Assert.True(stopped.x > 0f && stopped.x < 1f);
            for (int i = 0; i < 60; i++) Engine.Step(1f / 60f);
            // Sixty more frames leave the scale unchanged, so the tween was stopped where it was.
            Assert.Equal(stopped, go.transform.localScale);
        }

        [Fact]
        public void MEButtonPopoutFansItsButtonsOutAfterTheDelayAndClosesAtOnce()
        {
            Engine.Reset();
            var root = new GameObject("popout");
            root.SetActive(false);
            var popout = root.AddComponent<MEButtonPopout>();
            popout.direction = MEButtonPopout.Direction.Left;
            popout.gap = 10f;
            popout.buttons = new GameObject[3];
            // The buttons are children of the root and start inactive, so the popout must show
            // them itself.
            for (int i = 0; i < 3; i++) { popout.buttons[i] = new GameObject("b" + i); popout.buttons[i].transform.SetParent(root.transform, false); popout.buttons[i].SetActive(false); }
            popout.shiftTransform = new GameObject("shift").transform;
            popout.shiftTransform.localPosition = new Vector3(5f, 0f, 0f);
            root.SetActive(true);
            int sounds = MasterAudio.History.Count;

            popout.Toggle();
            Assert.Equal("OpenPopup", MasterAudio.History.Skip(sounds).Single().group);
            Engine.Step(0.05f);                      // still inside the delay
            Assert.Equal(Vector3.zero, popout.buttons[0].transform.localPosition);
            // With direction Left and gap 10, the buttons land at -20, -10 and 0; the 0.02 s steps
            // let the delay pass first.
            Assert.True(Engine.StepUntil(() => popout.buttons[0].transform.localPosition.x == -20f, 60, 0.02f));
            Assert.Equal(-10f, popout.buttons[1].transform.localPosition.x);
            Assert.Equal(0f, popout.buttons[2].transform.localPosition.x);
            // The shift transform moves by the same -20, from 5 to -15.
            Assert.Equal(-15f, popout.shiftTransform.localPosition.x);

            // Closing hides all buttons and puts the shift transform back at 5 in this call; the
            // later half-second step shows nothing moves it afterwards.
            popout.Toggle();                         // closing is immediate
            Assert.All(popout.buttons, b => Assert.False(b.activeSelf));
            Assert.Equal(5f, popout.shiftTransform.localPosition.x);
            Engine.Step(0.5f);
            Assert.Equal(5f, popout.shiftTransform.localPosition.x);
        }
    }
}
