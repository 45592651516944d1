/*
 * The two directions a gradient can run: Horizontal is 0, Vertical is 1.
 */
namespace DataModel
{
    public enum GradientOrientation
    {
        Horizontal,
        Vertical
    }
}
