/*
 * Attaches a DataModel item type to a button's GameObject.
 */
using UnityEngine;

public class MazeItemButton : MonoBehaviour
{
	public DataModel.ItemType itemType;
}
