/*
 * Activity script whose Execute ignores the batch and properties and returns true.
 */
using System;
using System.Collections.Generic;

using CEScriptObjects;

public class SampleActivity : ActivityScriptBase
{
    public override bool Execute(SCProcess batch, Dictionary<String, String> properties)
    {
        return true;
    }
}
