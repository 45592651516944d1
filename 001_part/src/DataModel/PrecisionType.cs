/*
 * Precision modes, numbered 0 to 7 in declared order.
 */
namespace DataModel
{
    public enum PrecisionType
    {
        None = 0,
        Normal,
        Basic,
        Advanced,
        Exact,
        Major,
        UpDownStep,
        rotate3DChange
    }
}
