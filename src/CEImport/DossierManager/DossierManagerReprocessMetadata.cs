/*
 * Plain property bag that System.Text.Json reads and writes, with no logic of its own. Each
 * JsonPropertyName fixes the camelCase key. Renaming a C# property therefore leaves the JSON shape
 * unchanged, but editing an attribute string changes it, and JSON written under the old key then
 * no longer fills that property. The nullable ints and Guids stay null when absent. The three
 * bools default to false.
 */
using CECommon.Structures;
using CEConnectorKC;
using CEImport.Settings;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace CEImport.DossierManager
{
    /// <summary>
    /// Metadata stored for re-processing.
    /// </summary>
    public class DossierManagerReprocessMetadata
    {
        [JsonPropertyName("projectId")]            public int? ProjectId { get; set; }
        [JsonPropertyName("accountId")]            public int? AccountId { get; set; }
        [JsonPropertyName("workflowId")]           public int? WorkflowId { get; set; }
        [JsonPropertyName("metaDataPath")]         public string MetaDataPath { get; set; }
        [JsonPropertyName("userFileName")]         public string UserFileName { get; set; }
        [JsonPropertyName("pdfFilePath")]          public string PdfFilePath { get; set; }
        [JsonPropertyName("dossierId")]            public int? DossierId { get; set; }
        [JsonPropertyName("dossierName")]          public string DossierName { get; set; }
        /// <summary>
        /// The Guid and int document identifiers are separate properties. Nothing here keeps them
        /// consistent with each other.
        /// </summary>
        [JsonPropertyName("dossierDocumentId")]    public Guid? DossierDocumentId { get; set; }
        [JsonPropertyName("dossierDocumentIdInt")] public int? DossierDocumentIdInt { get; set; }
        [JsonPropertyName("dossierDocumentParentId")] public Guid? DossierDocumentParentId { get; set; }
        [JsonPropertyName("virtualTenantId")]      public Guid? VirtualTenantId { get; set; }
        [JsonPropertyName("tagDescription")]       public string TagDescription { get; set; }
        [JsonPropertyName("documentTags")]         public string DocumentTags { get; set; }
        [JsonPropertyName("transactionId")]        public Guid? TransactionId { get; set; }
        [JsonPropertyName("oldState")]             public int? OldState { get; set; }
        [JsonPropertyName("isExcluded")]           public bool IsExcluded { get; set; }
        [JsonPropertyName("isParent")]             public bool IsParent { get; set; }
        [JsonPropertyName("skipValidationWhenValid")] public bool SkipValidationWhenValid { get; set; }
    }
}
