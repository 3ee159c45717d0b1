using CECommon.Interfaces;
using CECommon.Structures;
using Newtonsoft.Json;

namespace CECommon
{
    /// <summary>
    /// Stores a batch or an import info (.orf) in a file and reads it (or exported OCR results) back, as JSON
    /// with the settings the connectors use for their batch state files (references and derived
    /// types kept), so every such file can be read here.
    /// </summary>
    public static class Crypto
    {
        private static JsonSerializer CreateSerializer() => new JsonSerializer
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            ContractResolver = new WritablePropertiesOnlyResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private static void Write(string path, object value)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            using var sw = new StreamWriter(path);
            using var writer = new JsonTextWriter(sw);
            CreateSerializer().Serialize(writer, value);
        }

        private static T Read<T>(string path)
        {
            using var sr = new StreamReader(path);
            using var reader = new JsonTextReader(sr);
            return CreateSerializer().Deserialize<T>(reader);
        }

        public static void SerializeDocProcess(string path, IDocumentProcess docProcess) => Write(path, docProcess);

        public static T DeserializeDocProcess<T>(string path) => Read<T>(path);

        public static void SerializeImportInfo(string path, ImportInfo importInfo) => Write(path, importInfo);

        public static ImportInfo DeserializeImportInfo(string path) => Read<ImportInfo>(path);

        public static List<OcrResult> DeserializeOcrResults(string path) => Read<List<OcrResult>>(path);
    }
}
