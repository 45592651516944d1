/*
 * Checks email and username text with regular expressions. Email matching ignores case and
 * requires a top-level domain of two or more letters, or "museum". Null or empty input fails both
 * checks.
 */
using System.Text.RegularExpressions;

namespace CyneRa.Utilities
{
    public class InputValidation
    {
        public const string emailValidationRegex = @"^[A-Z0-9._%+-]+@(?:[A-Z0-9-]+\.)+(?:[A-Z]{2,}|museum)$";
        public const string usernameValidationRegex = "[^!@#$%^&*()<>?/|~`;:\"'\\,+=]";

        public static bool IsEmailCorrect(string email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email, emailValidationRegex, RegexOptions.IgnoreCase);
        }

        public static bool IsUsernameCorrect(string username)
        {
            if (string.IsNullOrEmpty(username))
                return false;
            // Repeating the class exactly Length times and anchoring at the end forces every
            // character to match. For example, "bob" gives the class followed by {3}$, so one
            // forbidden symbol anywhere fails.
            var usernameRegex = usernameValidationRegex + "{" + username.Length.ToString() + "}$";
            return !string.IsNullOrEmpty(username) && Regex.IsMatch(username, usernameRegex, RegexOptions.IgnoreCase);
        }
    }
}
