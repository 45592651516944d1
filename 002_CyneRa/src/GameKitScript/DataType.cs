namespace GameKitScript
{
    /// <summary>
    /// The type of a script command's parameter. A saved parameter keeps it as the data model's
    /// DataModelGameKitDataType, so the values shared with that enum (Int, Float, String, Command)
    /// are the same numbers, and the others follow the data model's members.
    /// </summary>
    public enum DataType
    {
        Int = 1,
        Float = 2,
        String = 3,
        Command = 10,
        Object = 13,
        BlockerColour = 14,
        OneVector = 15,
        TwoVectors = 16,
        ThreeVectors = 17
    }
}
