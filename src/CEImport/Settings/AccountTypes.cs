/*
 * Numbers account kinds from 2 to 5, so no member has value 0.
 */
namespace CEImport.Settings;

public enum AccountTypes { Exchange = 2, FileSystem = 3, Pst = 4, Api = 5 }
