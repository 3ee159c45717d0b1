using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CECommon
{
    /// <summary>Serializes only the properties that can be set again on reading (no computed ones).</summary>
    public class WritablePropertiesOnlyResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            return base.CreateProperties(type, memberSerialization).Where(p => p.Writable).ToList();
        }
    }
}
