/// <summary>
/// Positions a RectTransform by inset distances from its anchor edges, all measured inward.
/// </summary>
public static class UIExtensions {

	public static void SetRect(this UnityEngine.RectTransform trs, float left, float top, float right, float bottom) {
		trs.offsetMin = new UnityEngine.Vector2(left, bottom);
		trs.offsetMax = new UnityEngine.Vector2(-right, -top);
	}
}
