/// <summary>
/// The gesture that a tutorial's DisplayGesture shows to the player.
/// </summary>
public enum GestureType
{
    ClearGestures,
    PinchZoom,
    PanCamera,
    SelectShape,
    SelectMenu,
    SelectDelete,
    SelectResize,
    DoubleTapShape,
    DoubleTapPlatform,
    DragFixedResize,
    DragFreeResize,
    DragShapeToTarget,
    DragBlocksToTarget,
    DragBlockerBox
}
