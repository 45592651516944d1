namespace DataModel
{
    /// <summary>
    /// One colour swap of a hero part: the part's colour colorToReplace is shown as targetColor.
    /// </summary>
    public class DataColorReplacement
    {
        public SerializableColor colorToReplace;
        public SerializableColor targetColor;
    }
}
