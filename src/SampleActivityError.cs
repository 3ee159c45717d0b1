using System;
using System.Collections.Generic;

using CEScriptObjects;

/// <summary>
/// My sample overload of ActivityError
/// </summary>
public class SampleActivityError : ActivityErrorScriptBase
{
    /// <summary>
    /// Returns true for both global and step errors, so default handling always runs.
    /// </summary>
    public override bool ExecuteOnError(SCProcess batch, Dictionary<string, string> properties, string srcActivityName, string srcProfileName, Exception ex, bool isGlobalError)
    {
        // let the module perform it's defualt handling
        return true;
    }
}
