// Stand-in for RestSharp.Serializers.NewtonsoftJson (RestSharp 112): UseNewtonsoftJson and the
// Newtonsoft.Json serializer it installs for JSON request bodies and responses.
using System.Linq;
using Newtonsoft.Json;

namespace RestSharp.Serializers.NewtonsoftJson
{
    public sealed class JsonNetSerializer : IRestSerializer, ISerializer, IDeserializer
    {
        private static readonly string[] jsonContentTypes = ContentType.JsonAccept;
        private readonly JsonSerializerSettings settings;

        /// <summary>
        /// With no settings given, this stub uses plain JsonSerializerSettings, unlike the library,
        /// whose defaults use camel-case property names and ignore null values.
        /// </summary>
        public JsonNetSerializer(JsonSerializerSettings settings = null) { this.settings = settings ?? new JsonSerializerSettings(); }

        public ContentType ContentType { get; set; } = ContentType.Json;
        public string Serialize(object obj) => obj == null ? null : JsonConvert.SerializeObject(obj, settings);
        public string Serialize(Parameter bodyParameter) => Serialize(bodyParameter.Value);
        public T Deserialize<T>(RestResponse response) => response.Content == null ? default : JsonConvert.DeserializeObject<T>(response.Content, settings);

        public ISerializer Serializer => this;
        public IDeserializer Deserializer => this;
        public string[] AcceptedContentTypes => jsonContentTypes;
        public SupportsContentType SupportsContentType => contentType => contentType.Value.EndsWith("json") || jsonContentTypes.Contains(contentType.Value);
        public DataFormat DataFormat => DataFormat.Json;
    }

    public static class RestClientExtensions
    {
        public static SerializerConfig UseNewtonsoftJson(this SerializerConfig config, JsonSerializerSettings settings = null) =>
            config.UseSerializer(() => new JsonNetSerializer(settings));
    }
}
