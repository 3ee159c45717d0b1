/*
 * Source of a user file name: the subject (0) or the file name (1).
 */
using System.ComponentModel;

namespace CEImport.Settings;

public enum UserFileNameContentTypes {
  [Description("Subject")] Subject, [Description("FileName")] FileName
};
