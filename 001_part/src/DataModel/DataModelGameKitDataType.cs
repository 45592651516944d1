/*
 * The kinds a game kit atom holds, numbered from 0 in declared order; COMMAND shares Command's
 * value.
 */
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
        Object,
        BlockerColour,
        OneVector,
        TwoVectors,
        ThreeVectors,
        COMMAND = Command
    }
}
