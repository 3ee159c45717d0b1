using System;
using System.Collections.Generic;
using CEScriptObjects;

/// <summary>
/// My sample overload of Locator
/// </summary>
public class SampleLocator : LocatorScriptBase
{
    /// <summary>
    /// An empty list means no alternatives were located.
    /// </summary>
    public override List<SCAlternative> Execute(List<string> targetText, List<SCDocument> documents, Boolean ignorePageRestrictions, string fileCriteria)
    {
        // put some custom locating logic here
        return new List<SCAlternative>();
    }
}
