/*
 * Holds one licensed volume grant: one-time and yearly counts for documents and for processes, an
 * unlimited flag for each kind, and creation and activation times.
 */
using System;
using CECommon.Interfaces;

namespace CEImport.Settings
{
    public sealed class LicenseVolume
    {
        public DateTime CreationDate { get; set; }
        public DateTime ActivationDate { get; set; }
        public int DocOneTimeCount { get; set; }
        public int DocYearlyCount { get; set; }
        public int ProcessOneTimeCount { get; set; }
        public int ProcessYearlyCount { get; set; }
        public bool IsProcessUnlimited { get; set; }
        public bool IsDocUnlimited { get; set; }
        public Guid Id { get; set; }
    }
}
