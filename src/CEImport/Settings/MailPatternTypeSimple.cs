/*
 * Matches mail import rules. It first tries the base rule matching and returns true if that
 * succeeds. Otherwise it picks one mail field by the pattern type name, cuts sender and recipient
 * fields down to the part inside angle brackets, and passes the result to MatchString with the
 * same comparator and dictionary.
 */
using CEActExtraction.Settings;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Threading;

namespace CEImport.Settings
{
    [Serializable]
    public class MailPatternTypeSimple : RulePatternTypeSimple
    {
        public MailPatternTypeSimple() : base()
        { }

        public override bool IsMatch(IImportInfo iinfo, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // The mail fields come from the concrete ImportInfo; for any other IImportInfo type
            // the as-cast yields null.
            var importInfo = iinfo as ImportInfo;
            // A base match ends the check with true. Mail fields are looked at only when the base
            // pattern types don't match.
            if (base.IsMatch(iinfo, bReturn, patternTypeString, matchObjectType, matchComparator, matchObject, dict, progress, ct, projectId, docProcess, ignorePageRestrictions)) return true;

            string strToCheck = "";
            // Enum.Parse throws on a name that MailPatternTypes does not define. A defined type
            // that has no case below leaves strToCheck as "".
            MailPatternTypes patternType = (MailPatternTypes)Enum.Parse(typeof(MailPatternTypes), patternTypeString);

            switch (patternType)
            {
                case MailPatternTypes.Body:
                    strToCheck = importInfo.Body;
                    break;
                case MailPatternTypes.BodyHtml:
                    strToCheck = importInfo.BodyHtml;
                    break;
                case MailPatternTypes.From:
                    // A blank sender is compared as an empty string.
                    if (string.IsNullOrWhiteSpace(importInfo.From))
                    {
                        strToCheck = "";
                        break;
                    }
                    int posEndFrom;
                    int posStartFrom = importInfo.From.IndexOf('<');
                    if (posStartFrom == -1)
                        strToCheck = importInfo.From;
                    else
                    {
                        posEndFrom = importInfo.From.IndexOf('>', posStartFrom);
                        // Without a '>' after the '<', the rest of the field is taken.
                        if (posEndFrom == -1) posEndFrom = importInfo.From.Length;
                        strToCheck = importInfo.From.Substring(posStartFrom + 1, posEndFrom - (posStartFrom + 1));
                    }
                    break;
                case MailPatternTypes.Subject:
                    strToCheck = importInfo.Subject;
                    break;
                case MailPatternTypes.To:
                    // Recipients are reduced the same way as the sender, so only the first
                    // bracketed address in the field is checked.
                    if (string.IsNullOrWhiteSpace(importInfo.To))
                    {
                        strToCheck = "";
                        break;
                    }
                    int posEndTo;
                    int posStartTo = importInfo.To.IndexOf('<');
                    if (posStartTo == -1)
                        strToCheck = importInfo.To;
                    else
                    {
                        posEndTo = importInfo.To.IndexOf('>', posStartTo);
                        if (posEndTo == -1) posEndTo = importInfo.To.Length;
                        strToCheck = importInfo.To.Substring(posStartTo + 1, posEndTo - (posStartTo + 1));
                    }
                    break;
                case MailPatternTypes.MailFolder:
                    strToCheck = importInfo.ParentMailFolder;
                    break;
            }

            // Body, HTML body, subject and folder are passed as they are, null included.
            return MatchString(strToCheck, matchObjectType, matchComparator, matchObject, dict);
        }
    }
}
