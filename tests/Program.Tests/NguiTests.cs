using System.Reflection;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    // The game's screens driven through the NGUI stand-in: clicks and texts reach the game's handlers.
    public class NguiTests
    {
        // Sets a private [SerializeField] reference, as the scene does.
        static void Wire(object component, string field, object value)
        {
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(component, value);
        }

        [Fact]
        public void CancelButtonShowsAfterTheDelayAndCancelsOnce()
        {
            Engine.Reset();
            var panel = new GameObject("CancelPanel").AddComponent<UIPanel>();
            var button = new GameObject("CancelButton").AddComponent<UIButton>();
            button.transform.SetParent(panel.transform);
            var controller = new GameObject("OperationCancel").AddComponent<OperationCancelController>();
            Wire(controller, "_cancelUIBtn", button);
            Wire(controller, "_rootPanel", panel);
            panel.gameObject.SetActive(false);

            int cancelled = 0;
            controller.DelayShowCancelBtn(() => cancelled++);
            Engine.StepUntil(() => Time.time > 4f, 1000, 0.1f);
            Assert.False(panel.gameObject.activeSelf);
            Assert.True(Engine.StepUntil(() => panel.gameObject.activeSelf, 1000, 0.1f));

            UICamera.Notify(button.gameObject, "OnClick", null);
            Assert.Equal(1, cancelled);
            Assert.False(panel.gameObject.activeSelf);

            // The one-time event is gone after the first click.
            panel.gameObject.SetActive(true);
            UICamera.Notify(button.gameObject, "OnClick", null);
            Assert.Equal(1, cancelled);
        }

        [Fact]
        public void LongLabelScrollsWithinItsPanelAndSnapsBackWhenItFits()
        {
            Engine.Reset();
            var panel = new GameObject("TitlePanel").AddComponent<UIPanel>();
            panel.clipping = UIDrawCall.Clipping.SoftClip;
            panel.baseClipRegion = new Vector4(0f, 0f, 200f, 40f);
            var label = new GameObject("Title").AddComponent<UILabel>();
            label.transform.SetParent(panel.transform);
            label.overflowMethod = UILabel.Overflow.ResizeFreely;
            label.fontSize = 20;
            var scroller = label.gameObject.AddComponent<LabelScroller>();
            scroller.pixelsPerSecond = 100f;
            Engine.Step();

            label.text = "A title far too long for the panel";
            Engine.Step();
            var tween = label.GetComponent<TweenPosition>();
            Assert.NotNull(tween);
            Assert.True(label.width > panel.width);
            Assert.Equal(-(label.width - panel.width) - 20f, tween.to.x, 3);
            Assert.True(Engine.StepUntil(() => label.transform.localPosition.x < tween.to.x + 5f, 600, 0.05f));

            label.text = "Short";
            Engine.Step();
            Assert.False(tween.enabled);
            Assert.Equal(0f, label.transform.localPosition.x);
        }

        [Fact]
        public void UploadBarLightsDotsAndPopsTheNewestBackThroughTheTweenCallback()
        {
            Engine.Reset();
            var bar = new GameObject("UploadProgressBar");
            bar.SetActive(false);
            var progress = bar.AddComponent<UploadProgressBar>();
            progress.loadingDots = new GameObject[10];
            for (int i = 0; i < 10; i++)
            {
                progress.loadingDots[i] = new GameObject("dot" + i);
                progress.loadingDots[i].transform.SetParent(bar.transform);
            }
            progress.cancelButton = new GameObject("Cancel");
            progress.useTween = true;
            bar.SetActive(true);
            int cancels = 0;
            progress.onCancelClicked += () => cancels++;

            progress.sliderValue = 0.42f;
            for (int i = 0; i < 10; i++) Assert.Equal(i < 5, progress.loadingDots[i].activeSelf);
            var dot = progress.loadingDots[4].transform;
            float largest = 1f;
            Engine.StepUntil(() => { largest = Mathf.Max(largest, dot.localScale.x); return largest > 1.29f && dot.GetComponent<iTween>() == null; }, 600, 0.05f);
            Assert.True(largest > 1.29f);
            Assert.Equal(1f, dot.localScale.x, 3);
            Assert.Null(dot.GetComponent<iTween>());

            UICamera.Notify(progress.cancelButton, "OnClick", null);
            Assert.Equal(1, cancels);
        }
    }
}
