using System.Text.RegularExpressions;

namespace CECommon
{
    public class RegexUtilities
    {
        private static readonly Regex EmailRegex = new Regex(@"^[^@\s;,<>""]+@[^@\s;,<>""]+\.[^@\s;,<>"".]+$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));

        /// <summary>True when the text holds one or more addresses (separated by ; or ,) that are all valid.</summary>
        public bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            try
            {
                return email.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).All(EmailRegex.IsMatch);
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }
    }
}
