/*
 * Reports whether a pattern, matched without regard to case, occurs in the text of an OCR output
 * file.
 */
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace CEImport
{
    public class OcrAnalyzer
    {
        
        public OcrAnalyzer()
        {

        }

        public bool RegexExists(string fileName, string pattern, bool isRegex, string ocrFile)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            // With isRegex false the pattern is escaped, so "a.b" matches only the literal text
            // a.b and not "axb".
            Regex _regex = new Regex(isRegex ? pattern : Regex.Escape(pattern), RegexOptions.IgnoreCase);
            return _regex.Match(File.ReadAllText(ocrFile)).Success;
        }
    }
}
