/*
 * Converts between JSON text and objects of type T with DataContractJsonSerializer, passing UTF-8
 * bytes through a memory stream in both directions. T must be a type that serializer supports.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ZenleNix.Helpers
{
    static class Json
    {
        public static T Deserialize<T>(string json)
        {
            using (var stream = new MemoryStream())
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                stream.Write(bytes, 0, bytes.Length);
                // Rewinds after writing so the serializer reads the JSON from its first byte.
                stream.Position = 0;
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T) serializer.ReadObject(stream);
            }
        }

        public static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                // ToArray returns the whole buffer whatever the stream position, so the text is
                // the complete JSON.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
