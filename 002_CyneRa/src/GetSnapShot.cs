/*
 * Captures a rectangle of the screen into a texture at frame end. Before the read it deactivates
 * the listed panels and forces a UI texture opaque, then restores them afterwards. GetCanvasSize
 * derives the drawable area by subtracting the scales of four offset transforms from the screen
 * size. In image-maker mode the hidden state carries across shots: panels are hidden only while
 * hiddenObjects is empty and are not restored.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GetSnapShot : MonoBehaviour
{
	public static GetSnapShot Instance;
	[HideInInspector]
	List<GameObject> hiddenObjects = new List<GameObject> ();
	public List<GameObject> panelsToHide = new List<GameObject>();
	public Transform canvasOffsetLeftRegion;
	public Transform canvasOffsetRightRegion;
	public Transform canvasOffsetTopRegion;
	public Transform canvasOffsetBottomRegion;
	
	public UITexture makeOpaqueForShot;
	public Texture2D snapShotTexture;
	
	void Awake ()
	{
		Instance = this;
	}

	/// <summary>
	/// Margins are read from the offset transforms' local scale. For example, a 2000x1000 screen
	/// with 100-wide side margins gives 1800x1000, and in image-maker mode the 1.8 ratio exceeds
	/// 1.39, so width is capped to 1390.
	/// </summary>
	public static Vector2 GetCanvasSize() {
		
		float width = Screen.width - Instance.canvasOffsetLeftRegion.localScale.x - Instance.canvasOffsetRightRegion.localScale.x;
		float height = Screen.height - Instance.canvasOffsetTopRegion.localScale.y - Instance.canvasOffsetBottomRegion.localScale.y;
		if (SocialManager.Instance.isImageMaker) {
			float acceptableRatio = 1.39f;
			if ((width / height) > acceptableRatio) {
				width = height * acceptableRatio;
			}
		}
		
		return new Vector2 (width, height);
	}
	
	public IEnumerator TakeScreenshotSection(int offsetX, int offsetY, int width, int height, bool transparent = false, float delay = 0) {

		Debug.Log("TakeScreenshotSection " + offsetX + "," + offsetY + " size " + width + "," + height);
		Debug.Log("Screen size " + Screen.width + ", " + Screen.height);
		int srcWidth = width;
		int srcHeight = height;
		// A negative offset shrinks both dimensions by twice its size and shifts the other axis
		// inward by the same amount. For example, offsetX -10 with 500x400 becomes 480x380 at (0,
		// offsetY+10).
		if (offsetX < 0) {
			srcWidth += 2 * offsetX;
			srcHeight += 2 * offsetX;
			offsetY -= offsetX;
			offsetX -= offsetX;
		}
		if (offsetY < 0) {
			srcWidth += 2 * offsetY;
			srcHeight += 2 * offsetY;
			offsetX -= offsetY;
			offsetY -= offsetY;
		}

		// The size is then clamped so the rectangle does not extend past the screen edge.
		if (srcWidth > Screen.width - offsetX) {
			srcWidth = Screen.width - offsetX;
		}
		if (srcHeight > Screen.height - offsetY) {
			srcHeight = Screen.height - offsetY;
		}
		Debug.Log(" I will take " + srcWidth + "," + srcHeight + " from " + offsetX + "," + offsetY);

		ReferenceManagerSplash.Instance.editorShapesCamera.enabled = true;

		Texture2D tex;
		// An alpha channel is kept only for transparent shots or image-maker mesh rendering.
		if ((SocialManager.Instance.isImageMaker && ProductCreator.meshRendering) || transparent) {
			tex = new Texture2D( srcWidth, srcHeight, TextureFormat.ARGB32, false);
		} else {
			tex = new Texture2D( srcWidth, srcHeight, TextureFormat.RGB24, false);
		}		
		float originalAlpha = 1f;
		
		if (!SocialManager.Instance.isImageMaker || hiddenObjects.Count == 0) {
			hiddenObjects = new List<GameObject>();
			foreach (GameObject panel in panelsToHide) {
				if (panel != null) {
					HideObjects(panel, ref hiddenObjects);
				}
			}
		
			if (makeOpaqueForShot) {
				originalAlpha = makeOpaqueForShot.alpha;
				makeOpaqueForShot.alpha = 255;
			}
			
			if (Controller.Instance != null) {
				Controller.Instance.SetSliders("empty");
			}
		}
		// ReadPixels must run after rendering finishes, so the hidden panels are already absent
		// from the frame being read.
		yield return new WaitForEndOfFrame();
		
		tex.ReadPixels(new Rect(offsetX, offsetY, srcWidth, srcHeight), 0, 0);
		tex.Apply();
		
		tex.name = "snapshot " + srcWidth + " x " + srcHeight;
		snapShotTexture = tex;
		
		if(!SocialManager.Instance.isImageMaker) {
			if (makeOpaqueForShot) {
				makeOpaqueForShot.alpha = originalAlpha;
			}		
		
			foreach (GameObject go in hiddenObjects) {
				if (go != null) {
					go.SetActive(true);
				}
			}
			hiddenObjects.Clear();
		}
		Debug.Log("Takescreenshot done.");
	}
	
	/// <summary>
	/// Records only objects that were active, so restoring never turns on a panel that was already
	/// off.
	/// </summary>
	void HideObjects(GameObject currentObject, ref List<GameObject> activeObjects) {
		
		if (currentObject.activeSelf) {
			activeObjects.Add(currentObject);
			currentObject.SetActive(false);
		}
	}
}
