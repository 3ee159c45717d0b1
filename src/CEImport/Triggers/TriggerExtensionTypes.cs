/*
 * Four trigger extension codes numbered 0 to 3: Rdy, Bsy, Imp and Err.
 */
namespace CEImport.Triggers;

public enum TriggerExtensionTypes { Rdy = 0, Bsy = 1, Imp = 2, Err = 3 }
