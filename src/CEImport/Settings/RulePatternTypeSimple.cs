/*
 * Decides whether one rule condition matches an import item, for mail and for files or folders.
 * The pattern type string picks a piece of text from the item: a mail field, child file names or
 * extensions, or a folder name taken from the item's path. That text goes to MatchString together
 * with the comparator, match object and dictionary. The "All" pattern type matches at once, and a
 * type that does not fit the item's kind fails at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings;


namespace CEImport.Settings
{
    [Serializable]
    public class RulePatternTypeSimple : PatternTypeSimple
    {
        
        
        public override bool IsMatch(IImportInfo iinfo, bool bReturn, string patternTypeString,  MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, System.Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            // The method needs iinfo to be an ImportInfo; any other type gives null here, and
            // reading ObjectType on the next step then throws.
            ImportInfo info = iinfo as ImportInfo;
            
            // Starting empty matters: cases that find nothing leave "" for MatchString, and the
            // extension case appends to this value.
            string matchString ="";


            // Only the three mail object types read mail fields; every other object type goes to
            // the path-based branch below.
            if (info.ObjectType == ImportObjectTypes.Mail_Incomming || info.ObjectType == ImportObjectTypes.Mail_Internal || info.ObjectType == ImportObjectTypes.Mail_Outgoing)
            {
                RulePatternTypes type;


                // Enum.Parse is case-sensitive here and throws ArgumentException when the string
                // is not a name or number of RulePatternTypes.
                type = (RulePatternTypes)Enum.Parse(typeof(RulePatternTypes), patternTypeString);

                switch (type)
                {

                    case RulePatternTypes.All:
                        return true;

                    case RulePatternTypes.Body:
                        matchString = info.Body;
                        break;
                    case RulePatternTypes.BodyHtml:
                        matchString = info.BodyHtml;
                        break;

                    case RulePatternTypes.From:
                        if (string.IsNullOrWhiteSpace(info.From))
                        {
                            matchString = "";
                            break;
                        }

                        // Only the text between the first "<" and the next ">" is kept, so "abc
                        // <xyz>" gives "xyz". A From field without "<" is compared whole.
                        var posStartFrom = info.From.IndexOf("<");
                        if (posStartFrom == -1)
                        {
                            matchString = info.From;
                            break;
                        }

                        // Without a ">" after the "<", the rest of the field is taken.
                        var posEndFrom = info.From.IndexOf(">", posStartFrom);
                        if (posEndFrom == -1) posEndFrom = info.From.Length;
                        matchString = info.From.Substring(posStartFrom + 1,
                            posEndFrom - posStartFrom - 1);
                        break;

                    case RulePatternTypes.Subject:
                        matchString = info.Subject;
                        break;
                    case RulePatternTypes.To:
                        if (string.IsNullOrWhiteSpace(info.To))
                        {
                            matchString = "";
                            break;
                        }

                        // For several recipients only the first bracketed address is kept: "A <x>;
                        // B <y>" gives "x". A To field without "<" is compared whole.
                        var posStartTo = info.To.IndexOf("<");
                        if (posStartTo == -1)
                        {
                            matchString = info.To;
                            break;
                        }

                        var posEndTo = info.To.IndexOf(">", posStartTo);
                        if (posEndTo == -1) posEndTo = info.To.Length;
                        matchString = info.To.Substring(posStartTo + 1,
                            posEndTo - posStartTo - 1);
                        break;

                    case RulePatternTypes.MailFolder:
                        matchString = info.ParentMailFolder;
                        break;
                    case RulePatternTypes.FileName:
                    case RulePatternTypes.FolderName:
                    case RulePatternTypes.ParentFolderLvl1:
                    case RulePatternTypes.ParentFolderLvl2:
                    case RulePatternTypes.ParentFolderLvl3:
                    case RulePatternTypes.FileExtension:
                        // File and folder pattern types never match a mail, whatever the
                        // comparator.
                        return false;



                }

                return MatchString(matchString, matchObjectType, matchComparator, matchObject,dict);


            }

            else
            {

                RulePatternTypes type;
                // Parsed the same way as in the mail branch, with the same exception for an
                // unknown name.
                type = (RulePatternTypes)Enum.Parse(typeof(RulePatternTypes), patternTypeString);

                switch (type)
                {

                    case RulePatternTypes.All:
                        return true;
                    case RulePatternTypes.From:
                    case RulePatternTypes.To:
                    case RulePatternTypes.Subject:
                    case RulePatternTypes.Body:
                    case RulePatternTypes.MailFolder:
                    case RulePatternTypes.BodyHtml:
                        // Mail pattern types never match a file or folder item.
                        return false;

                    case RulePatternTypes.FileName:
                        // Children's original names are joined with "|", so "a.pdf" and "b.doc"
                        // give "a.pdf|b.doc". With no children the text is "".
                        matchString=string.Join("|",info.Children.Select(p => p.OriginalFileName));
                        break;
                    case RulePatternTypes.FileExtension:
                        foreach (var document in info.Children)
                        {
                            // Each extension loses its dot before it is appended. A child without
                            // an extension adds an empty segment: "a.pdf", "b", "c.txt" give
                            // "pdf||txt".
                            matchString = matchString +
                                          (String.IsNullOrEmpty(matchString) ? "" : "|") +
                                          Path.GetExtension(document.StoredFullName)
                                              .Replace(".", "");
                        }

                        // The match object is reduced the same way, so "*.pdf" becomes "pdf" and
                        // then ".*pdf.*", which, read as a regular expression, matches that
                        // extension anywhere in the joined list.
                        matchObject = matchObject.Replace(".", "");
                        matchObject = matchObject.Replace("*", "");
                        matchObject = ".*" + matchObject + ".*";
                        break;
                    case RulePatternTypes.FolderName:

                       // A file item compares the full path of its containing folder, so
                       // "C:\a\b\c.txt" gives "C:\a\b". A folder item compares its own full path.
                       if (String.IsNullOrEmpty(info.FileNameFull))
                        {
                                matchString = info.FolderNameFull;
                        }
                        else
                        {
                            matchString = Directory.GetParent(info.FileNameFull).FullName;
                        }
                        break;
                    case RulePatternTypes.ParentFolderLvl1:

                        // Level 1 for a file is the folder that contains it. For a folder it is
                        // that folder's parent. For example, "C:\a\b\c.txt" gives "b", and the
                        // folder "C:\a\b" gives "a". A folder at the drive root has no parent, so
                        // matchString stays empty.
                        if (String.IsNullOrEmpty(info.FileNameFull))
                        {
                            // Directory.GetParent returns null for a root such as "C:\", which is
                            // why this branch checks it before reading Name.
                            if (Directory.GetParent(info.FolderNameFull) != null)
                            {
                                matchString = Directory.GetParent(info.FolderNameFull).Name;
                            }

                        }
                        else
                        {
                            matchString = Directory.GetParent(info.FileNameFull).Name;
                        }
                        break;

                    case RulePatternTypes.ParentFolderLvl2:

                        // Level 2 is one step above level 1: file "C:\a\b\c.txt" gives "a", and
                        // folder "C:\a\b\c" also gives "a". When the chain runs out, matchString
                        // stays empty.
                        if (String.IsNullOrEmpty(info.FileNameFull))
                        {
                            if (Directory.GetParent(info.FolderNameFull) != null &&
                                Directory.GetParent(info.FolderNameFull).Parent != null)
                            {
                                matchString = Directory.GetParent(info.FolderNameFull).Parent.Name;
                            }
                        }
                        else
                        {
                            if (Directory.GetParent(info.FileNameFull) != null &&
                                Directory.GetParent(info.FileNameFull).Parent != null)
                            {
                                // A parent at the drive root returns its root path as Name, so
                                // file "C:\a\b.txt" gives "C:\" at this level.
                                matchString = Directory.GetParent(info.FileNameFull).Parent.Name;
                            }
                        }

                        break;
                    case RulePatternTypes.ParentFolderLvl3:

                        // Level 3 is one step above level 2: file "C:\a\b\c\d.txt" gives "a". Each
                        // step is null-checked, and if any is null the empty text is compared.
                        if (String.IsNullOrEmpty(info.FileNameFull))
                        {

                            if (Directory.GetParent(info.FolderNameFull) != null &&
                                Directory.GetParent(info.FolderNameFull).Parent != null &&
                                Directory.GetParent(info.FolderNameFull).Parent.Parent != null)
                            {
                                matchString = Directory.GetParent(info.FolderNameFull).Parent.Parent.Name;
                            }
                        }
                        else
                        {
                            if (Directory.GetParent(info.FileNameFull) != null &&
                                Directory.GetParent(info.FileNameFull).Parent != null &&
                                Directory.GetParent(info.FileNameFull).Parent.Parent != null)
                            {
                                matchString = Directory.GetParent(info.FileNameFull).Parent.Parent.Name;
                            }
                        }
                        break;


                }

                // The folder and file cases pass their text, and for extensions the rewritten
                // match object, to the same MatchString call that the mail branch uses.
                return MatchString(matchString, matchObjectType, matchComparator, matchObject,dict);



            }

        }
    }
}
