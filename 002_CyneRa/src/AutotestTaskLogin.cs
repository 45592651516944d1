/*
 * Logs the test bot in, or creates its account the first time; a stored TestBotName decides which.
 * Both paths report completion as soon as the request is issued, not when it finishes.
 * CreatedTestbot runs after account creation: it taps through the follow-up screens with the
 * finger pointer and then requests a password change.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Collections;

public class AutotestTaskLogin : AutotestTask
{
    public Transform createUserButton;
    public Transform logInButton;
    public Transform createUserNextButton;
    public Transform userTypeOtherButton;
    public Transform infoNextButton;

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        UnityEngine.Debug.Log("TESTBOT: Do login task");
        // Skips this pass while a login or logout is already running.
        if(SocialManager.Instance.m_bLoggingInOutInProgress)
        {
            completion();
            return;
        }

        var testbotName = PlayerPrefs.GetString("TestBotName", string.Empty);
        if(testbotName != string.Empty)
		{
			UnityEngine.Debug.Log("TESTBOT: Logging into existing testbot account");
            SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash("TestBot");
            SocialManager.Instance.LoginUser(testbotName, LoginManager.Instance.gameObject, null, "TestBot");
			completion();
		}
		else
		{
			UnityEngine.Debug.Log("TESTBOT: Creating a new account");
            // Random suffix from 0 to 9999. The name is stored immediately, so the next pass logs
            // in with it even if creation has not finished.
            string username = "TestBot" + UnityEngine.Random.Range(0, 10000);
            SocialManager.Instance.CreateAccountWithUsername(username, "TestBot", LoginManager.Instance.gameObject, null);
            PlayerPrefs.SetString("TestBotName", username);
			completion();
        }
    }

    public IEnumerator CreatedTestbot()
    {
        yield return new WaitForSeconds(1f);
        // Converts the button's world position through its own UI camera to screen space, then
        // back through the popups camera, where the finger pointer lives.
        var point = NGUITools.FindCameraForLayer(this.userTypeOtherButton.gameObject.layer).WorldToScreenPoint(this.userTypeOtherButton.position);
        point = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(point);

        AutotestController.Instance.MoveFingerPointerToPosition(point, new Action(() =>
        {
            LoginManager.Instance.IsOtherButtonPressed();
        }));

        yield return new WaitForSeconds(3f);

        point = NGUITools.FindCameraForLayer(this.infoNextButton.gameObject.layer).WorldToScreenPoint(this.infoNextButton.position);
        point = ReferenceManagerSplash.Instance.popupsCamera.ScreenToWorldPoint(point);

        // This move is not awaited; the password change below is requested as soon as the move
        // starts.
        AutotestController.Instance.MoveFingerPointerToPosition(point, new Action(() =>
        {
            LoginManager.Instance.TakeMeToAppButtonPressed();
        }));

        SocialManager.Instance.ChangePassword("TestBot", HandleSocialEvents.Instance.gameObject);

    }
}
