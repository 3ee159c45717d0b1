/*
 * License tiers 0 to 4. The Advanced member carries the description "Enterprise", so its display
 * text differs from its name.
 */
using System.ComponentModel;

namespace CEImport.Settings
{
    public enum LicenseTypes
    {
        Standalone = 0,

        Distributed = 1,

        [Description("Basic")]
        Basic = 2,

        [Description("Standard")]
        Standard = 3,

        [Description("Enterprise")]
        Advanced = 4
    }
}
