// Part of the CEActAnnotations stand-in assembly (stubs/): the profile data the service loads and saves; no engine acts on it here.
using CECommon;

namespace CEActAnnotations.Settings
{
    public class TextAnnotationSettings : SettingsProfile
    {
    }

    public class BarcodeAnnotationSettings : SettingsProfile
    {
    }
}
