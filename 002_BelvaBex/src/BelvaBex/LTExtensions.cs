/*
 * Stores and loads objects as JSON files with DataContractJsonSerializer, and the group and device
 * save and load methods use these. FileMode.Create overwrites an existing file, while Open throws
 * when the file is missing, and each stream is closed even when serialization fails.
 */
using System.Runtime.Serialization.Json;

namespace BelvaBex
    {
    public static class LTExtensions
        {
        public static void Serialize<T>(this T value, string fname)
            {
            using (var stream = new System.IO.FileStream(fname, System.IO.FileMode.Create))
                {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                ser.WriteObject(stream, value);
                }
            }

        public static T Deserialize<T>(string fname)
            {
            using (var stream = new System.IO.FileStream(fname, System.IO.FileMode.Open))
                {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                return (T)ser.ReadObject(stream);
                }
            }
        }
    }
