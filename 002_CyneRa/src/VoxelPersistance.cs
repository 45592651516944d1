/*
 * Static brush, selection and clipboard state shared across the voxel editing code, plus the
 * lookup that turns the selected block button into a colour index.
 */
using UnityEngine;

public class VoxelPersistance : MonoBehaviour
{
    public static int SelectedColor = 0;
    public static byte SelectedValue = 128;
    public static bool BrushReplace = false;
    /// <summary>
    /// The default selection spans cells 0 through 31 on each axis.
    /// </summary>
    public static PicaVoxel.PicaVoxelBox SelectBox = new PicaVoxel.PicaVoxelBox(0, 0, 0, 31, 31, 31);

    public enum AnchorX
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }

    public enum AnchorY
    {
        Bottom = 0,
        Center = 1,
        Top = 2,
    }

    public enum AnchorZ
    {
        Front = 0,
        Center = 1,
        Back = 2,
    }

    /// <summary>
    /// Brush anchoring defaults: centred on X and Y, Back on Z.
    /// </summary>
    public static AnchorX BrushAnchorX = AnchorX.Center;
    public static AnchorY BrushAnchorY = AnchorY.Center;
    public static AnchorZ BrushAnchorZ = AnchorZ.Back;

    public static PicaVoxel.Voxel[] Brush;
    public static PicaVoxel.PicaVoxelPoint BrushSize;
    public static PicaVoxel.PicaVoxelBox BrushSourceBounds;
    public static Vector3 BrushRotationCentre;
    public static Vector3 BrushDragOffset;
    public static Vector3 BrushRotation;
    public static Vector3 BrushRotationQuantised;
    public static Vector3 BrushScale;
    public static GameObject BrushTransformObject;

    public static PicaVoxel.Voxel[] AnimFrameClipboard;
    public static PicaVoxel.PicaVoxelPoint AnimFrameClipboardSize;

    /// <summary>
    /// Buttons are checked in a fixed order and the first selected one wins, returning its fixed
    /// index, so with two selected the earlier check decides. With none selected the value in
    /// SelectedColor is returned.
    /// </summary>
    public static int GetSelectedColor()
    {
        if (ReferenceManagerStart.Instance.addIceBlockButton.isSelected)
        {
            //addIceBlockButton
            return 253;
        }
        if (ReferenceManagerStart.Instance.addLavaBlockButton.isSelected)
        {
            //addLavaBlockButton
            return 252;
        }
        if (ReferenceManagerStart.Instance.addGrassBlockButton.isSelected)
        {
            //addGrassBlockButton
            return 246;
        }
        if (ReferenceManagerStart.Instance.addBrickBlockButton.isSelected)
        {
            //addBrickBlockButton
            return 245;
        }
        if (ReferenceManagerStart.Instance.addStoneBlockButton.isSelected)
        {
            //addStoneBlockButton
            return 244;
        }
        if (ReferenceManagerStart.Instance.addWoodBlockButton.isSelected)
        {
            //addWoodBlockButton
            return 243;
        }
        return SelectedColor;
    }
}
