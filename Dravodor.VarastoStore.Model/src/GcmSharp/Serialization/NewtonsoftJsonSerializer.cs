/*
 * Adapts a Newtonsoft JsonSerializer to RestSharp's ISerializer and IDeserializer, so RestSharp
 * requests and responses go through the settings of the wrapped serializer. Serialize writes an
 * object to a JSON string, and Deserialize reads a response's Content back into T. Default
 * supplies a shared instance that leaves out null values.
 */
namespace GcmSharp.Serialization
{
    using Newtonsoft.Json;
    using RestSharp.Deserializers;
    using RestSharp.Serializers;
    using System.IO;

    public class NewtonsoftJsonSerializer : ISerializer, IDeserializer
    {
        private JsonSerializer serializer;
        public NewtonsoftJsonSerializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public string ContentType
        {
            // The setter discards any assignment, so ContentType always reads application/json.
            get { return "application/json"; }
            set { }
        }

        public string DateFormat { get; set; }
        public string Namespace { get; set; }
        public string RootElement { get; set; }

        #region ISerializer implementation
        public string Serialize(object obj)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var jsonTextWriter = new JsonTextWriter(stringWriter))
                {
                    serializer.Serialize(jsonTextWriter, obj);

                    return stringWriter.ToString();
                }
            }
        }
        #endregion

        #region IDeserializer implementation
        public T Deserialize<T>(RestSharp.IRestResponse response)
        {
            // Only the Content string is read; the response's status and headers play no part.
            using (var stringReader = new StringReader(response.Content))
            {
                using (var jsonTextReader = new JsonTextReader(stringReader))
                {
                    return serializer.Deserialize<T>(jsonTextReader);
                }
            }
        }
        #endregion

        private static NewtonsoftJsonSerializer _default;
        public static NewtonsoftJsonSerializer Default
        {
            get
            {
                // The instance is built on first access and then reused by every later caller.
                if (_default == null)
                {
                    _default = new NewtonsoftJsonSerializer(new JsonSerializer { NullValueHandling = NullValueHandling.Ignore });
                }

                return _default;
            }
        }
    }
}
