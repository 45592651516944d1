/*
 * Links a scene object to the grid points it covers and its item type. ContainsPoint scans those
 * points one by one using ==.
 */
using UnityEngine;
using PicaVoxel;
using DataModel;

public class ItemObject
{
	public GameObject itemObj;
	public PicaVoxelPoint[] points;
	public ItemType itemType;

	public ItemObject(GameObject itemObj, PicaVoxelPoint[] points, ItemType itemType)
	{
		this.itemObj = itemObj;
		this.points = points;
		this.itemType = itemType;
	}

	public bool ContainsPoint(PicaVoxelPoint point)
	{
		foreach(PicaVoxelPoint p in points)
		{
			if(p == point)
				return true;
		}
		return false;
	}
}
