/*
 * Keeps a uGUI RectTransform laid over the screen-space rectangle between two world-space corner
 * transforms, recomputed every frame.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class InputFieldPositioner : MonoBehaviour
{

	public Transform topLeft, bottomRight;
	public Camera cam;
	public RectTransform targetRectTransform;


	void Update ()
	{
		Vector3 p1 = cam.WorldToScreenPoint(topLeft.position);
		Vector3 p2 = cam.WorldToScreenPoint(bottomRight.position);

		// The centre is the rounded midpoint of the two screen points. Height is p1.y − p2.y
		// because screen y grows upward from the top-left corner. Example: p1=(100,300),
		// p2=(300,200) gives anchoredPosition (200,250) and sizeDelta (206,100), with 6 px added
		// to the width.
		targetRectTransform.anchoredPosition = new Vector2(Mathf.Round(0.5f*(p2.x+p1.x)), Mathf.Round(0.5f*(p1.y+p2.y)));
		targetRectTransform.sizeDelta = new Vector2(Mathf.Round(p2.x-p1.x)+6, Mathf.Round(p1.y-p2.y));
	}
}
