using System.Collections.Generic;
using CEScriptObjects;

public class SampleBatchSplitting : BatchSplittingScriptBase
{
    /// <summary>
    /// A null return means the batch stays as it is.
    /// </summary>
    public override List<List<SCDocument>> SplitBatch(SCProcess batch)
    {
        // perform custom batch splitting logic here - you should create new batches and return them as a List

        // return null to indicate no new batches were created
        return null;
    }
}
