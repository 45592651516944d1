/// <summary>
/// Float sign and quaternion closeness checks.
/// </summary>
public static class MathExtensions {

	public static bool IsSameSign( this float num1, float num2 ) {
		// Zero counts as positive.
		if( num1 >= 0 && num2 >= 0 || num1 < 0 && num2 < 0 ) {
			return true;
		}
		return false;
	}

	public static bool IsSimilar( this UnityEngine.Quaternion q1, UnityEngine.Quaternion q2, float epsilon = 0.01f ) {
		// Abs makes q and -q, one rotation, compare as equal.
		if( UnityEngine.Mathf.Abs(UnityEngine.Quaternion.Dot( q1, q2 )) >= 1 - epsilon) {
			return true;
		}
		return false;
	}
}
