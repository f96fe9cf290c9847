using System;
using System.IO;
using System.Text;
using JWT;

namespace TelmeDor.ServerConnect.JWT
{
    /// <summary>
    /// Facilitates serialization to JSON using Json.NET
    /// </summary>
    public sealed class JsonNetSerializer : IJsonSerializer
    {
        private readonly Newtonsoft.Json.JsonSerializer _serializer;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public JsonNetSerializer()
            : this(Newtonsoft.Json.JsonSerializer.CreateDefault())
        {
        }

        /// <summary>
        /// Constructor that injects a customized serializer used to perform all serialization.
        /// Use this if you want to have more control over the serialization (eg, converters, naming strategies).
        /// </summary>
        /// <param name="serializer">
        /// Must not be <c>null</c>.
        /// </param>
        public JsonNetSerializer(Newtonsoft.Json.JsonSerializer serializer)
        {
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        public string Serialize(object obj)
        {
            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            using (var writer = new Newtonsoft.Json.JsonTextWriter(sw))
            {
                _serializer.Serialize(writer, obj);
                return sb.ToString();
            }
        }

        public T Deserialize<T>(string json)
        {
            using (var sr = new StringReader(json))
            using (var reader = new Newtonsoft.Json.JsonTextReader(sr))
            {
                return _serializer.Deserialize<T>(reader);
            }
        }
    }
}
