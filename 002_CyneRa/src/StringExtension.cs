using System.Text;

/// <summary>Text helpers for file names.</summary>
public static class StringExtension
{
    /// <summary>Keeps letters, digits, '_', '-', '.' and spaces; e.g. "my:shape?.stl" gives "myshape.stl".</summary>
    public static string RemoveSpecialCharacters(string text)
    {
        if (text == null)
        {
            return "";
        }
        StringBuilder sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == ' ')
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
