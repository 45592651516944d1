/*
 * Manages graphics quality, screen resolution and window size, and keeps a running frame-rate
 * average. Awake records the largest listed resolution and the current screen size. Start picks a
 * quality level: in image-maker mode it is fixed by product type, otherwise it is read from
 * PlayerPrefs and reduced to 0 or 3. Start then applies that level through SetQuality and starts
 * coroutines that re-apply it once ReferenceManagerEditor exists and that maximise the desktop
 * window. Update averages FPS while the editor is active and reacts to size or full-screen changes
 * by restoring sizes and forcing dependent UI to re-lay out. SetQuality stores and applies the
 * level, shader flag, anti-aliasing and iso-world effects together.
 */
using System;
using System.Collections;
using DarkTonic.MasterAudio;
using ICSharpCode.SharpZipLib.GZip;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Rect = UnityEngine.Rect;

public class PerfManager : MonoBehaviour {
    public int maxCachedDesigns = 100;
    public bool imageEffectsOn = true;
    public bool highQualityShadersOn = true;
    public float checkFrequency = 5.0f;
    public float fpsThresholdLow = 20.0f;
    public float fpsThresholdHigh = 45.0f;

    /// <summary>
    /// Set in Awake, so the most recently woken PerfManager is the one other code reaches.
    /// </summary>
    public static PerfManager Instance;

    /// <summary>
    /// Windows API imports used only by MaximiseWindowCoroutine, to find this application's window
    /// by title and maximise it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern System.IntPtr FindWindow(string lpClassName, string lpWindowName);

    public UILabel fps;

    // FRAME RATE
    private int numberOfFpsDataPoints;
    /// <summary>
    /// Running mean of 1 / Time.deltaTime, reset on the first frame the editor becomes active; see
    /// Update.
    /// </summary>
    private float currentAverageFps;
    /// <summary>
    /// True while the editor is active; its change from false to true is what triggers the FPS
    /// reset.
    /// </summary>
    private bool inEditor;

    private bool manualQualitySettings;

    // adaptive framerate and quality
    private int _currentQualityNum;
    private int numChecksAtSameLevel;

    private int currentScreenWidth;
    private int currentScreenHeight;
    /// <summary>
    /// Starts false, so a launch in full screen takes the resize branch of Update on the first
    /// frame.
    /// </summary>
    private bool currentFullScreen;

    /// <summary>
    /// Size of the last entry in Screen.resolutions, captured in Awake; used when switching to full
    /// screen and for high-dpi 1024x768 windows.
    /// </summary>
    private int fullScreenWidth;
    private int fullScreenHeight;

    public bool isSmallScreen;

    public Texture2D normalTexture;

    public Material[] materialsToLoad;

    public Shader[] shadersToLoad;

    public bool IsVeryLowMemoryDevice() {
        return false;
    }

    public bool IsLowMemoryDevice() {
        return false;
    }

    /// <summary>
    /// Returns false for any threshold; the default threshold is 1024 * 1024 * 15 bytes, i.e. 15
    /// MiB.
    /// </summary>
    public bool IsInLowMemoryState(long threshold = 1024L * 1024L * 15L)
    {
        return false;
    }

    /// <summary>
    /// Maps a quality index to a coarse name, pairing 2 and 3 as Good and 4 and 5 as Beautiful; any
    /// other value, such as -1 or 7, gives Simple.
    /// </summary>
    private string GetQualityLevelNameFromNum(int level)
    {
        if (level == 0)
            return "Fastest";
        else if (level == 1)
            return "Simple";
        else if (level == 2 || level == 3)
            return "Good";
        else if (level == 4 || level == 5)
            return "Beautiful";
        else if (level == 6)
            return "Fantastic";
        return "Simple";
    }

    /// <summary>
    /// Inverse of GetQualityPopupNameFromNum over its seven names; an unknown name logs a warning
    /// and yields 1, the same Simple fallback the forward map uses.
    /// </summary>
    private int GetQualityLevelNumFromPopupName(string name) {
        if (name == "Fastest") {
            return 0;
        } else if (name == "Simple") {
            return 1;
        } else if (name == "Good") {
            return 2;
        } else if (name == "Great") {
            return 3;
        } else if (name == "Beautiful") {
            return 4;
        } else if (name == "Fantastic") {
            return 5;
        } else if (name == "Perfection") {
            return 6;
        } else {
            Debug.LogWarning("Invalid quality popup name " + name);
        }

        return 1;
    }

    /// <summary>
    /// Unlike GetQualityLevelNameFromNum, gives each index 0 to 6 its own name; out-of-range values
    /// give Simple.
    /// </summary>
    private string GetQualityPopupNameFromNum(int level) {
        if (level == 0) {
            return "Fastest";
        } else if (level == 1) {
            return "Simple";
        } else if (level == 2) {
            return "Good";
        } else if (level == 3) {
            return "Great";
        } else if (level == 4) {
            return "Beautiful";
        } else if (level == 5) {
            return "Fantastic";
        } else if (level == 6) {
            return "Perfection";
        }

        return "Simple";
    }

    void Awake() {
        // fall-back to 30fps at least on low spec devices
        Instance = this;  
        Application.targetFrameRate = 30;

        Resolution[] resolutions = Screen.resolutions;

        if (resolutions.Length > 0)
        {
            // Takes the last listed resolution as the full-screen size; with none listed, it falls
            // back to the current window size.
            fullScreenWidth = resolutions[resolutions.Length - 1].width;
            fullScreenHeight = resolutions[resolutions.Length - 1].height;
        }
        else
        {
            fullScreenWidth = Screen.width;
            fullScreenHeight = Screen.height;
        }

        currentScreenWidth = Screen.width;
        currentScreenHeight = Screen.height;

        // Diagonal in pixels divided by dpi gives inches. For example, 1334x750 at 326 dpi is
        // about 1530 px, or about 4.7 in, which is under 6.
        float screenPixels = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);
        float screenDiagonalInches = screenPixels / Screen.dpi;

        isSmallScreen = screenDiagonalInches < 6;
        isSmallScreen = false;// while this worked well on iPhone X is messes up some iPhone 8 designs which all have a default window of iphone5

        Debug.Log("isSmallScreen " + isSmallScreen + " - pixels " + screenPixels + " inch " + screenDiagonalInches);
    }

    void SetGeneratorRes() {
        // Brick and imported-mesh products render at 1024x768 and every other product type at
        // 256x192, both windowed. Update calls this again after any size change, so image-maker
        // mode keeps these sizes.
        if (SocialManager.Instance.productCreatorType == EnuProductType.Brick || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
            Screen.SetResolution(1024, 768, false);
        } else {
            Screen.SetResolution(256, 192, false);
        }

        Debug.Log("Screen res now " + Screen.width + "x" + Screen.height + " dpi " + Screen.dpi);
    }

    // Use this for initialization
    void Start() {
        Debug.Log("Screen res " + Screen.width + "x" + Screen.height + " dpi " + Screen.dpi);

        Debug.Log("Graphics device " + SystemInfo.graphicsDeviceType);

        if (SocialManager.Instance.isImageMaker) {
            Debug.Log("Generator " + SocialManager.Instance.productCreatorType);
            
            // Image-maker quality is level 3 for brick, imported-mesh or mesh-rendering products,
            // which also turns on high-quality shaders in SetQuality, and level 0 otherwise.
            if (SocialManager.Instance.productCreatorType == EnuProductType.Brick || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh || ProductCreator.meshRendering) {
                _currentQualityNum = 3;
            } else {
                _currentQualityNum = 0;
            }

            SetGeneratorRes();
            SetQuality(_currentQualityNum);
        } else {
            Screen.fullScreenMode = FullScreenMode.Windowed;

            // Defaults to 0 when unset. The clamp below leaves only 0 or 3: a stored 5 becomes 3,
            // a stored 2 becomes 0, and 3 stays 3.
            int qualityLevel = PlayerPrefs.GetInt("QualityLevel", 0);
            // fallback for when were not using new quality settings popup
            if (qualityLevel > 3) {
                qualityLevel = 3;
            } else if (qualityLevel < 3) {
                qualityLevel = 0;
            }

            UserSettings.Instance.qualityToggle.value = qualityLevel == 0;// working backwards because default should be off
            UserSettings.Instance.qualityToggle.startsActive = UserSettings.Instance.qualityToggle.value;

            SetQuality(qualityLevel);
        }

        // Re-applies the level once ReferenceManagerEditor exists, since SetQuality skips shader
        // setup until then.
        StartCoroutine(ConfigureLaterScenes());

        StartCoroutine(MaximiseWindowCoroutine());

        // Sound defaults to 1; any other stored value fires code-triggered event 1 on this
        // object's EventSounds component.
        if (PlayerPrefs.GetInt("Sound", 1) != 1) {
            gameObject.GetComponent<EventSounds>().ActivateCodeTriggeredEvent1();
        }
    }

    private IEnumerator MaximiseWindowCoroutine() {
        // For some reason, Screen.fullScreenMode is not yet set inside of Awake + Start messages.
        yield return null;
        
        // If the window will become fullscreen, it is resized to some resolution,
        // which is somewhat less than the monitor's max resolution.
        // If the window is windowed, it is resized to the max resolution.

        // Here we calculate the max resolution as windowed.
        float maxAllowedWindowedWidth = Screen.width;
        float maxAllowedWindowedHeight = Screen.height;
        Resolution currentResolution = Screen.currentResolution;

        // The heights of Windows taskbar and window header is what we additionally need to add to be able to resize windowed
        float deltaX = Mathf.Abs((currentResolution.width - maxAllowedWindowedWidth) / maxAllowedWindowedWidth);
        float deltaY = Mathf.Abs((currentResolution.height - maxAllowedWindowedHeight) / maxAllowedWindowedHeight);

        // Threshold for this difference in size, because when swapping between fullscreen and windowed with ALT+ENTER,
        // Unity does not fully-fullscreen the window sometimes. Ignore this case.
        if (deltaX < 0.07f && deltaY < 0.07f) {
            // Looks the window up by its exact title string.
            IntPtr window = FindWindow(null, "CyneRa 3D");
            ShowWindow(window, 3); // SW_SHOWMAXIMIZED
        }
    }

    public void SetQuality(int level) {
        // Persisted first, so Start on the next launch reads it back from QualityLevel.
        PlayerPrefs.SetInt("QualityLevel", level);

        QualitySettings.SetQualityLevel(level);

        // Only level 3 counts as high-quality shaders.
        highQualityShadersOn = (level == 3);

        // Shader setup needs the editor scene's managers. Until ReferenceManagerEditor exists it
        // is skipped, and ConfigureLaterScenes repeats this call later.
        if (ReferenceManagerEditor.Instance != null) {
            ConfigureShaders(highQualityShadersOn);
        }
        
        // Anti-aliasing reads the level set by SetQualityLevel, so it must come after that call.
        ConfigureAntiAliasing(true);
        ConfigureIsoWorldEffects(true);
        // Stored last, so ConfigureLaterScenes re-applies the most recent level.
        _currentQualityNum = level;
    }

    private IEnumerator ConfigureLaterScenes() {
        // Polls once per frame and keeps waiting for as long as the editor scene has not loaded.
        while (ReferenceManagerEditor.Instance == null) {
            yield return null;
        }

        SetQuality(_currentQualityNum);
    }

    public void ConfigureAntiAliasing(bool on) {
        // Metal devices and a false argument both get 0 samples.
        if (on && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Metal) {
            // Looks up the current level's name in the project's quality list. For example, a
            // level named Good gets 4 samples, while names not listed here, such as Fastest, get
            // 0.
            string qualityLevel = QualitySettings.names[QualitySettings.GetQualityLevel()];
            if (qualityLevel == "Beautiful" || qualityLevel == "Fantastic") {
                QualitySettings.antiAliasing = 8;
            }
            else if (qualityLevel == "Good") {
                QualitySettings.antiAliasing = 4;
            }
            else if (qualityLevel == "Simple") {
                QualitySettings.antiAliasing = 4;
            }
            else {
                QualitySettings.antiAliasing = 0;
            }
        }
        else {
            QualitySettings.antiAliasing = 0;
        }

        Debug.Log("Setting AntiAliasing to " + QualitySettings.antiAliasing);
    }

    void ConfigureIsoWorldEffects(bool on) {
        // Toggles only the vignette on the iso-world camera, and only when both the world and its
        // camera exist; SetQuality always passes true.
        if (IsoWorld.Instance != null && IsoWorld.Instance.isoWorldCamera != null) {
            VignetteAndChromaticAberration v = IsoWorld.Instance.isoWorldCamera.GetComponent<VignetteAndChromaticAberration>();

            if (v != null) {
                Debug.Log("Turning iso world image effects " + (on ? "on" : "off"));
                v.enabled = on;
            }
        }
    }

    void ConfigureImageEffects(bool on) {
        // Needs the splash reference manager and all three effect components on its camera; a
        // missing component makes the .enabled access throw.
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<VignetteAndChromaticAberration>().enabled = on;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<BloomOptimized>().enabled = on;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<ScreenSpaceAmbientOcclusion>().enabled = on;
        imageEffectsOn = on;

        Debug.Log("Turning image effects " + (on ? "on" : "off"));
    }

    void ConfigureShaders(bool on) {
        // Load human textures if not already loaded
        if (normalTexture == null) {
            // Loaded only once; later calls reuse normalTexture and leave the material's bump map
            // and keyword as set here, changing only highQualityShadersOn.
            normalTexture = Resources.Load<Texture2D>("PlatformSpecificTextures/Plastic02_N");
            ShapeManager.Instance.materialMaker3DObject.SetTexture("_BumpMap", normalTexture);
            ShapeManager.Instance.materialMaker3DObject.EnableKeyword("_NORMALMAP");
        }

        highQualityShadersOn = on;

        Debug.Log("Turning high quality shaders " + (on ? "on" : "off"));
    }

    protected void Update() {
        // On the first frame the editor is active, the average is reset instead of sampled, so
        // frames from before the editor are not counted.
        if (!inEditor && ReferenceManagerEditor.Instance != null && ShapeManager.Instance.isEditorEnabled) {
            // Force start tracking fps from start of editor only
            numberOfFpsDataPoints = 0;
            currentAverageFps = 0;
            inEditor = true;
        } else {
            // http://answers.unity3d.com/questions/120500/how-to-calculate-the-average-fps.html
            // could cost a tiny bit of framerate, but it needs to be good

            numberOfFpsDataPoints++;
            // Incremental mean: avg += (sample - avg) / n. For example, an average of 30 over 2
            // frames plus a 60 fps frame gives 30 + (60 - 30) / 3 = 40.
            currentAverageFps += (1.0f / Time.deltaTime - currentAverageFps) / numberOfFpsDataPoints;
        }

        // Leaving the editor clears inEditor, so the next entry resets the average again.
        if (ReferenceManagerEditor.Instance == null || !ShapeManager.Instance.isEditorEnabled) {
            inEditor = false;
        }

        // Any change in size or full-screen state since the last recorded values triggers this
        // block. The new values are recorded below, so it runs once per change; it also marks the
        // logo position as unset and relabels the quiz title.
        if (currentScreenWidth != Screen.width || currentScreenHeight != Screen.height || currentFullScreen != Screen.fullScreen) {
            Debug.Log("Screen res is now " + Screen.width + "," + Screen.height + " fullscreen " + Screen.fullScreen);

            if (Screen.fullScreen) {
                Debug.Log("Setting full screen res.. i.e. " + Screen.currentResolution.width + ", " + Screen.currentResolution.height);
                
                // Full screen always uses the size recorded in Awake, not the current one.
                Screen.SetResolution(fullScreenWidth, fullScreenHeight, true);
            }

            if (SocialManager.Instance.isImageMaker) {
                Debug.Log("Generator " + SocialManager.Instance.productCreatorType);
                SetGeneratorRes();
            }

            currentScreenWidth = Screen.width;
            currentScreenHeight = Screen.height;
            currentFullScreen = Screen.fullScreen;

            if (ShapeManager.Instance != null) {
                ShapeManager.Instance.logoPositionSet = false;
            }

            if (GameMaker.Instance != null) {
                GameKit gameKit = GameMaker.Instance.activeGame as GameKit;
                if (gameKit != null) {
                    QuizDisplay quizDisplay = gameKit.GetCurrentQuizUI(false);
                    if (quizDisplay != null && quizDisplay.titleLabel != null) {
                        // the word wrap and cropping doesn't work well - this forces a recalc
                        quizDisplay.titleLabel.MarkAsChanged();
                    }
                }
            }
        }

        // This stops displaying at nativee resolution on iphone 5 - w: 1136 h: 640
        // But it also means Mac Retina monitors do not go full resolution
        if (!UITestRunner.testModeActive && Screen.dpi >= 200 && currentScreenWidth == 1024 && currentScreenHeight == 768) {
            // Skipped while UI tests run. With dpi of 200 or more and a recorded 1024x768 size, it
            // requests a windowed full-size window. The height expression multiplies and divides
            // by fullScreenWidth, so 2560x1600 gives (int)(2560 * 1600 / 2560) = 1600.
            Screen.SetResolution(fullScreenWidth, (int) (1f * fullScreenWidth * fullScreenHeight/ fullScreenWidth), false);
        }
    }
    /// <summary>
    /// Coroutine that waits for frame durations to settle. The loop ends when elapsed time reaches
    /// maxTime or when the count of consecutive steady frames reaches maxTime; with maxTime 3,
    /// three steady frames in a row end it.
    /// </summary>
    public IEnumerator WaitForStableFrameRate(float maxTime) {
        float varianceThreshold = 0.2f;

        float startTime = Time.time;

        // Initial vals
        float lastFrameTime = startTime;
        // Seeds the comparison with a 30 fps frame so the first measured frame has something to
        // compare against.
        float lastFrameDuration = 1 / 30f;

        int framesWithinThreshold = 0;

        while (Time.time - startTime < maxTime && framesWithinThreshold < maxTime) {
            // Wait one frame
            yield return null;
            
            // Get frame times
            float currentFrameTime = Time.time;
            float currentFrameDuration = currentFrameTime - lastFrameTime;

            // Change relative to the current frame. For example, 0.0333 s followed by 0.04 s gives
            // |0.04 - 0.0333| / 0.04 ≈ 0.17, which is under 0.2, so the frame counts as steady.
            float variance = Mathf.Abs((currentFrameDuration - lastFrameDuration) / currentFrameDuration);

            // Test frame times to see if they're within the threshold - if so, increase the "Good Frame" count.
            if (variance < varianceThreshold) {
                framesWithinThreshold++;
            }

            // If not, reset the frame count.
            else {
                framesWithinThreshold = 0;
            }

            Debug.Log("Frame duration is " + currentFrameDuration + " variance is " + Mathf.Abs((currentFrameDuration - lastFrameDuration) / currentFrameDuration) + " frame count is " + framesWithinThreshold);

            // This frame is now the previous frame.
            lastFrameTime = Time.time;
            lastFrameDuration = currentFrameDuration;

            // If we spend too long here, return anyway
        }

        Debug.Log("Stabilised at duration " + lastFrameDuration + " after " + (Time.time - startTime));
    }

    /// <summary>
    /// Unity calls this on pause and on resume. On pause, low-memory devices drop gallery items. On
    /// resume, they reload the previous gallery if the home page camera is on, and any resume while
    /// DesignManager exists sets the notification poll delay to 0.
    /// </summary>
    public void OnApplicationPause(bool pauseStatus) {
        if (DesignManager.Instance != null) {
            if (pauseStatus && IsLowMemoryDevice()) {
                DesignManager.Instance.ClearGalleryItems();
            } else if (!pauseStatus) {                
                 if (IsLowMemoryDevice() && ReferenceManagerStart.Instance.homePageCamera.enabled && DesignManager.Instance.previousGallery != null) {
                    // Takes the reference and clears the field before ChangeGallery receives it.
                    UIButtonSelectable currentGallery = DesignManager.Instance.previousGallery;
                    DesignManager.Instance.previousGallery = null;
                    DesignManager.Instance.ChangeGallery(currentGallery, false);
                }

                NotificationsManager.Instance.secondsBeforeNextPoll = 0;
            }
        }
    }
}
