/*
 * Three license chart kinds: total volumes, totals per type, and usage volumes.
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum LicenseGraphs {
  [Description("Total volumes")] Total,
  [Description("Total per type")] Type,
  [Description("Usage volumes")] Usage
}
