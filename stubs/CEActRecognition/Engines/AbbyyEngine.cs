// Stand-in: the ABBYY recognition engine cannot be had on this machine. No engine is ever
// loaded, so there is nothing to unload and no engine licence to list; asking for the remaining
// engine volume fails.
using CECommon.Structures;

namespace CEActRecognition.Engines
{
    public static class AbbyyEngine
    {
        public static List<LicenseInfo> GetAbbyyLicenseInfos()
        {
            return new List<LicenseInfo>();
        }

        public static double GetLicensePercRemaining()
        {
            throw new NotSupportedException("The ABBYY recognition engine is not available on this machine");
        }

        public static void UnloadEngine()
        {
        }
    }
}
