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
        BooleanUnion,
        BooleanSubtract,
        AppliedCSG,
        Mesh,
        Shape,
        hide,
        Normal,
        Additive,
        Negative,
        Union,
        Subtraction,
        Intersection,
        AdditiveModifier,
        SubtractModifer,
        MODIFIER_BEND,
        ModifierType_Undefined,
        Operation_None,
        none
    }
}
