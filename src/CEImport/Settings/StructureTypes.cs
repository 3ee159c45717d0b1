/*
 * Batching modes: one batch per file (0) or one per folder (1).
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum StructureTypes { 
  [Description("Each file as separate batch")] FolderSeparate,
  [Description("Each folder as separate batch")] FolderAsObject,
}
