using System.Xml.Serialization;

namespace CECommon
{
    public static class ObjectXmlSerializer
    {
        /// <summary>Writes the object as XML (XmlSerializer) to the file, replacing it.</summary>
        public static void SerializeObjectToFile<T>(T obj, string fileName)
        {
            using var stream = File.Create(fileName);
            new XmlSerializer(typeof(T)).Serialize(stream, obj);
        }
    }
}
