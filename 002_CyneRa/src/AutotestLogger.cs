/*
 * Builds a self-contained HTML report. The constructor opens the file and writes the page header,
 * WriteText and WritePicture append body content in call order, and Close writes the closing tags.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO;

/// <summary>
/// Writes an HTML report; the file is only flushed and closed if the writer is closed, and Close
/// here writes the footer and closes the stream.
/// </summary>
public class AutotestLogger
{
    private StreamWriter logfile;

    /// <summary>
    /// An empty filename yields a time-stamped report in persistent data. Missing directories are
    /// created first.
    /// </summary>
    public AutotestLogger(string filename = "")
    {
        filename = string.IsNullOrEmpty(filename) ? Path.Combine(Application.persistentDataPath, "Autotestreport" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".html") : filename;

        if (!Directory.Exists(Path.GetDirectoryName(filename)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
        }
        logfile = new StreamWriter(filename);
        logfile.Write(@"
<!DOCTYPE html>
<html>
  <head>");
        logfile.Write("<title>Auto test report " + DateTime.Now.ToString() + "</title>\n");
        logfile.Write(@"
  </head>
  <body>
");

    }

    public void WriteText(string text)
    {
        // The text is inserted unescaped, so any markup inside it becomes part of the page.
        logfile.Write("<p>" + text + "</p>\n");
    }

    public void WritePicture()
    {
        // Captures the whole screen, encodes it as PNG and embeds it as a base64 data URI, so the
        // report needs no separate image files. The texture is destroyed after encoding.
        Texture2D screenshotImage = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        screenshotImage.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        screenshotImage.Apply();
        string base64 = Convert.ToBase64String(screenshotImage.EncodeToPNG());
        UnityEngine.Object.Destroy(screenshotImage);

        logfile.Write("<img src=\"data:image/png;base64," + base64 + "\">\n");
    }

    public void Close()
    {

        logfile.Write(@"
  </body>
</html> 
");
        logfile.Close();
    }
}
