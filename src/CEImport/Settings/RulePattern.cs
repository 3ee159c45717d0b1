/*
 * Holds a rule pattern's application and pattern-type enum, and swaps in a matching pattern-type
 * object whenever the type changes. The type can be set from the enum, from its name through
 * PatternTypeString, or from its integer when read from XML. Saving adds the type and application
 * as integers to the base element. Loading reads those two values first, then the base data, then
 * builds one child RulePattern per Patterns/Pattern node, giving each child this pattern's
 * application before it loads.
 */
using CECommon.Interfaces;
using CEActExtraction.Settings;
using CEActExtraction.Settings.Patterns.PatternTypes;
using System;
using System.Xml;
using CECommon;

namespace CEImport.Settings
{
    [Serializable]
    public class RulePattern : BasePattern
    {
        public RulePattern()
        {

        }

        /// <summary>
        /// Sets only the application; PatternType keeps its default value, so the switch below has
        /// not run and PatternTypeObject is not set by this constructor.
        /// </summary>
        public RulePattern(Applications app)
        {
            PatternApplication = app;
        }

        public override string PatternTypeString
        {
            get
            {
                return PatternType.ToString();
            }
            set
            {
                // Enum.Parse takes the member name that the getter produces. An unknown name
                // throws ArgumentException, and a numeric string is also accepted.
                PatternType = (RulePatternTypes)Enum.Parse(typeof(RulePatternTypes), value);
            }
        }


        public Applications PatternApplication { get; set; }
        private RulePatternTypes patternType;

        public RulePatternTypes PatternType
        {
            get { return patternType; }
            set
            {
                // The type object is rebuilt only on a real change, so assigning the current type
                // again keeps the existing PatternTypeObject and its settings. A new instance
                // starts at the enum's default value, so assigning that value first creates no
                // object here.
                if (patternType != value)
                {
                    patternType = value;
                    
                    switch (patternType)
                    {
                        case RulePatternTypes.Locator:
                            PatternTypeObject = new PatternTypeLocator();
                            break;
                        case RulePatternTypes.PdfProtected:
                            PatternTypeObject = new PatternTypePdfType(PatternTypePdfTypes.Protected);
                            break;
                        case RulePatternTypes.PdfSigned:
                            PatternTypeObject = new PatternTypePdfType(PatternTypePdfTypes.Signed);
                            break;
                        case RulePatternTypes.PdfText:
                            PatternTypeObject = new PatternTypePdfType(PatternTypePdfTypes.Text);
                            break;
                        case RulePatternTypes.AttCountExclude:
                            PatternTypeObject = new PatternTypeAttCount(PatternTypeAttCount.AttCountTypes.Exclude);
                            break;
                        case RulePatternTypes.AttCountInclude:
                            PatternTypeObject = new PatternTypeAttCount(PatternTypeAttCount.AttCountTypes.Include);
                            break;
                        case RulePatternTypes.DatePeriod:
                            PatternTypeObject = new PatternTypePeriod();
                            break;
                        case RulePatternTypes.BatchImportField:
                            PatternTypeObject = new PatternTypeImportField();
                            break;
                        case RulePatternTypes.Script:
                            PatternTypeObject = new PatternTypeScript();
                            break;
                        // Any type value not listed above gets a RulePatternTypeSimple object.
                        default:
                            PatternTypeObject = new RulePatternTypeSimple();
                            break;
                    }
                }
            }
        }

        #region Save/Load

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xnBase = base.SaveToXml(xml);

            var xn = xml.CreateElement("PatternType");
            // The type is stored as its integer, not its name, and LoadFromXml casts it back.
            // Renumbering the enum members would change what saved files load as.
            xn.InnerText = ((int)PatternType).ToString();
            xnBase.AppendChild(xn);

            xn = xml.CreateElement("PatternApplication");
            xn.InnerText = ((int)PatternApplication).ToString();
            xnBase.AppendChild(xn);

            return xnBase;
        }

        public override IPattern LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The application is read first so the children built below can inherit it. The type
            // is set before base.LoadFromXml runs, so the matching type object already exists at
            // that point.
            PatternApplication = (Applications)SettingsLoader.LoadInteger(xnMain, "PatternApplication", optional);
            PatternType = (RulePatternTypes)SettingsLoader.LoadInteger(xnMain, "PatternType", optional);
            base.LoadFromXml(xnMain, optional);

            var xnPatterns = xnMain.SelectNodes("Patterns/Pattern");

            foreach (XmlNode xnPattern in xnPatterns)
            {
                // Each child is loaded by this same method, so nested Patterns/Pattern nodes build
                // a tree. Each child takes its parent's application before its own LoadFromXml
                // reads PatternApplication again from its node.
                var pattern = new RulePattern();
                pattern.PatternApplication = PatternApplication;
                Patterns.Add(pattern.LoadFromXml(xnPattern, optional) as BasePattern);
            }
            
            return this;
        }
        #endregion
    }
}
