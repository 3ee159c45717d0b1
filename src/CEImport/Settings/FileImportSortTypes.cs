/*
 * Sort keys for file import: file name (0) or creation date (1).
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum FileImportSortTypes {
  [Description("File name")] FileName, 
  [Description("File creation date")] DateCreated,
}
