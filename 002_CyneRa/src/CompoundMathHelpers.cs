/*
 * Small helpers: a membership test, a uniformly chosen pitch from eight fixed values, and float
 * and Vector3 comparisons with a fixed tolerance, plus a serializable video record.
 */
using UnityEngine;
using System.Linq;
using DataModel;

public static class HelperExtension
{
	public static bool In<T>(this T obj, params T[] args)
	{
		return args.Contains<T>(obj);
	}
	
	public static float GetRandomMusicalPitch()
	{
		float[] pitches = new float[] { 0.6674385f, 0.7491657f, 0.8409045f, 0.89092827f, 1.0f, 1.1224886f, 1.2599264f, 1.334877f };
		
		// The int overload of Random.Range excludes the upper bound, so indices 0 to 7 are all
		// reachable and none is out of range.
		return pitches[UnityEngine.Random.Range(0, pitches.Length)];
	}
	
	public static bool AreRoughlyEqual(float a, float b)
	{
		float val = 1.0f;
		// Strict comparison with a tolerance of 1: 2.0 and 2.99 count as equal, but 2.0 and 3.0 do
		// not.
		return System.Math.Abs(a - b) < val;
	}
	
	public static bool AreRoughlyEqual(Vector3 a, Vector3 b)
	{
		float val = 1.0f;
		// Each axis is checked on its own rather than by distance, so (0,0,0) and (0.9,0.9,0.9)
		// count as equal.
		return System.Math.Abs(a.x - b.x) < val && System.Math.Abs(a.y - b.y) < val && System.Math.Abs(a.z - b.z) < val;
	}
}

[System.Serializable]
public class ShortVideo
{
	public string title;
	public bool localFile;
	public string extension;
	public EnuVideoType videoType;
	public string path;
}
