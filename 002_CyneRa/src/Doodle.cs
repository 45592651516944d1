/*
 * Holds a drawing as a scene name plus a list of FSA.Curve3 curves, and converts it to and from
 * the DataModel types used for storage. Each curve crosses over as parallel point and normal
 * arrays, a sizes array, and its tension, loop flag and length-sample count.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using DataModel;

[System.Serializable]
public class Doodle
{
	public string scene;
	public List<FSA.Curve3> curves;

	public Doodle()
	{
		curves = new List<FSA.Curve3>();
	}
	
	/// <summary>
	/// Deep copy: each curve goes through the Curve3 copy constructor, so later edits to this
	/// doodle's curves leave d untouched.
	/// </summary>
	public Doodle(Doodle d) : this()
	{
		this.scene = d.scene;
		foreach(FSA.Curve3 curve in d.curves)
			curves.Add(new FSA.Curve3(curve));
	}

	public Doodle(DataModelDoodle d) : this()
	{
		scene = d.scene;
		// A null curves array yields an empty doodle instead of failing.
		if (d.curves != null)
		{
			foreach (DataModelCurve3 curve in d.curves)
			{
				FSA.Curve3 c = new FSA.Curve3();
				List<Vector3> curvePoints = new List<Vector3>();
				List<Vector3> curveNormals = new List<Vector3>();

				SerializableVector3 vec;
				// Normals are read with the point index, so each curve needs at least as many
				// normals as points or this throws.
				for (int i=0; i<curve.points.Length; i++)
				{
					vec = curve.points[i];
					curvePoints.Add(new Vector3(vec.x, vec.y, vec.z));
					vec = curve.normals[i];
					curveNormals.Add(new Vector3(vec.x, vec.y, vec.z));
				}

				List<float> curveSizes = new List<float>(curve.sizes);

				c.Points = curvePoints;
				c.Normals = curveNormals;
				c.Sizes = curveSizes;
				c.tension = curve.tension;
				c.isLoop = curve.isLoop;
				c.LengthSamples = curve.lengthSamples;
				curves.Add(c);
			}
		}
	}

	public DataModelDoodle ToDataModelDoodle()
	{
		DataModelDoodle dataModelDoodle = new DataModelDoodle();

		dataModelDoodle.scene = scene;
		dataModelDoodle.curves = new DataModelCurve3[curves.Count];

		for (int i=0; i<curves.Count; i++)
		{
			FSA.Curve3 c = curves[i];
			DataModelCurve3 curve = new DataModelCurve3();
			// Normals get the same length as points, so c.Normals must hold at least Points.Count
			// entries; any extra normals are dropped.
			curve.points = new SerializableVector3[c.Points.Count];
			curve.normals = new SerializableVector3[curve.points.Length];
			List<Vector3> p = c.Points;
			List<Vector3> n = c.Normals;
			for (int j=0; j<curve.points.Length; j++)
			{
				Vector3 vec = p[j];
				curve.points[j] = new SerializableVector3(vec.x, vec.y, vec.z);
				vec = n[j];
				curve.normals[j] = new SerializableVector3(vec.x, vec.y, vec.z);
			}

			curve.sizes = c.Sizes.ToArray();
			curve.tension = c.tension;
			curve.isLoop = c.isLoop;
			curve.lengthSamples = c.LengthSamples;
			dataModelDoodle.curves[i] = curve;
		}
		return dataModelDoodle;
	}

}
