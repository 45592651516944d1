using System;
using System.Collections;
using System.Collections.Generic;
using SmartLocalization;
using UnityEngine;

public class SampleWebView : MonoBehaviour
{
    public static SampleWebView Instance;
    public string Url;
    public string SameDomainUrl;
    public GUIText status;
    public int marginLeft = 5;
    public int marginRight = 5;
    public int marginTop = 5;
    public int marginBottom = 40;
    public bool updateMargins;
    public bool visible;
    public WebViewObject webViewObject;
    public GUISkin webSkin;
    public GameObject webViewObjectStandalone;
    public List<string> urlBlacklist;
    public List<string> urlWhitelist;

    public IEnumerator ShowWebView(string url)
    {
        SetVisibility(true);
        SetUrl(url);
        yield return null;
    }

    void Start ()
    {
        Instance = this;
        urlBlacklist = new List<string>();
        urlBlacklist.Add("www.google.");
        urlBlacklist.Add("meet.google");
        urlBlacklist.Add("play.google");
        urlBlacklist.Add("drive.google");
        urlBlacklist.Add("docs.google");
        urlBlacklist.Add("chat.google");
        urlBlacklist.Add("plus.google");
        urlBlacklist.Add("sites.google");
        urlBlacklist.Add("contacts.google");
        urlBlacklist.Add("developers.google");
        urlBlacklist.Add("youtube");
        urlBlacklist.Add("github");
        
        urlWhitelist = new List<string>();
        urlWhitelist.Add("www.google.com/a/");
        urlWhitelist.Add("accounts.youtube.com");
        
        CreateWebView();
    }

    void CreateWebView()
    {
        #if UNITY_EDITOR
        #elif UNITY_WEBPLAYER
        Application.ExternalCall("SendMessage", name, "CallFromJS", "WEBPLAYER");
        #elif UNITY_WEBGL
        #elif UNITY_STANDALONE
        webViewObjectStandalone.SetActive(true);
        #elif UNITY_IOS
        webViewObject =
            (new GameObject("WebViewObject")).AddComponent<WebViewObject>();
        webViewObject.SetVisibility(true);
        #elif UNITY_ANDROID
        #elif UNITY_9PATCH
        #else
        #endif
    }

    public void AddJavascriptHooks()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.IPhonePlayer:
            case RuntimePlatform.Android:
                if (Application.platform != RuntimePlatform.Android)
                {
                    webViewObject.EvaluateJS(
                        "window.addEventListener('load', function() {" +
                        "\twindow.Unity = {" +
                        "\t\tcall:function(msg) {" +
                        "\t\t\tvar iframe = document.createElement('IFRAME');" +
                        "\t\t\tiframe.setAttribute('src', 'unity:' + msg);" +
                        "\t\t\tdocument.documentElement.appendChild(iframe);" +
                        "\t\t\tiframe.parentNode.removeChild(iframe);" +
                        "\t\t\tiframe = null;" +
                        "\t\t}" +
                        "\t}" +
                        "}, false);");

                    webViewObject.EvaluateJS(
                        "window.addEventListener('load', function() {" +
                        "\twindow.addEventListener('click', function() {" +
                        "\t\tUnity.call('clicked');" +
                        "\t}, false);" +
                        "\tUnity.call('loaded');}, false);");
                }
                break;
            default:
                break;
        }
    }

    // callback from PC and plugin
    void onURLChanged(string url)
    {
        Debug.Log("onURLChanged : " + url);
        this.Url = url;
        
        //if this is the apple return page, don't show it!
        if (webViewObject != null && url.Contains("/oaa.php"))
        {
            //this url will auto login to the site
            //so hide the web view
            webViewObject.SetVisibility(false);
        }

        if (urlBlacklist != null && urlBlacklist.Count > 0)
        {
            foreach (string blacklisted in urlBlacklist)
            {
                if (url.Contains(blacklisted))
                {
                    bool whiteListed = false;
                    foreach (string whitelisted in urlWhitelist)
                    {
                        if (url.Contains(whitelisted))
                        {
                            whiteListed = true;
                        }
                    }

                    if (!whiteListed)
                    {
                        //this is a url that we dont want the user to navigate to
                        //send them back home.
                        LoginManager.Instance.OnBackButtonClicked();
                        return;
                    }
                }
            }
        }

        if (visible)
        {
            //show the webloading animation for most web urls
            //for Google it shows up immediately after login so dont show the loading indicator
            //for link launched pages it gives a funky blue discolored loading area sort of thing so exclude that as well.
            if (url.Contains("accounts.google.com/signin"))
                return;
        
            UserSettings.Instance.ShowWebLoadingIndicator();
        }
    }
    
    public void onLogOut()
    {
        ClearCookies();
    }

    public void ClearCookies()
    {
        if (webViewObject != null)
        {
            webViewObject.ClearCookies();
        }
    }
    
    public void SetVisibility(bool v)
    {
        if (webViewObject != null)
        {
            webViewObject.SetVisibility(v);
        }

        if (!v)
        {
            //set the webview to a blank url so that no content is loaded
            //in the background that might eventually load in if the user jams into a site that requires cookies
            SetUrl("about:blank");
        }

        this.visible = v;
    }

    public void SetUrl(string url)
    {
        this.Url = url;
        if (webViewObject != null)
        {
            string state = "";

            if (url.Contains("appleid.apple.com/auth/authorize"))
            {
                foreach (var param in url.Split('&'))
                {
                    if (param.StartsWith("state", StringComparison.Ordinal))
                    {
                        state = param.Split('=')[1];
                    }
                }

                //https://developer.apple.com/documentation/signinwithapplejs/incorporating_sign_in_with_apple_into_other_platforms
                //these ids were found from the certificate for apple sign in

                //Had to auto press the login button because of weird shit happening, was blocking popups so something was wrong
                //but when you auto logged it would say it was using an insecure webview, this solves that.
                //also added fluff to try to make it seem like the browser took longer to load so ppl would click buttons without reading the error that wasn't appearing for a split second of quick loading urls.
                webViewObject.LoadHTML(@"<html>" +
                                       @"<head><meta name=""appleid-signin-client-id"" content=""YOUR_APPLE_SIGNIN_CLIENT_ID"">" +
                                       @"<meta name=""appleid-signin-scope"" content=""name email"">" +
                                       @"<meta name=""appleid-signin-redirect-uri"" content=""https://app.example/oaa.php"">" + //redirect to our server, this redirect is setup on apple to open the game again
                                       @"<meta name=""appleid-signin-state"" content=""" + state + @"""></head>" +
                                       @" <body style=""background-color:#00ADA8;"" onload = ""(function() { document.getElementById('appleid-signin').click(); })()"">" +
                                       @"<div id=""padding"" style=""height: 120%;""></div>" +
                                       @"<div id=""appleid-signin"" class=""signin-button"" data-color=""black"" data-border=""true"" data-type=""sign in""></div>" +
                                       @"<script type=""text/javascript"" src=""https://appleid.cdn-apple.com/appleauth/static/jsapi/appleid/1/en_US/appleid.auth.js""></script>" +
                                       @"</body></html>",
                    "");
            }
            else
            {
                webViewObject.LoadURL(url);
            }
        }
    }

    // Update is called once per frame
    public void Update()
    {
        if (SocialManager.Instance.isImageMaker)
        {
            return;
        }

        if (updateMargins)
        {
            updateMargins = false;
            if (webViewObject)
            {
                webViewObject.SetMargins(marginLeft, marginTop, marginRight, marginBottom);
            }
        }
    }
}
