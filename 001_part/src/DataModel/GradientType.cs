/*
 * Gradient kinds; None is 0, the value an unset field holds.
 */
namespace DataModel
{
    public enum GradientType
    {
        None,
        Linear,
        Radial
    }
}
