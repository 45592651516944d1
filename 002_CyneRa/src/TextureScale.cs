/*
 * Resizes a texture in place by bilinear sampling: every new pixel is blended from the four old
 * pixels around its position, and the result replaces the texture's contents.
 */
using UnityEngine;

/// <summary>Resizes a texture in place, sampling the old pixels bilinearly (thumbnails of designs).</summary>
public static class TextureScale
{
    public static void Bilinear(Texture2D texture, int newWidth, int newHeight)
    {
        int oldWidth = texture.width, oldHeight = texture.height;
        Color[] old = texture.GetPixels();
        Color[] scaled = new Color[newWidth * newHeight];
        // The ratio maps the first and last new columns exactly onto the first and last old ones:
        // old width 4 and new width 7 give 3/6 = 0.5, so x = 3 samples at 1.5, halfway between
        // columns 1 and 2. A target of one column uses ratio 0, so only column 0 is sampled.
        float xRatio = newWidth > 1 ? (oldWidth - 1) / (float)(newWidth - 1) : 0f;
        float yRatio = newHeight > 1 ? (oldHeight - 1) / (float)(newHeight - 1) : 0f;
        for (int y = 0; y < newHeight; y++)
        {
            float fy = y * yRatio;
            // At the last row, y0 + 1 would fall outside the texture, so it is clamped to y0.
            int y0 = (int)fy, y1 = Mathf.Min(y0 + 1, oldHeight - 1);
            float ty = fy - y0;
            for (int x = 0; x < newWidth; x++)
            {
                float fx = x * xRatio;
                int x0 = (int)fx, x1 = Mathf.Min(x0 + 1, oldWidth - 1);
                float tx = fx - x0;
                Color bottom = Color.Lerp(old[y0 * oldWidth + x0], old[y0 * oldWidth + x1], tx);
                Color top = Color.Lerp(old[y1 * oldWidth + x0], old[y1 * oldWidth + x1], tx);
                scaled[y * newWidth + x] = Color.Lerp(bottom, top, ty);
            }
        }
        // The old pixels were copied before this call, because Resize reallocates the texture and
        // discards them.
        texture.Resize(newWidth, newHeight);
        texture.SetPixels(scaled);
        texture.Apply();
    }
}
