using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The gallery between two users against one server stand-in: user A shares designs, user B, on a fresh
    /// start of the game, finds them through the gallery's own handlers and acts on them.
    /// </summary>
    public class GalleryTests
    {
        /// <summary>A fresh start of the game (its own data folder) against the server, logged in as username
        /// through the login screen's name-and-password path; the account is made on first use.</summary>
        internal static SocialManager StartAs(GameServer.Server server, string username)
        {
            Engine.Reset();
            Application.dataRoot = Path.Combine(Path.GetTempPath(), "gallery-tests-" + Guid.NewGuid().ToString("N"));
            Player.Program.Start(server.Address);
            var sm = SocialManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsConnectedToInternet && ReferenceManagerStart.Instance != null && DesignManager.Instance != null));
            bool made = !server.Gateway.Received.Contains("CreateAccountWithUsername") || !Known.Contains(server.Address + username);
            if (made)
            {
                sm.CreateAccountWithUsername(username, "secret", LoginManager.Instance.gameObject);
                Known.Add(server.Address + username);
            }
            else
            {
                var login = LoginManager.Instance;
                login.existingUsernameInputStep1[login.visibleIdx].value = username;
                login.passwordStep1Input[login.visibleIdx].value = "secret";
                login.OnLoginButtonPressed();
            }
            Assert.True(AccountsTests.RunUntil(() => sm.m_bIsLoggedIn && !sm.m_bLoggingInOutInProgress));
            if (made) GamesTests.LeaveDefaultHero();
            return sm;
        }
        static readonly System.Collections.Generic.HashSet<string> Known = new System.Collections.Generic.HashSet<string>();

        /// <summary>User A's designs: two shared (one priced), one private.</summary>
        static DesignInfo[] ShareDesigns(GameServer.Server server, string author = "Ann")
        {
            StartAs(server, author);
            return DetailDesigns(server, ("Red rocket", true, 0), ("Blue rocket boat", true, 30), ("Secret rocket", false, 0));
        }

        /// <summary>The logged-in user's designs, each made in the editor (a cube), then named in its page's details (title,
        /// price, shared) from the my designs tab, which lists them alone (beside the user's looks).</summary>
        internal static DesignInfo[] DetailDesigns(GameServer.Server server, params (string, bool, int)[] made)
        {
            var designs = MakeDesigns(made.Length);
            int shared = server.Gateway.Received.Count(m => m == "ShareDesign");
            // A tile's click opens its page, whose details popup takes the title typed, the price and the share toggle.
            HomeMenu.Instance.myDesignsTab.OnClick();
            Assert.Equal(designs.Select(d => d.globalUID).OrderBy(u => u), Listed(designs.Length).Where(d => d.designType != EnuDesignType.HeroLook).Select(d => d.globalUID).OrderBy(u => u));
            var tiles = DesignManager.Instance.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()).ToArray();
            for (int i = 0; i < designs.Length; i++)
            {
                tiles.First(t => t.designInfo != null && t.designInfo.globalUID == designs[i].globalUID).gameObject.SendMessage("OnClick");
                SelectedGalleryItem.Instance.EditDesignDetails();
                var details = UnityEngine.Object.FindObjectOfType<EditDetailsUI>();
                details.titleInput.value = made[i].Item1;
                details.costInput.value = made[i].Item3.ToString();
                details.privacyToggle.value = made[i].Item2;
                details.Close();
                int sharedNow = shared + made.Take(i + 1).Count(t => t.Item2);
                Assert.True(AccountsTests.RunUntil(() => designs[i].isSynced && (!designs[i].isShared || server.Gateway.Received.Count(m => m == "ShareDesign") == sharedNow)));
            }
            return designs;
        }

        /// <summary>The logged-in user's designs, each made in the editor (a cube) and saved; the user goes home after the last.</summary>
        internal static DesignInfo[] MakeDesigns(int count)
        {
            var designs = Enumerable.Range(0, count).Select(n =>
            {
                DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() != null));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
                var design = ShapeManager.Instance.GetDesign();
                ShapeManager.Instance.AutoSaveDesign();
                Assert.True(AccountsTests.RunUntil(() => design.isSynced));
                return design;
            }).ToArray();
            DesignManager.Instance.LeaveEditor();
            Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
            return designs;
        }

        /// <summary>The designs on the gallery's tiles that show, once at least count of them show (and a few frames more, for the rest).</summary>
        internal static DesignInfo[] Listed(int count)
        {
            var tiles = DesignManager.Instance.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>());
            Func<DesignInfo[]> shown = () => tiles.Where(t => t.gameObject.activeSelf && t.designInfo != null).Select(t => t.designInfo).ToArray();
            Assert.True(AccountsTests.RunUntil(() => shown().Length >= count));
            for (int i = 0; i < 10; i++) Engine.Step();
            return shown();
        }

        /// <summary>The listed design with this id: its tile's click, once it shows (the design's page opens).</summary>
        internal static void ClickTile(string uid)
        {
            var tiles = DesignManager.Instance.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()).ToArray();
            Assert.True(AccountsTests.RunUntil(() => tiles.Any(t => t.designInfo != null && t.designInfo.globalUID == uid)));
            tiles.First(t => t.designInfo != null && t.designInfo.globalUID == uid).gameObject.SendMessage("OnClick");
        }

        /// <summary>B leaves My Designs by the gallery tab (Hot, World): the shared designs, none liked yet, newest first.</summary>
        static BrowserItemClick[] OpenGallery(params DesignInfo[] shared)
        {
            var dm = DesignManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
            HomeMenu.Instance.galleryTab.OnClick();
            Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == shared.Length));
            Assert.Equal(shared.Select(d => d.globalUID), dm.searchedDesigns.Where(d => d != null).Select(d => d.globalUID));
            var tiles = dm.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()).ToArray();
            Assert.True(AccountsTests.RunUntil(() => tiles[shared.Length - 1].designInfo != null));
            return tiles;
        }

        [Fact]
        public void CommentsOfAnotherUserReachTheOwnerAsABannerAndInTheMessageCentre()
        {
            using (var server = new GameServer.Server().Start())
            {
                var ann = ShareDesigns(server);
                // B opens A's older design from the gallery and comments on it three times.
                StartAs(server, "Ben");
                OpenGallery(ann[1], ann[0])[1].gameObject.SendMessage("OnClick");
                // Each is sent before the next is typed, as a user waits for it (two requests at once may reach the server either way round).
                var page = SelectedGalleryItem.Instance;
                Assert.True(page.commentInput.gameObject.activeInHierarchy);
                // He waits for the page's comments to load (a comment typed before may come back twice).
                Assert.True(page.commentList.mainLoadingIndicator.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => !page.commentList.mainLoadingIndicator.activeSelf));
                foreach (var (text, sent) in new[] { ("Lovely", 1), ("Great fins", 2), ("Oops", 3) })
                {
                    page.commentInput.value = text;
                    page.SubmitComment(null);
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "AddComment") == sent && page.commentList.commentList.All(c => c.commentData.id > 0)));
                }
                // From his own rows he edits one (its edit button, then the text sent) and deletes another (its delete button, the confirm's yes).
                Func<string, Comment> rowOf = text => page.commentList.commentList.Single(c => c.commentData.text == text);
                Assert.True(rowOf("Oops").editButton.gameObject.activeSelf && rowOf("Oops").deleteButton.gameObject.activeSelf);
                rowOf("Great fins").editButton.OnClick();
                page.commentInput.value = "Great wings";
                page.SubmitComment(null);
                rowOf("Oops").deleteButton.OnClick();
                page.deleteCommentConfirmPanel.transform.Find("Button (Yes)").GetComponent<UIButton>().OnClick();
                Assert.False(page.deleteCommentConfirmPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("UpdateComment") && server.Gateway.Received.Contains("DeleteComment")));
                Assert.Equal(new[] { "Great wings", "Lovely" }, page.commentList.commentList.Select(c => c.commentData.text).OrderBy(t => t));

                var sm = StartAs(server, "Ann");
                var nm = NotificationsManager.Instance;
                // The unread count (one group: the commented design) and a banner for each comment, shown and closed.
                Assert.True(AccountsTests.RunUntil(() => nm.unreadNotificationCount == 1 && nm.inAppNotifications.Count == 2));
                Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf));
                Assert.Equal("Ben commented on Red rocket", nm.currentlyDisplayedInAppNotification.text);
                var shown = nm.currentlyDisplayedInAppNotification.id;
                nm.CloseNotificationButtonPressed();
                Assert.DoesNotContain(nm.inAppNotifications, n => n.id == shown);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("CloseInAppNotification")));

                // The me tab shows the profile's page alone, its button alone selected; the messages button the message centre alone,
                // which lists the comments' group; opening it marks it read.
                var us = UserSettings.Instance;
                var pages = new[] { us.profileSettings, us.messagesPanel, us.settingsSettings, us.questionSettings };
                var buttons = new[] { us.buttonProfile, us.buttonMessages, us.buttonSettings, us.buttonQuestion };
                Action<int> alone = i =>
                {
                    Assert.Equal(pages.Select((p, j) => j == i), pages.Select(p => p.activeInHierarchy));
                    Assert.Equal(buttons.Select((b, j) => j == i), buttons.Select(b => b.isSelected));
                };
                HomeMenu.Instance.meTab.OnClick();
                alone(0);
                us.buttonMessages.OnClick();
                alone(1);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("MarkGroupNotificationAsRead")));
                var row = (NotificationDisplay)nm.messageScroller.GetWrapObjectByIndex(0);
                Assert.Equal(ann[0].globalUID, row.groupNotification.targetId);
                Assert.Same(row.groupNotification, nm.messageScroller._selectedGroupNotification);
                // The opened group lists B's comments, a row each.
                var items = nm.messageScroller.selectedMessageScroll.wrapContent.GetComponentsInChildren<SelectedNotificationDisplay>(true);
                Assert.True(AccountsTests.RunUntil(() => items.Count(r => r.gameObject.activeSelf) == 2));
                Assert.Equal(new[] { "Lovely", "Great wings" }, items.Where(r => r.gameObject.activeSelf).Select(r => r.textLabel.text.Split('\n').Last()));
                // She likes his second comment.
                items.Where(r => r.gameObject.activeSelf).Last().LikeOrClearLike();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("RateComment")));
                // She replies to B's first comment from its row: the reply button opens the popup, which sends the text typed; the
                // server keeps it under that comment, so the group, fetched again once the reply is confirmed, lists it after its root.
                var fetched = server.Gateway.Received.Count(m => m == "GetSelectedGroupNotificationInfo");
                items.First(r => r.gameObject.activeSelf).ReplyButtonPressed();
                var reply = PopupManager.Instance.currentTextPopup;
                reply.textInput.value = "Thank you, Ben";
                reply.OnLeftButtonClicked();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "GetSelectedGroupNotificationInfo") > fetched && items.Count(r => r.gameObject.activeSelf) == 3));
                Assert.Equal(new[] { "Lovely", "Thank you, Ben", "Great wings" }, items.Where(r => r.gameObject.activeSelf).Select(r => r.textLabel.text.Split('\n').Last()));
                // The group fetched again still shows her like.
                Assert.Equal("likeSolid", items.Where(r => r.gameObject.activeSelf).Last().likeSprite.spriteName);
                SocialManager.Instance.CheckGroupNotifications(nm.gameObject);
                Assert.True(AccountsTests.RunUntil(() => nm.unreadNotificationCount == 0));
                // The settings, chatbot (with its welcome, shown with its page alone), profile and chatbot buttons the same; leaving
                // the profile by the my designs tab leaves none shown.
                Func<bool> bubbles = () => us.askAQuestionGridTransform.Cast<Transform>().Any(t => t.gameObject.activeInHierarchy);
                foreach (var i in new[] { 2, 3, 0, 3 })
                {
                    buttons[i].OnClick();
                    alone(i);
                    Assert.Equal(i == 3, bubbles());
                }
                Assert.Single(us.askAQuestionGridTransform.Cast<Transform>());
                HomeMenu.Instance.myDesignsTab.OnClick();
                Assert.DoesNotContain(pages, p => p.activeInHierarchy);
                Assert.False(bubbles());
                Assert.False(nm.messageScroller.gameObject.activeInHierarchy);

                // Her designs came back with this login as shared as they were: she sets the commented one private in its
                // page's details, and B's gallery no longer lists it.
                var dm = DesignManager.Instance;
                dm.ChangeGallery(dm.buttonMyDesigns);
                var tile = dm.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>());
                Assert.True(AccountsTests.RunUntil(() => tile.Any(t => t.designInfo != null && t.designInfo.globalUID == ann[0].globalUID)));
                tile.First(t => t.designInfo != null && t.designInfo.globalUID == ann[0].globalUID).gameObject.SendMessage("OnClick");
                // Its page lists B's comments as he left them, and her reply: his deleted one is gone from the list and from the count
                // that her login brought (his two, before her reply); the one she liked comes first, with her like; only her own row
                // offers its delete.
                page = SelectedGalleryItem.Instance;
                Assert.True(AccountsTests.RunUntil(() => page.commentList.commentList.Count == 3));
                Assert.Equal(new[] { "Great wings", "Lovely", "Thank you, Ben" }, page.commentList.commentList.Select(c => c.commentData.text));
                Assert.Equal((2, 1, (short)1), (dm.selectedDesign.comments, page.commentList.commentList[0].commentData.likes, page.commentList.commentList[0].commentData.myRate));
                Assert.Equal(new[] { false, false, true }, page.commentList.commentList.Select(c => c.deleteButton.gameObject.activeSelf));
                SelectedGalleryItem.Instance.EditDesignDetails();
                var details = UnityEngine.Object.FindObjectOfType<EditDetailsUI>();
                Assert.True(details.privacyToggle.value);
                details.privacyToggle.value = false;
                details.Close();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "ShareDesign") == 3));
                StartAs(server, "Ben");
                OpenGallery(ann[1]);

                // B hears of her reply: an unread group and a banner; the group lists his comment and her reply, and opening it
                // marks it read.
                nm = NotificationsManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => nm.unreadNotificationCount == 1 && nm.inAppNotificationObject.activeSelf));
                Assert.Equal("Ann replied to your comment on Red rocket", nm.currentlyDisplayedInAppNotification.text);
                HomeMenu.Instance.meTab.OnClick();
                UserSettings.Instance.buttonMessages.OnClick();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "MarkGroupNotificationAsRead") == 2));
                Assert.Equal("comment_reply", nm.messageScroller._selectedGroupNotification.groupType);
                items = nm.messageScroller.selectedMessageScroll.wrapContent.GetComponentsInChildren<SelectedNotificationDisplay>(true);
                Assert.True(AccountsTests.RunUntil(() => items.Count(r => r.gameObject.activeSelf) == 2));
                Assert.Equal(new[] { "Lovely", "Thank you, Ben" }, items.Where(r => r.gameObject.activeSelf).Select(r => r.textLabel.text.Split('\n').Last()));
                SocialManager.Instance.CheckGroupNotifications(nm.gameObject);
                Assert.True(AccountsTests.RunUntil(() => nm.unreadNotificationCount == 0));
            }
        }

        [Fact]
        public void AUserNamedWithAtInACommentIsOfferedWhileTypingAndToldOfIt()
        {
            using (var server = new GameServer.Server().Start())
            {
                var ann = ShareDesigns(server);
                StartAs(server, "Cara");
                var cara = DetailDesigns(server, ("Green kite", true, 0));
                // B sees C's design in the gallery (its author joins the users he may name) and opens A's older design.
                StartAs(server, "Ben");
                OpenGallery(cara[0], ann[1], ann[0])[2].gameObject.SendMessage("OnClick");
                var page = SelectedGalleryItem.Instance;
                Assert.True(AccountsTests.RunUntil(() => !page.commentList.mainLoadingIndicator.activeSelf));
                var input = page.commentInput;
                var suggest = input.GetComponent<SuggestionInput>();
                Action<string> type = text => { foreach (var ch in text) input.value += ch; };
                // He taps the comment input and types "Nice, @Ca": the suggestions show C alone, and her button's press puts her name in.
                Assert.False(suggest.suggestionPanel.activeSelf);
                input.isSelected = true;
                type("Nice, @Ca");
                Assert.True(suggest.suggestionPanel.activeInHierarchy);
                Engine.Step();
                var buttons = suggest.suggestionGrid.GetComponentsInChildren<AtUserButton>();
                Assert.Equal(new[] { "@Cara" }, buttons.Select(b => b.label.text));
                buttons[0].GetComponent<UIButton>().OnClick();
                Assert.Equal("Nice, @Cara ", input.value);
                Assert.False(suggest.suggestionPanel.activeSelf);
                // He types on and presses Return: the comment is sent naming her, and his page shows it, her name marked.
                type("great rocket");
                EditorTests.Press(KeyCode.Return);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "AddComment") == 1 && page.commentList.commentList.All(c => c.commentData.id > 0)));
                Assert.Equal("Nice, [c][9E58A2]@Cara[-][/c] great rocket", page.commentList.commentList.Single().commentData.text);
                // A name typed by hand that is no user's: the comment is sent, and reaches nobody.
                input.isSelected = true;
                type("Hello @Nobody");
                EditorTests.Press(KeyCode.Return);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "AddComment") == 2 && page.commentList.commentList.All(c => c.commentData.id > 0)));
                // He edits that one with the keys: Up (none picked yet) keeps to the list, Down and Return pick A's name (that Return
                // sends nothing); the next Return sends the edit, which names her too.
                page.commentList.commentList.Single(c => c.commentData.text.Contains("Nobody")).editButton.OnClick();
                input.isSelected = true;
                type("Thanks @An");
                EditorTests.Press(KeyCode.UpArrow);
                EditorTests.Press(KeyCode.DownArrow);
                EditorTests.Press(KeyCode.Return);
                Assert.Equal("Thanks @Ann ", input.value);
                type("too");
                EditorTests.Press(KeyCode.Return);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("UpdateComment")));

                // C's next start: her mention's banner, whose click opens A's design at its comments.
                StartAs(server, "Cara");
                var nm = NotificationsManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf));
                Assert.Equal(("user_mention", "Ben mentioned you on Red rocket"), (nm.currentlyDisplayedInAppNotification.type, nm.currentlyDisplayedInAppNotification.text));
                var mentioned = nm.currentlyDisplayedInAppNotification.targetId;
                nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
                page = SelectedGalleryItem.Instance;
                Assert.True(AccountsTests.RunUntil(() => page.gameObject.activeInHierarchy && page.commentList.commentList.Any(c => c.commentData.id == mentioned)));
                Assert.Equal(ann[0].globalUID, DesignManager.Instance.selectedDesign.globalUID);
                Assert.Equal("Nice, [c][9E58A2]@Cara[-][/c] great rocket", page.commentList.commentList.Single(c => c.commentData.id == mentioned).commentData.text);
                // Her profile counts one mention; her message centre holds the mention's group, which lists B's comments there.
                HomeMenu.Instance.meTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => UserSettings.Instance.mentionsLabel.text == "1"));
                UserSettings.Instance.buttonMessages.OnClick();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("MarkGroupNotificationAsRead")));
                var row = (NotificationDisplay)nm.messageScroller.GetWrapObjectByIndex(0);
                Assert.Equal(("user_mention", ann[0].globalUID, "Ben", "Red rocket", 1), (row.groupNotification.groupType, row.groupNotification.targetId,
                    row.groupNotification.param1, row.groupNotification.param2, row.groupNotification.count));
                var items = nm.messageScroller.selectedMessageScroll.wrapContent.GetComponentsInChildren<SelectedNotificationDisplay>(true);
                Assert.True(AccountsTests.RunUntil(() => items.Count(r => r.gameObject.activeSelf) == 2));
                Assert.Contains(items, r => r.gameObject.activeSelf && r.textLabel.text.EndsWith("Nice, [c][9E58A2]@Cara[-][/c] great rocket"));
                // A row opens A's design page; its back gives the messages list again (the next close is the usual one): a page opened
                // from the gallery and closed leaves the gallery, not the profile.
                var us = UserSettings.Instance;
                var dm = DesignManager.Instance;
                items.First(r => r.gameObject.activeSelf).NotificationClicked();
                Assert.True(AccountsTests.RunUntil(() => dm.selectedGalleryItemRoot.activeSelf && !us.profileMasterPanel.activeSelf));
                page.backButton.GetComponent<UIButton>().OnClick();
                Assert.True(us.messagesPanel.activeInHierarchy && us.buttonMessages.isSelected && !us.profileSettings.activeSelf);
                Assert.False(nm.messageScroller.selectedNotification);
                OpenGallery(cara[0], ann[1], ann[0])[2].gameObject.SendMessage("OnClick");
                Assert.True(dm.selectedGalleryItemRoot.activeSelf);
                page.backButton.GetComponent<UIButton>().OnClick();
                Assert.Equal((false, false, true), (us.profileMasterPanel.activeSelf, dm.selectedGalleryItemRoot.activeSelf, dm.galleryRoot.activeSelf));

                // A, the owner, gets her comment banners as before, and the banner of the edit that named her.
                StartAs(server, "Ann");
                nm = NotificationsManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => nm.inAppNotifications.Count == 3 && nm.inAppNotificationObject.activeSelf));
                Assert.Equal(new[] { "comment", "comment", "user_mention" }, nm.inAppNotifications.Select(n => n.type).OrderBy(t => t));

                // On her design's page she types in front of a name she picked, and picks a name in front of another: each picked
                // name keeps its place in the text, so the comment marks the names as typed.
                OpenGallery(cara[0], ann[1], ann[0])[2].gameObject.SendMessage("OnClick");
                page = SelectedGalleryItem.Instance;
                Assert.True(AccountsTests.RunUntil(() => !page.commentList.mainLoadingIndicator.activeSelf));
                input = page.commentInput;
                suggest = input.GetComponent<SuggestionInput>();
                Action pick = () => { Engine.Step(); Engine.Step(); suggest.suggestionGrid.GetComponentsInChildren<AtUserButton>()[0].GetComponent<UIButton>().OnClick(); };
                // A key typed at the cursor: the text takes it there and the cursor moves past it, which the input sees in its frame.
                Action<int, string> typeAt = (at, text) => { foreach (var ch in text) { input.Set(input.value.Insert(at, ch.ToString()), false); input.cursorPosition = ++at; Engine.Step(); } };
                // She picks C's name and types "@Bo " in front of it.
                input.isSelected = true;
                type("@Ca");
                pick();
                typeAt(0, "@Bo ");
                EditorTests.Press(KeyCode.Return);
                Assert.True(AccountsTests.RunUntil(() => page.commentList.commentList.Any(c => c.commentData.text == "[c][9E58A2]@Bo[-][/c] [c][9E58A2]@Cara[-][/c]" && c.commentData.id > 0)));
                // She types "@C @Bo @Ca", picks C's name, then clicks back into "@C" and picks it there too.
                input.isSelected = true;
                foreach (var word in new[] { "@C", " @Bo", " @Ca" }) { type(word); Engine.Step(); }
                pick();
                input.cursorPosition = 2;
                pick();
                EditorTests.Press(KeyCode.Return);
                Assert.True(AccountsTests.RunUntil(() => page.commentList.commentList.Any(c => c.commentData.text == "[c][9E58A2]@Cara[-][/c]  [c][9E58A2]@Bo[-][/c] [c][9E58A2]@Cara[-][/c]" && c.commentData.id > 0)));
            }
        }

        [Fact]
        public void NewsShowsAtLoginUntilClosedAndADesignEnteredInTheCompetitionIsListedInItsEntries()
        {
            using (var server = new GameServer.Server().Start())
            {
                server.Gateway.AddNews(3, "Space week", "Build a rocket", "Build a rocket and share it");
                server.Gateway.AddCompetition(5, (int)EnuDesignType.Shaper, "Rockets", "The best rocket", DateTime.UtcNow.AddDays(7));
                var ann = ShareDesigns(server);
                var news = NewsManager.Instance;

                // The news modal shows the item at login; closing it tells the server, and the next login shows none.
                Assert.True(news.newsModal.activeSelf);
                Assert.True(news.HasNewsItem(3));
                news.CloseNewsModal();
                Assert.False(news.newsModal.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("CloseNewsForUser")));
                StartAs(server, "Ann");
                Assert.False(NewsManager.Instance.newsModal.activeSelf);
                // The zone's info button stands in the zone with its sort buttons: not at the world, the gallery or my designs.
                var info = ReferenceManagerStart.Instance.zone_infoPanelButton.gameObject;
                Assert.False(info.activeInHierarchy);

                // The open competition came with the login, and its banner: clicked, it shows the competition's zone; A enters a
                // design and the current entries list it.
                var competition = Competition.Instance;
                Assert.Equal(5, competition.currentCompetitionDetails.id);
                var nm = NotificationsManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf && nm.currentlyDisplayedInAppNotification.type == "competition"));
                Assert.Equal("Rockets", nm.currentlyDisplayedInAppNotification.text);
                Assert.False(info.activeInHierarchy);
                // The zone's banner stands hidden until the zone opens by its info button, which shows it; its sort buttons and countdown too.
                var refs = ReferenceManagerStart.Instance;
                Assert.False(refs.bannerPanel.activeSelf || refs.competitionSortButtons.activeInHierarchy || refs.competitionCountdown.activeInHierarchy);
                nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
                Assert.True(competition.zonePanel.activeSelf && ReferenceManagerStart.Instance.bannerPanel.activeSelf);
                Assert.Contains(refs.zone_infoPanelButton, competition.zonePanel.GetComponentsInChildren<UIButtonSelectable>());
                // The zone's entry button opens the editor on a new design, entered as a draft; built and finished, the
                // competition's finish panel asks for a description, an email, an age group and the agreement, then enters it.
                refs.currentEntryIcon.GetComponent<UIButton>().OnClick();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled));
                var entry = ShapeManager.Instance.GetDesign();
                Assert.True(AccountsTests.RunUntil(() => competition.currentCompetitionDetails.userSubmission.id > 0));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
                DesignManager.Instance.CompleteDesignButtonPressed();
                var finish = DesignManager.Instance.competitionFinishPanel;
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.CurrentFinishPanel == finish && finish.rootPanel.activeSelf));
                finish.titleInput.value = "Moon rocket";
                finish.descriptionInput.value = "It flies to the moon";
                finish.emailInput.value = "ann@example.com";
                finish.ageRangePopup.value = "8-10";
                // Not agreed yet, the panel stays open and sends nothing; agreed, it enters the design.
                finish.FinishButtonPressed();
                Assert.True(finish.rootPanel.activeSelf);
                Assert.Single(server.Gateway.Received, "SubmitDesignToCompetition");
                finish.agreementToggle.value = true;
                finish.FinishButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => competition.currentCompetitionDetails.userSubmission.submission_description == "It flies to the moon"));
                // The editor is left for the zone again, whose current entries list the design.
                Assert.True(AccountsTests.RunUntil(() => competition.zonePanel.activeSelf && !ShapeManager.Instance.isEditorEnabled));
                DesignManager.Instance.buttonCurrentEntries.OnClick();
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.searchedDesigns.Count(d => d != null) == 1));
                Assert.Equal(entry.globalUID, DesignManager.Instance.searchedDesigns.Single(d => d != null).globalUID);
                // The my designs tab leaves the zone; the entry, opened from there in the editor, is left by back for my designs.
                HomeMenu.Instance.myDesignsTab.OnClick();
                Assert.False(competition.zonePanel.activeSelf);
                Assert.False(info.activeInHierarchy);
                Listed(1).Single(d => d.globalUID == entry.globalUID);
                ClickTile(entry.globalUID);
                SelectedGalleryItem.Instance.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() == entry));
                LoginManager.Instance.OnBackButtonClicked();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                Assert.True(HomeMenu.Instance.topBar.activeSelf && !ChallengeManager.Instance.rootObject.activeSelf && HomeMenu.Instance.myDesignsTab.isSelected);

                // A lets nobody comment (the settings' list). B, a new user, whose settings list shows the default (everyone), closes
                // the news and opens the zone from its banner: the entry's page, from its current entries, shows comments off (no
                // connection error), and the entry, opened, shows the description it was entered with.
                UserSettings.Instance.OnShowProfileMasterPanelClicked();
                UserSettings.Instance.OnShowSettingsClicked();
                UserSettings.Instance.whoCanCommentPopupList.value = "Nobody";
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("UpdateWhoCanComment")));
                GamesTests.NewUserWithHero(server, "Benny");
                Assert.Equal("Everyone", UserSettings.Instance.whoCanCommentPopupList.value);
                NewsManager.Instance.CloseNewsModal();
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                HomeMenu.Instance.galleryTab.OnClick();
                nm = NotificationsManager.Instance;
                // The banner comes with the next poll of the notifications, a minute after the new user's login.
                Assert.True(PlayerTests.Steps(() => nm.inAppNotificationObject.activeSelf && nm.currentlyDisplayedInAppNotification.type == "competition", 2400));
                nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
                DesignManager.Instance.buttonCurrentEntries.OnClick();
                ClickTile(entry.globalUID);
                var page = SelectedGalleryItem.Instance;
                Assert.True(AccountsTests.RunUntil(() => page.commentsUnavailablePanel.activeSelf && !page.commentsAvailablePanel.activeSelf));
                // Nor does it offer the comment input.
                Assert.False(page.commentInput.gameObject.activeInHierarchy);
                Assert.True(page.commentsDisabledMark.activeSelf);
                Assert.Null(PopupManager.Instance.CurrentPopup);
                page.OpenDesign();
                Assert.True(AccountsTests.RunUntil(() => Competition.Instance.descriptionPanel_descriptionLabel.text == "It flies to the moon"));
                // Escape goes back from the entry to its page and to the zone, whose info button shows its banner and countdown again; the
                // zone's back and the gallery tab leave it, and they, its loading sign and sort buttons, show nothing over the gallery.
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && DesignManager.Instance.selectedGalleryItemRoot.activeSelf));
                EditorTests.Press(KeyCode.Escape);
                refs = ReferenceManagerStart.Instance;
                UICamera.Notify(refs.zone_infoPanelButton.gameObject, "OnClick", null);
                Assert.True(refs.bannerPanel.activeInHierarchy && refs.competitionCountdown.activeInHierarchy && refs.competitionSortButtons.activeInHierarchy);
                Competition.Instance.zonePanel.transform.Find("Button (Back)").GetComponent<UIButton>().OnClick();
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.DoesNotContain(new[] { refs.bannerPanel, Competition.Instance.zone_bannerLoadingIndicator, refs.competitionSortButtons, refs.competitionCountdown }, p => p.activeInHierarchy);
            }
        }

        /// <summary>The user (made on first use) logs in and, from the world, takes the gallery tab, where the open competition's
        /// banner opens its zone; the zone's hall of fame button stands at neither.</summary>
        static void OpenZone(GameServer.Server server, string username)
        {
            if (!Known.Contains(server.Address + username)) StartAs(server, username);
            StartAs(server, username);
            var nm = NotificationsManager.Instance;
            Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
            Assert.False(DesignManager.Instance.buttonHallOfFame.gameObject.activeInHierarchy);
            HomeMenu.Instance.galleryTab.OnClick();
            Assert.True(AccountsTests.RunUntil(() => nm.inAppNotificationObject.activeSelf && nm.currentlyDisplayedInAppNotification.type == "competition"));
            Assert.False(DesignManager.Instance.buttonHallOfFame.gameObject.activeInHierarchy);
            nm.inAppNotificationObject.GetComponent<UIButton>().OnClick();
            Assert.True(Competition.Instance.zonePanel.activeSelf);
        }

        [Fact]
        public void HallOfFameListsTheJudgedEntriesWithTheirResultsAndAJudgedEntryShowsTheJudgesComment()
        {
            using (var server = new GameServer.Server().Start())
            {
                server.Gateway.AddCompetition(5, (int)EnuDesignType.Shaper, "Rockets", "The best rocket", DateTime.UtcNow.AddDays(7));
                // A and B each enter a design from the zone's entry button, through the competition's finish panel.
                var entries = new[] { "Ann", "Ben" }.Select(name =>
                {
                    OpenZone(server, name);
                    ReferenceManagerStart.Instance.currentEntryIcon.GetComponent<UIButton>().OnClick();
                    Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && Competition.Instance.currentCompetitionDetails.userSubmission.id > 0));
                    var entry = ShapeManager.Instance.GetDesign();
                    for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                    Assert.NotNull(ShapeManager.Instance.AddShape("", "cube", Vector3.zero));
                    DesignManager.Instance.CompleteDesignButtonPressed();
                    var finish = DesignManager.Instance.competitionFinishPanel;
                    Assert.True(AccountsTests.RunUntil(() => finish.rootPanel.activeSelf));
                    (finish.titleInput.value, finish.descriptionInput.value, finish.emailInput.value, finish.ageRangePopup.value) = (name + "'s rocket", "It flies", "a@example.com", "8-10");
                    finish.agreementToggle.value = true;
                    finish.FinishButtonPressed();
                    Assert.True(AccountsTests.RunUntil(() => Competition.Instance.zonePanel.activeSelf && !ShapeManager.Instance.isEditorEnabled));
                    return entry.globalUID;
                }).ToArray();
                // The judges pick A's entry as the winner and B's as the runner up.
                server.Gateway.JudgeEntry(entries[0], "winner", "Flies highest");
                server.Gateway.JudgeEntry(entries[1], "runner up", "A fine nose cone");

                // C, in the zone, presses its hall of fame button: both entries are listed once, each with its result.
                OpenZone(server, "Cara");
                var dm = DesignManager.Instance;
                Assert.True(dm.buttonHallOfFame.gameObject.activeInHierarchy);
                dm.buttonHallOfFame.OnClick();
                Assert.Equal(new[] { (entries[0], "winner"), (entries[1], "runner up") }.OrderBy(e => e.Item1), Listed(2).Select(d => (d.globalUID, d.linkedStatus)).OrderBy(e => e.Item1));
                // A's entry, opened from its tile, shows its result, its competition's title and the judges' comment beside its description.
                ClickTile(entries[0]);
                SelectedGalleryItem.Instance.editButton.GetComponent<UIButton>().OnClick();
                var competition = Competition.Instance;
                Assert.True(AccountsTests.RunUntil(() => competition.hallOfFameDecisionLabel.text == "'Flies highest'"));
                var lm = SmartLocalization.LanguageManager.Instance;
                Assert.Equal(lm.GetTextValue("CompResult").Replace("<arg>", "[fada9e]" + lm.GetTextValue("CompResultWinner") + "[-]").Replace("<arg2>", "Rockets"), competition.hallOfFameResultLabel.text);
                Assert.True(competition.hallOfFamePanelRibbonSprite.gameObject.activeSelf && competition.hallOfFameTabDecision.gameObject.activeSelf);
                Assert.Equal("All Icons_2021_64px_Comp - Gold", competition.hallOfFamePanelRibbonSprite.spriteName);
                // Back in the zone, its current entries button still lists the open competition's entries.
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled && dm.selectedGalleryItemRoot.activeSelf));
                EditorTests.Press(KeyCode.Escape);
                dm.buttonCurrentEntries.OnClick();
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 2));
                Assert.Equal(entries.OrderBy(e => e), dm.searchedDesigns.Where(d => d != null).Select(d => d.globalUID).OrderBy(e => e));
            }
        }

        [Fact]
        public void PricedDesignIsBoughtWithTheBuyersTokensAndRefusedWhenTooFewAreLeft()
        {
            using (var server = new GameServer.Server().Start())
            {
                var ann = ShareDesigns(server);
                // Another user's hero wears a nose made for 5 tokens; the look saved with it is for sale at that price.
                GamesTests.NewUserWithHero(server, "Cleo");
                HeroEditor editor = HeroPartsTests.OpenHeroFromTheProfile();
                HeroPartsTests.MakeNose(editor, "Gold nose", 5);
                var look = DesignManager.Instance.GetDesign(HeroPartsTests.SaveLook(editor, "Gold look").designUid);
                Assert.True(AccountsTests.RunUntil(() => look.isSynced));
                Assert.Equal(5, look.cost);
                var sm = StartAs(server, "Ben");
                server.Gateway.CreditTokens("Ben", 75);
                sm = StartAs(server, "Ben");
                Assert.Equal(75, sm.tokens);
                // The gallery lists the look and A's designs among the shared ones (the seller's parts too; no hero).
                var dm = DesignManager.Instance;
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                HomeMenu.Instance.galleryTab.OnClick();
                var tiles = dm.wrapContent.transform.Cast<Transform>().Select(t => t.GetComponent<BrowserItemClick>()).ToArray();
                Func<DesignInfo, BrowserItemClick> tile = d => tiles.FirstOrDefault(t => t.designInfo != null && t.designInfo.globalUID == d.globalUID);
                Assert.True(AccountsTests.RunUntil(() => tile(look) != null && tile(ann[1]) != null));
                var page = SelectedGalleryItem.Instance;

                // The look for 5 tokens: the page's token button opens the buy panel, its yes buys the look through the hero editor, owned by B.
                tile(look).gameObject.SendMessage("OnClick");
                page.costButton.SendMessage("OnClick");
                Assert.True(page.buyDesignPanel.activeSelf);
                page.buyDesignYesButton.SendMessage("OnClick");
                Assert.False(page.buyDesignPanel.activeSelf);
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.ownedDesigns.Values.Any(d => d.parentUID == look.globalUID)));
                Assert.Equal(70, sm.tokens);

                // The look again, opened in the editor from its page: the curator's buy controls buy it, charged once (its purchase takes
                // the price on the server: HeroEditor.Looks.cs:805), so that the game and the server agree and its maker is paid once; the wear-it-now
                // button puts it on B's hero, opened in the hero editor (and kept by the server: see the fresh start below).
                int cleoTokens = server.Gateway.TokensOf("Cleo");
                tile(look).gameObject.SendMessage("OnClick");
                page.editButton.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && dm.buyDesignControls.activeSelf));
                dm.buyDesignControls.transform.Find("Button (Buy)").gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => dm.wearItNowButton.activeSelf && !dm.wearItNowLoadingIndicator.activeSelf));
                Assert.Equal(65, sm.tokens);
                Assert.Equal(65, server.Gateway.TokensOf("Ben"));
                Assert.Equal(cleoTokens + 5, server.Gateway.TokensOf("Cleo"));
                // B picked no hero slot in this session: the hero editor opens on the look tab, and its back leaves it for good.
                var failures = new System.Collections.Generic.List<string>();
                Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) lock (failures) failures.Add(text + trace); };
                Application.logMessageReceived += log;
                dm.wearItNowButton.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && ShapeManager.Instance.GetDesign() == dm.GetUserHero()
                    && HeroEditor.Instance.lookPanel.activeSelf));
                Assert.Equal(look.heroData.parts.Single().meshUID, dm.GetUserHero().heroData.parts.Single().meshUID);
                EditorTests.Press(KeyCode.Escape);
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));
                for (int i = 0; i < 30; i++) Engine.Step(0.02f);
                Application.logMessageReceived -= log;
                Assert.False(HeroEditor.Instance.goToEditHero || ShapeManager.Instance.isEditorEnabled);
                Assert.Empty(failures);
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => tile(ann[1]) != null));

                // The 30-token design opened in the editor from its page: the curator's buy controls buy it, paid once (the game took
                // the price), so that the game and the server agree and A is paid.
                tile(ann[1]).gameObject.SendMessage("OnClick");
                Assert.Equal(30, DesignManager.Instance.selectedDesign.cost);
                int annTokens = server.Gateway.TokensOf("Ann"), awards = server.Gateway.Received.Count(m => m == "AwardTokens");
                page.editButton.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance.isEditorEnabled && dm.buyDesignControls.activeSelf));
                dm.buyDesignControls.transform.Find("Button (Buy)").gameObject.SendMessage("OnClick");
                DesignInfo customised = ShapeManager.Instance.GetDesign();
                Assert.Equal(ann[1].globalUID, customised.parentUID);
                Assert.Equal(35, sm.tokens);
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "PurchaseDesign") == 3 && server.Gateway.Received.Count(m => m == "AwardTokens") == awards + 1
                    && server.Gateway.TokensOf("Ben") == 35 && server.Gateway.TokensOf("Ann") == annTokens + 30));
                dm.LeaveEditor();
                Assert.True(AccountsTests.RunUntil(() => !ShapeManager.Instance.isEditorEnabled));

                // From its page again: the buy panel offers it, and its yes makes B its owner once more, 30 tokens down.
                HomeMenu.Instance.galleryTab.OnClick();
                Assert.True(AccountsTests.RunUntil(() => tile(ann[1]) != null));
                tile(ann[1]).gameObject.SendMessage("OnClick");
                page.costButton.SendMessage("OnClick");
                Assert.True(page.buyDesignYesButton.activeSelf);
                page.buyDesignYesButton.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.ownedDesigns.Values.Count(d => d.parentUID == ann[1].globalUID) == 2));
                Assert.Equal(5, sm.tokens);
                Assert.Equal("Blue rocket boat", DesignManager.Instance.ownedDesigns.Values.Single(d => d.parentUID == ann[1].globalUID && d != customised).title);

                // With 5 tokens left the panel says there are too few and offers no buy button; its close button hides it.
                page.costButton.SendMessage("OnClick");
                Assert.False(page.buyDesignYesButton.activeSelf);
                Assert.Equal(SmartLocalization.LanguageManager.Instance.GetTextValue("BuyDesignPanelNotEnoughTokens").Replace("<arg>", "30"), page.buyDesignLabel.text);
                page.buyDesignCloseButton.SendMessage("OnClick");
                Assert.False(page.buyDesignPanel.activeSelf);

                // The page's Get STL button (its save button): B may not export, so the store's key popup shows; B has a key,
                // and the key typed into the key popup is refused.
                page.saveButton.SendMessage("OnClick");
                SimplePopup keyPopup = PopupManager.Instance.CurrentPopup;
                Assert.Equal(PopupManager.Instance.needKeyPopup.name, keyPopup.name);
                for (int i = 0; i < 5; i++) Engine.Step();
                keyPopup.buttonLeft.gameObject.SendMessage("OnClick");
                TextInputPopup keyEntry = PopupManager.Instance.currentTextPopup;
                Assert.Equal("EnterKeyPopup", keyEntry.name);
                for (int i = 0; i < 5; i++) Engine.Step();
                keyEntry.licenseInput.value = "KEY-1234-5678";
                keyEntry.SubmitLicenceCode(keyEntry.licenseInput);
                Assert.True(AccountsTests.RunUntil(() => keyEntry.licenseError.activeSelf));
                Assert.False(keyEntry.licenseTick.enabled);
                Assert.False(sm.m_bCanExportKeychain);
                keyEntry.OnRightButtonClicked();

                // The Mine scope shows B's own designs (the game filters those it holds, with no server search): the four bought, and
                // not B's hero.
                Search.Instance.OnSortButtonClicked("Mine");
                Assert.True(AccountsTests.RunUntil(() => tiles.Count(t => t.gameObject.activeSelf && t.designInfo != null) == 4));
                Assert.Equal(DesignManager.Instance.ownedDesigns.Values.Where(d => d.designType != EnuDesignType.Hero).Select(d => d.globalUID).OrderBy(u => u),
                    tiles.Where(t => t.gameObject.activeSelf).Select(t => t.designInfo.globalUID).OrderBy(u => u));
                // In the editor, the import popup's design browser lists the bought designs (not the look; the customised copy untitled);
                // a row imports one.
                DesignManager.Instance.StartGoToEditor("Create", null, false, EnuDesignType.Shaper);
                Assert.True(AccountsTests.RunUntil(() => ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled));
                PopupManager.Instance.ShowShaperImportPopup();
                UnityEngine.Object.FindObjectsOfType<UIButton>().Single(b => b.name == "Button (Design)").SendMessage("OnClick");
                var browser = UnityEngine.Object.FindObjectOfType<InfiniteScrollDesigns>();
                Assert.True(AccountsTests.RunUntil(() => ((DesignScrollItemDisplay)browser.GetWrapObjectByIndex(0)).titleLabel.text != ""));
                Assert.Equal(new[] { "", "Blue rocket boat" }, browser._searched.Cast<DesignInfo>().Select(d => d.title).OrderBy(t => t));
                browser.GetWrapObjectByIndex(0).gameObject.SendMessage("OnClick");
                Assert.True(ShapeManager.Instance.designDisplaySelected);
                Assert.True(AccountsTests.RunUntil(() => browser == null));

                // The server kept the balance: a fresh start shows 5; B's hero wears the look's part.
                sm = StartAs(server, "Ben");
                Assert.Equal(5, sm.tokens);
                Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetUserHero() != null && DesignManager.Instance.GetUserHero().heroData != null
                    && !UserSettings.Instance.loadingHero));
                Assert.Equal(look.heroData.parts.Single().meshUID, DesignManager.Instance.GetUserHero().heroData.parts.Single().meshUID);
            }
        }

        /// <summary>The type menu pressed, then its entry of this type clicked.</summary>
        static void PickType(string type)
        {
            var menu = DesignManager.Instance.searchTypeOptions;
            menu.gameObject.SendMessage("OnClick");
            menu.buttonGrid.transform.Find(type).gameObject.SendMessage("OnClick");
        }

        [Fact]
        public void DesignDeletedFromItsPageLeavesTheGalleryTheSearchesAndMyDesignsOnAnotherMachine()
        {
            using (var server = new GameServer.Server().Start())
            {
                // A shares two designs, then deletes one from its page in my designs: the delete button, then the popup's yes.
                GamesTests.NewUserWithHero(server, "Demolisher", "secret");
                Known.Add(server.Address + "Demolisher");
                var made = DetailDesigns(server, ("Doomed tower", true, 0), ("Kept tower", true, 0));
                ClickTile(made[0].globalUID);
                SelectedGalleryItem.Instance.deleteButton.SendMessage("OnClick");
                PopupManager.Instance.CurrentPopup.buttonLeft.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("DeleteLevel") && !DesignManager.Instance.ownedDesigns.ContainsKey(made[0].globalUID)));

                // B's gallery lists the kept one alone; a search for the deleted one finds none.
                GamesTests.NewUserWithHero(server);
                OpenGallery(made[1]);
                int asked = server.Gateway.Received.Count(m => m == "GetMatchingLevels");
                Search.Instance.searchInput.value = "doomed";
                Search.Instance.SearchButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "GetMatchingLevels") > asked && !Search.Instance.isSearchRequestRunning));
                for (int i = 0; i < 10; i++) Engine.Step();
                Assert.DoesNotContain(DesignManager.Instance.searchedDesigns, d => d != null);

                // A on another machine: my designs lists the kept one alone.
                StartAs(server, "Demolisher");
                Assert.True(AccountsTests.RunUntil(() => !HandleSocialEvents.Instance.isWaitingForOwnedDesigns));
                HomeMenu.Instance.myDesignsTab.OnClick();
                Assert.Equal(new[] { made[1].globalUID }, Listed(1).Select(d => d.globalUID));
                Assert.False(DesignManager.Instance.ownedDesigns.ContainsKey(made[0].globalUID));
            }
        }

        [Fact]
        public void SharedDesignsOfAnotherUserAreFoundSortedOpenedCommentedLikedAndReported()
        {
            using (var server = new GameServer.Server().Start())
            {
                // Both users made by the new-user flow, whose hero is saved shared: no gallery below lists a hero. A then makes a
                // nose part and a look with it (and the look's untitled copy of the part).
                DesignInfo look = null;
                foreach (var name in new[] { "Anne", "Benn" })
                {
                    GamesTests.NewUserWithHero(server, name, "secret");
                    Assert.True(AccountsTests.RunUntil(() => DesignManager.Instance.GetUserHero().isSynced));
                    Known.Add(server.Address + name);
                    if (look != null) continue;
                    var editor = HeroPartsTests.OpenHeroFromTheProfile();
                    HeroPartsTests.MakeNose(editor, "Pointy nose", 0);
                    look = DesignManager.Instance.GetDesign(HeroPartsTests.SaveLook(editor, "Rocket look").designUid);
                    Assert.True(AccountsTests.RunUntil(() => look.isSynced));
                }
                var ann = ShareDesigns(server, "Anne");
                var sm = StartAs(server, "Benn");
                var dm = DesignManager.Instance;
                // B's gallery, "All", lists the look beside A's designs, no part; the type menu's picks list the looks alone,
                // then the Shaper designs alone (as below).
                var tiles = OpenGallery(ann[1], ann[0], look);
                PickType("HeroLook");
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Where(d => d != null).Select(d => d.globalUID).SequenceEqual(new[] { look.globalUID })));
                PickType("Shaper");
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 2 && tiles[1].designInfo != null));
                Assert.Equal("Blue rocket boat", tiles[0].designInfo.title);
                Assert.Equal(30, tiles[0].designInfo.cost);

                // Two words find the one design with both; an empty search word, or clearing the search, lists both again.
                Search.Instance.searchInput.value = "rocket boat";
                Search.Instance.SearchButtonPressed();
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 1));
                Assert.Equal(ann[1].globalUID, dm.searchedDesigns.Single(d => d != null).globalUID);
                Search.Instance.searchInput.value = "";
                Search.Instance.OnInputSubmit();
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 2));
                Search.Instance.searchInput.value = "rocket boat";
                Search.Instance.OnInputSubmit();
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 1));
                Search.Instance.ClearSearch();
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 2 && tiles[1].designInfo != null));

                // B opens the older design: its page shows; two comments go up, an empty one does not.
                tiles[1].gameObject.SendMessage("OnClick");
                Assert.Equal(ann[0].globalUID, dm.selectedDesign.globalUID);
                Assert.True(dm.selectedGalleryItemRoot.activeSelf);
                var page = SelectedGalleryItem.Instance;
                Assert.True(AccountsTests.RunUntil(() => !page.commentList.mainLoadingIndicator.activeSelf));
                foreach (var text in new[] { "Lovely", "  ", "How did you make the fins?" })
                {
                    page.commentInput.value = text;
                    page.SubmitComment(null);
                }
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == "AddComment") == 2 && dm.selectedDesign.commentList.Count == 2));
                Assert.Equal(2, server.Gateway.Received.Count(m => m == "AddComment"));

                // Likes: liked, then unliked, then liked again; the server counts it and the Top sort puts it first.
                // (each click once the last one has reached the server: the requests travel apart, and may overtake each other)
                foreach (var (method, count) in new[] { ("LikeDesign", 1), ("UnlikeDesign", 1), ("LikeDesign", 2) })
                {
                    EventManager.LikeOrUnlikeDesign();
                    Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Count(m => m == method) == count));
                }
                Assert.True(dm.selectedDesign.isLikedByMe);
                Search.Instance.OnSortButtonClicked("Top");
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 2 && dm.searchedDesigns[0] != null && dm.searchedDesigns[0].globalUID == ann[0].globalUID));
                Assert.True(dm.searchedDesigns[0].isLikedByMe);
                Assert.Equal(1, dm.searchedDesigns[0].likes);
                Search.Instance.OnSortButtonClicked("New");
                Assert.True(AccountsTests.RunUntil(() => dm.searchedDesigns.Count(d => d != null) == 2 && dm.searchedDesigns[0].globalUID == ann[1].globalUID));

                // B opens the newest design again, opens its author's popup and follows A.
                Assert.True(AccountsTests.RunUntil(() => tiles[0].designInfo != null && tiles[0].designInfo.globalUID == ann[1].globalUID));
                tiles[0].gameObject.SendMessage("OnClick");
                page.authorPicture.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => UserPopup.Instance != null && UserPopup.Instance.followersLabel.text == "0"));
                Assert.Equal(ann[0].authorID, UserPopup.Instance.currentUserId);
                Assert.False(UserPopup.Instance.isFollowedByMe);
                UserPopup.Instance.transform.Find("Button (Follow)").gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("FollowUser")));
                UserPopup.Instance.ClosePopup();
                page.authorPicture.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => UserPopup.Instance != null && UserPopup.Instance.isFollowedByMe && UserPopup.Instance.followersLabel.text == "1"));
                // Pressed again, the button unfollows: the next opening counts no follower.
                UserPopup.Instance.transform.Find("Button (Follow)").gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Received.Contains("UnfollowUser")));
                UserPopup.Instance.ClosePopup();
                page.authorPicture.gameObject.SendMessage("OnClick");
                Assert.True(AccountsTests.RunUntil(() => UserPopup.Instance != null && !UserPopup.Instance.isFollowedByMe && UserPopup.Instance.followersLabel.text == "0"));
                UserPopup.Instance.ClosePopup();

                // The report button of the design page's menu opens the report popup for this design: "don't like it" only
                // answers and closes; "inappropriate", with no address given, sends the report.
                var report = page.moreButtonPopout.transform.Find("Button (ReportDesign)").gameObject;
                foreach (var option in new[] { "Option1", "Option3" })
                {
                    report.SendMessage("OnClick");
                    var popup = PopupManager.Instance.currentReportPopup;
                    popup.optionsScreen.transform.Find(option).gameObject.SendMessage("OnClick");
                    popup.optionsScreen.buttonNext.SendMessage("OnClick");
                    var screen = option == "Option1" ? (MonoBehaviour)popup.messageIconScreen : popup.emailInputScreen;
                    Assert.True(screen.gameObject.activeSelf);
                    screen.transform.Find("Button (Ok)").gameObject.SendMessage("OnClick");
                    Assert.Equal(option == "Option3", popup.messageOnlyScreen.gameObject.activeSelf);
                    Assert.True(AccountsTests.RunUntil(() => popup == null || option == "Option3"));
                }
                Assert.True(AccountsTests.RunUntil(() => server.Gateway.Reports.Any(r => r.Values.Contains(ann[1].globalUID))));
                Assert.Single(server.Gateway.Reports);

                // B's own designs, one shared: the my designs tab lists them alone (not A's, which the gallery listed), the
                // gallery all three shared; A's name on her design's page lists her shared designs alone (not her hero).
                var ben = DetailDesigns(server, ("Green boat", true, 0), ("Grey boat", false, 0));
                // My designs' own type pick: Voxel lists none of B's (Shaper) designs.
                PickType("Voxel");
                for (int i = 0; i < 10; i++) Engine.Step();
                Assert.Equal("Voxel", Search.Instance.selectedMyDesignsType);
                Assert.DoesNotContain(dm.wrapContent.transform.Cast<Transform>(), t => t.gameObject.activeSelf && t.GetComponent<BrowserItemClick>().designInfo != null);
                tiles = OpenGallery(ben[0], ann[1], ann[0]);
                tiles.First(t => t.designInfo.globalUID == ann[1].globalUID).gameObject.SendMessage("OnClick");
                page.baseAuthorLabel.gameObject.SendMessage("OnClick");
                Assert.Equal(new[] { ann[0].globalUID, ann[1].globalUID }.OrderBy(u => u), Listed(2).Select(d => d.globalUID).OrderBy(u => u));
            }
        }
    }
}
