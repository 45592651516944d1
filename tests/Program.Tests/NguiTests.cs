/*
 * Each test resets the Engine, builds by hand the game objects and components that its screen's
 * scene would provide, advances simulated time with Engine.Step or StepUntil, and delivers clicks
 * through UICamera.Notify. Objects are often kept inactive while their fields are assigned, so
 * code that runs when they are enabled finds the fields already set. Components whose references
 * are private are wired through reflection.
 */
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
            // A misspelled field name makes GetField return null, so the test fails here with a
            // NullReferenceException instead of failing later.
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
            // The panel starts hidden, so the test can see the controller show it.
            panel.gameObject.SetActive(false);

            int cancelled = 0;
            controller.DelayShowCancelBtn(() => cancelled++);
            // Stepping 0.1 s at a time until just past 4 s shows that the delay is not over yet.
            Engine.StepUntil(() => Time.time > 4f, 1000, 0.1f);
            Assert.False(panel.gameObject.activeSelf);
            // StepUntil returns false if its 1000 steps run out, so this proves the panel does
            // appear later.
            Assert.True(Engine.StepUntil(() => panel.gameObject.activeSelf, 1000, 0.1f));

            // A click runs the callback once and hides the panel again.
            UICamera.Notify(button.gameObject, "OnClick", null);
            Assert.Equal(1, cancelled);
            Assert.False(panel.gameObject.activeSelf);

            // The one-time event is gone after the first click.
            panel.gameObject.SetActive(true);
            // A second click on the panel, shown again by hand, must not reach the callback a
            // second time.
            UICamera.Notify(button.gameObject, "OnClick", null);
            Assert.Equal(1, cancelled);
        }

        [Fact]
        public void LongLabelScrollsWithinItsPanelAndSnapsBackWhenItFits()
        {
            Engine.Reset();
            var panel = new GameObject("TitlePanel").AddComponent<UIPanel>();
            panel.clipping = UIDrawCall.Clipping.SoftClip;
            // A 200 by 40 soft-clip region, so the panel is 200 wide for the comparisons below.
            panel.baseClipRegion = new Vector4(0f, 0f, 200f, 40f);
            var label = new GameObject("Title").AddComponent<UILabel>();
            label.transform.SetParent(panel.transform);
            // ResizeFreely lets the label grow with its text, so it can become wider than the
            // panel.
            label.overflowMethod = UILabel.Overflow.ResizeFreely;
            label.fontSize = 20;
            var scroller = label.gameObject.AddComponent<LabelScroller>();
            scroller.pixelsPerSecond = 100f;
            // One step before the text changes lets the scroller start up with the short, empty
            // label.
            Engine.Step();

            label.text = "A title far too long for the panel";
            Engine.Step();
            var tween = label.GetComponent<TweenPosition>();
            Assert.NotNull(tween);
            Assert.True(label.width > panel.width);
            // The tween's target is the overflow plus 20 more to the left; a 350-wide label would
            // give -(350 - 200) - 20 = -170.
            Assert.Equal(-(label.width - panel.width) - 20f, tween.to.x, 3);
            // Scrolling at 100 pixels per second must bring the label within 5 pixels of that
            // target within 600 steps of 0.05 s.
            Assert.True(Engine.StepUntil(() => label.transform.localPosition.x < tween.to.x + 5f, 600, 0.05f));

            label.text = "Short";
            // Once the text fits, the tween is switched off and the label returns to x = 0.
            Engine.Step();
            Assert.False(tween.enabled);
            Assert.Equal(0f, label.transform.localPosition.x);
        }

        [Fact]
        public void UploadBarLightsDotsAndPopsTheNewestBackThroughTheTweenCallback()
        {
            Engine.Reset();
            var bar = new GameObject("UploadProgressBar");
            // The bar stays inactive until its dots and cancel button are assigned, then is
            // enabled with them in place.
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
            // A value of 0.42 lights the first five of the ten dots, indices 0 to 4, and leaves
            // the rest dark.
            for (int i = 0; i < 10; i++) Assert.Equal(i < 5, progress.loadingDots[i].activeSelf);
            var dot = progress.loadingDots[4].transform;
            float largest = 1f;
            // The largest scale seen is tracked over the steps, and stepping stops once index 4,
            // the newest lit dot, has grown past 1.29 and its iTween component is gone.
            Engine.StepUntil(() => { largest = Mathf.Max(largest, dot.localScale.x); return largest > 1.29f && dot.GetComponent<iTween>() == null; }, 600, 0.05f);
            Assert.True(largest > 1.29f);
            // After the tween, the dot is back at scale 1, restored through the tween's completion
            // callback.
            Assert.Equal(1f, dot.localScale.x, 3);
            Assert.Null(dot.GetComponent<iTween>());

            // A click on the cancel button raises onCancelClicked once.
            UICamera.Notify(progress.cancelButton, "OnClick", null);
            Assert.Equal(1, cancels);
        }

        [Fact]
        public void AlphabeticalListSelectsOneItemAtATimeAndKnowsWhereEachLetterStarts()
        {
            Engine.Reset();
            var camera = new GameObject("UICamera").AddComponent<Camera>();
            camera.orthographic = true;
            camera.transform.position = new Vector3(0f, 0f, -10f);
            var listObject = new GameObject("Countries");
            // The list stays inactive until its panel, table, navigation and prefab are set.
            listObject.SetActive(false);
            var list = listObject.AddComponent<AlphabeticalList>();
            list.listPanel = new GameObject("List").AddComponent<UIScrollView>();
            list.listPanel.gameObject.AddComponent<UIPanel>();
            list.listPanel.movement = UIScrollView.Movement.Vertical;
            list.itemTable = new GameObject("Table").AddComponent<UITable>();
            list.itemTable.transform.SetParent(list.listPanel.transform);
            list.itemTable.padding = new Vector2(0f, 4f);
            // With 40 per item and 4 of vertical padding, each row takes 44.
            list.itemHeight = 40f;
            list.navigationCollider = new GameObject("Navigation");
            list.navigationCollider.AddComponent<BoxCollider>();
            list.navigationLetters = new UILabel[3];
            for (int i = 0; i < 3; i++) list.navigationLetters[i] = new GameObject(((char)('A' + i)).ToString()).AddComponent<UILabel>();
            var prefab = new GameObject("Item");
            prefab.AddComponent<UIButtonSelectable>();
            var items = new GameObject("Items").transform;
            items.SetParent(prefab.transform);
            new GameObject("Label").AddComponent<UILabel>().transform.SetParent(items);
            // The prefab's Items/Label and Items/Icon children are where each entry's name and
            // code end up, as the Brazil checks below show.
            new GameObject("Icon").AddComponent<UISprite>().transform.SetParent(items);
            list.itemPrefab = prefab;
            listObject.SetActive(true);

            var names = new[] { "Austria", "Belgium", "Brazil", "Chile" };
            var codes = new[] { "at", "be", "br", "cl" };
            list.AddItemsToList(ref names, ref codes);
            Engine.Step();
            Assert.Equal(4, list.itemTable.transform.childCount);
            // Each entry is named after its item, so it can be found by that name.
            var brazil = list.itemTable.transform.Find("Brazil");
            Assert.Equal("Brazil", brazil.Find("Items/Label").GetComponent<UILabel>().text);
            Assert.Equal("br", brazil.Find("Items/Icon").GetComponent<UISprite>().spriteName);
            // Letters start at 0 for A, 44 for B after Austria, and 132 for C after three rows (3
            // × 44).
            Assert.Equal(new[] { 0f, 44f, 132f }, list.startPositionForLetter);

            var belgium = list.itemTable.transform.Find("Belgium");
            UICamera.Notify(belgium.gameObject, "OnClick", null);
            Assert.Equal("Belgium", list.currentItem);
            UICamera.Notify(brazil.gameObject, "OnClick", null);
            Assert.Equal("Brazil", list.currentItem);
            // Selecting Brazil clears Belgium, so only one item is selected at a time.
            Assert.False(belgium.GetComponent<UIButtonSelectable>().isSelected);
            Assert.True(brazil.GetComponent<UIButtonSelectable>().isSelected);

            // A second click deselects the item and leaves the current item as it was.
            UICamera.Notify(brazil.gameObject, "OnClick", null);
            Assert.False(brazil.GetComponent<UIButtonSelectable>().isSelected);
            Assert.Equal("Brazil", list.currentItem);

            list.SelectListItem("Chile");
            // Selecting by name marks Chile alone, in the table order Austria, Belgium, Brazil,
            // Chile.
            Assert.Equal(new[] { false, false, false, true }, System.Array.ConvertAll(new[] { "Austria", "Belgium", "Brazil", "Chile" }, n => list.itemTable.transform.Find(n).GetComponent<UIButtonSelectable>().isSelected));
        }

        [Fact]
        public void ShownObjectPopsInAndOnlyThenStartsItsSlide()
        {
            Engine.Reset();
            var badge = new GameObject("NewBadge");
            // The badge is created inactive so that enabling it later starts its effect.
            badge.SetActive(false);
            var slide = badge.AddComponent<TweenPosition>();
            slide.to = new Vector3(0f, 50f, 0f);
            // The slide is kept off, so only the pop-in's completion can start it.
            slide.enabled = false;
            badge.AddComponent<EffectOnEnable>().effect = 0;

            badge.SetActive(true);
            // Right after enabling, the badge is at scale zero and grows from there.
            Assert.Equal(Vector3.zero, badge.transform.localScale);
            Engine.StepUntil(() => Time.time >= 0.3f, 100, 0.05f);
            // At 0.3 s the scale is part of the way up, and the slide has not started yet.
            Assert.InRange(badge.transform.localScale.x, 0.1f, 1.2f);
            Assert.False(slide.enabled);

            // The scale tween ends at 0.75 s; its oncomplete starts the slide.
            Engine.StepUntil(() => Time.time >= 0.85f, 100, 0.05f);
            Assert.Equal(1f, badge.transform.localScale.x, 3);
            Assert.True(slide.enabled);
            // The slide switches itself off when done, and it ends at its target y of 50.
            Assert.True(Engine.StepUntil(() => !slide.enabled, 200, 0.05f));
            Assert.Equal(50f, badge.transform.localPosition.y, 3);
        }
        /// <summary>
        /// Builds an input with a child label, which displays its text, masked for passwords.
        /// </summary>
        static UIInput MakeInput(string name)
        {
            var input = new GameObject(name).AddComponent<UIInput>();
            input.label = new GameObject(name + " Label").AddComponent<UILabel>();
            input.label.transform.SetParent(input.transform);
            return input;
        }

        [Fact]
        public void LoginNameFieldShowsTheLoginButtonAndReturnMovesToThePassword()
        {
            Engine.Reset();
            // The login screen as its scene wires it: the name field's onChange calls UsernameTextChanged
            // with the field's value, and its onSubmit OnInputLoginStep1Submit.
            var loginObject = new GameObject("LoginManager");
            // Kept inactive while the login's arrays are assigned, then started by the step below.
            loginObject.SetActive(false);
            var login = loginObject.AddComponent<LoginManager>();
            var username = MakeInput("Username");
            var password = MakeInput("Password");
            password.inputType = UIInput.InputType.Password;
            login.existingUsernameInputStep1 = new[] { username };
            login.passwordStep1Input = new[] { password };
            login.loginButtonsC = new[] { new GameObject("LoginButton") };
            login.loginDummyButtonsC = new[] { new GameObject("LoginDummyButton") };
            var changed = new EventDelegate(login, "UsernameTextChanged");
            changed.parameters[0] = new EventDelegate.Parameter(username, "value");
            username.onChange.Add(changed);
            username.onSubmit.Add(new EventDelegate(login, "OnInputLoginStep1Submit"));
            Engine.Step();

            // Selecting the field's object makes that input the current selection.
            UICamera.selectedObject = username.gameObject;
            Assert.Same(username, UIInput.selection);
            // Setting the value fires onChange, so UsernameTextChanged gets "maker42" and swaps
            // the dummy button for the real one.
            username.value = "maker42";
            Assert.True(login.loginButtonsC[0].activeSelf);
            Assert.False(login.loginDummyButtonsC[0].activeSelf);

            // Return is held for exactly one step, which submits the name field and moves the
            // selection to the password field.
            Input.SetKey(KeyCode.Return, true);
            Engine.Step();
            Input.SetKey(KeyCode.Return, false);
            Assert.Same(password, UIInput.selection);
            Assert.False(username.isSelected);
            Assert.Same(password.gameObject, UICamera.selectedObject);

            password.value = "secret";
            // The password type masks each character, so the six letters of "secret" show as six
            // asterisks.
            Assert.Equal("******", password.label.text);
            // A name of only spaces counts as empty, so the dummy button comes back.
            username.value = "  ";
            Assert.False(login.loginButtonsC[0].activeSelf);
            Assert.True(login.loginDummyButtonsC[0].activeSelf);
        }
    }
}
