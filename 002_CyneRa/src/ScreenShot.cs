/*
 * Saves numbered PNG frames into a folder under the data path while video capture is on, with a
 * fixed capture frame rate.
 */
using System.IO;
using UnityEngine;

public class ScreenShot : MonoBehaviour
{
    public static string folder = Path.Combine(Application.dataPath, "ScreenshotFolder");

    public int frameRate = 25;
    public static ScreenShot Instance;
    private int frames;

    public bool isVideoCapture;

    private void Awake()
    {
        Instance = this;
    }

    // Use this for initialization
    private void Start()
    {
        Time.captureFramerate = frameRate;
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
    }

    public void CaptureScreen()
    {
        // Frame 7 is saved as img-0007.png, and the counter advances only when a shot is actually
        // taken.
        if (isVideoCapture)
            ScreenCapture.CaptureScreenshot(string.Format("{0}/img-{1:D04}.png", folder, frames++));
    }
}
