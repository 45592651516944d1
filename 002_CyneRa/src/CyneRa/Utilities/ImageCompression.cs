/*
 * Encodes a Texture2D as JPEG or PNG and writes the bytes to a file, adding a default extension
 * when the path has none. Encoding or write errors are logged, not thrown. The file is opened
 * before encoding, so if EncodeToJPG or EncodeToPNG fails, an existing file keeps its old content
 * and a new one stays empty.
 */
using UnityEngine;
using System.IO;

namespace CyneRa.Utilities
{
    public class ImageCompression
    {
        public static void EncodeJPGToFile(Texture2D texture, int quality, string path)
        {
            string extension = Path.GetExtension(path);
            // Only a path with no extension is changed, so "shot" becomes "shot.jpg", while
            // "shot.png" keeps its name and receives JPEG bytes.
            if (extension == null || extension == "")
            {
                extension = ".jpg";
                path += extension;
            }

            FileStream czB = new FileInfo(path).OpenWrite();

            try
            {
                byte[] jpegData = texture.EncodeToJPG(quality);
                // OpenWrite keeps old content, so the file is truncated before writing the new
                // image.
                czB.SetLength(0L);
                czB.Flush();
                czB.Write(jpegData, 0, jpegData.Length);
            }
            catch (System.Exception e)
            {
                Debug.Log("[EXCEPTION] Texture image was not written to: ");
                Debug.Log(path);
                Debug.Log("[EXCEPTION] " + e.Message);
            }

            czB.Close();
        }

        public static void EncodePNGToFile(Texture2D texture, string path)
        {
            // "icon" becomes "icon.png"; a path with any other extension is used as given.
            if (Path.GetExtension(path) == "")
            {
                path += ".png";
            }

            FileStream czB = new FileInfo(path).OpenWrite();

            try
            {
                byte[] pngData = texture.EncodeToPNG();
                czB.SetLength(0L);
                czB.Flush();
                czB.Write(pngData, 0, pngData.Length);
            }
            catch (System.Exception e)
            {
                Debug.Log("[EXCEPTION] Texture image was not written to: ");
                Debug.Log(path);
                Debug.Log("[EXCEPTION] " + e.Message);
            }

            czB.Close();
        }
    }
}
