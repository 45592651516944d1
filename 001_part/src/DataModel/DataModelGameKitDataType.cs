namespace DataModel
{
    public enum DataModelGameKitDataType
    {
        Undefined,
        Int,
        Float,
        String,
        Bool,
        Range,
        Triggered,
        Curve,
        Trigger,
        Event,
        Command,
        CLAUSE,
        DESIGN,
        COMMAND = Command
    }
}
