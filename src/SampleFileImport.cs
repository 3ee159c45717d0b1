using System;
using System.Collections.Generic;

using CEScriptObjects;

/// <summary>
/// My sample overload of FileImport
/// </summary>
public class SampleFileImport : FileImportScriptBase
{
    
    /// <summary>
    /// Always builds a single batch with one batch field and three documents at fixed paths.
    /// </summary>
    public override List<SCFileImportBatch> ImportFiles(String folder)
    {
        List<SCFileImportBatch> batches = new List<SCFileImportBatch>();
        SCFileImportBatch batch;

        // add a batch
        batch = new SCFileImportBatch();

        // add any fields to that batch
        batch.ImportFields.Add(new SCImportField("MyBatchField", "123"));

        // add some documents
        SCFileImportDocument doc = new SCFileImportDocument(@"C:\temp\1.tif");
        // Each document carries its own MyDocField value: 321, 456 and 789.
        doc.ImportFields.Add(new SCImportField("MyDocField", "321"));

        batch.Documents.Add(doc);

        // Reusing doc is fine because the previous document was already added to the batch.
        doc = new SCFileImportDocument(@"C:\temp\2.tif");
        // add any fields to that document
        doc.ImportFields.Add(new SCImportField("MyDocField", "456"));

        batch.Documents.Add(doc);

        doc = new SCFileImportDocument(@"C:\temp\3.pdf");

        // add any fields to that document
        doc.ImportFields.Add(new SCImportField("MyDocField", "789"));

        batch.Documents.Add(doc);

        // add the batch to the collection
        batches.Add(batch);

        // return the collection of batches
        return batches;
    }
}
