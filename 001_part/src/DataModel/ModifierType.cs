namespace DataModel
{
    public enum ModifierType
    {
        None = 0,
        Add,
        Subtract,
        Intersect,
        MeshBend,
        // The operation that made a boolean's mesh is the one its master carries (ShapeCanvas adds CreateSubtract
        // to a master with none and reads it back with GetCSGType): one value each; the values after them keep their numbers.
        CreateAdd = Add,
        CreateSubtract = Subtract,
        CreateIntersect = Intersect,
        AppliedCSG = 8,
        Mesh,
        hide = 11,
        // The plain shape mode (no boolean) that the editor's icons check for.
        Shape = None,
        Normal = None,
        none = None,
        Operation_None = None,
        ModifierType_Undefined = None,
        Additive = Add,
        AdditiveModifier = Add,
        Union = Add,
        BooleanUnion = Add,
        Negative = Subtract,
        Subtraction = Subtract,
        SubtractModifer = Subtract,
        BooleanSubtract = Subtract,
        Intersection = Intersect,
        MODIFIER_BEND = MeshBend
    }
}
