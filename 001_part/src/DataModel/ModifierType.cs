namespace DataModel
{
    public enum ModifierType
    {
        None = 0,
        Add,
        Subtract,
        Intersect,
        MeshBend,
        CreateAdd,
        CreateSubtract,
        CreateIntersect,
        AppliedCSG,
        Mesh,
        Shape,
        hide,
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
