/*
 * Wraps a list of Vector3 normals in a plain class.
 */
using System.Collections.Generic;
using UnityEngine;

public class NormalWrapper
{
    public List<Vector3> normals;
}
