// The shape editor's own enums: the members are the ones the editor's files name.

/// <summary>The on-screen controls around a selected shape (keys of ShapeManager's UI prefab dictionaries).</summary>
public enum ShapeUIType
{
    None,
    MoveIcon,
    RotateIcon,
    ScaleIcon,
    MenuIcon,
    BendCenterIcon,
    DeleteIcon,
    ExtrudeIcon,
    FlipIcon,
    GroupIcon,
    IntersectIcon,
    SubtractIcon,
    RaiseIcon,
    ShearIcon,
    SnappingIcon
}

/// <summary>The labels and arrows that DimensionsManager places in the scene.</summary>
public enum InSceneUIType
{
    None,
    Width,
    Height,
    Rotate,
    Move,
    ScaleArrow,
    DisplacementX,
    DisplacementY
}

/// <summary>The side panels of the special modes.</summary>
public enum SpecialModeUIType
{
    Boolean,
    Grouping
}

/// <summary>The precision side panels.</summary>
public enum PrecisionUIType
{
    Dimension,
    Position,
    Rotation
}

/// <summary>The rotation handle axes.</summary>
public enum RotationHandlerType
{
    X,
    Y,
    Z,
    Free
}

/// <summary>An axis of a shape's size.</summary>
public enum DimensionType
{
    X,
    Y,
    Z
}

/// <summary>How a drag moves the selected shape.</summary>
public enum DragMoveType
{
    None,
    FreeMove,
    Horizontal,
    Vertical,
    OnAxis,
    OnPlane
}

/// <summary>A nudge direction.</summary>
public enum MoveDirectionType
{
    None,
    Up,
    Down,
    Left,
    Right
}

/// <summary>How the selection is manipulated.</summary>
public enum EnuManipulationMode
{
    None,
    NotSet,
    RovingControls,
    Attachment
}

/// <summary>What a step of the 2D shape drawer's undo history changed.</summary>
public enum EnuShapeEditorUndoRedoType
{
    BasicShapeChange,
    PointTypeChange,
    VertexCountChange,
    ShapeTypeChange
}

/// <summary>The boolean side panel's mode.</summary>
public enum BooleanMode
{
    Intersect,
    Subtract
}
