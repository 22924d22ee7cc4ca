using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using JsonProperty = Newtonsoft.Json.Serialization.JsonProperty;

namespace aTubeCatcher
{
    /// <summary>
    /// Saves objects (the downloads list, the link history) as AES-encrypted JSON and reads them
    /// back with their concrete types. Members that are live objects rather than data (pictures,
    /// XML documents, engines, processes, timers, tasks, commands) are left out here, so the saved
    /// classes need no attributes. The key is derived openly from a fixed passphrase: it keeps the
    /// files from being plain text, it is no secret. File layout: IV (16) | AES-256-CBC of the JSON.
    /// </summary>
    public static class JsonCryptoHelper
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("media-list-store/v1: keeps lists and history from being plain text"));

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            // A list of IGenericDownloader comes back as its WebDownloader, VLCDownloader and
            // TorrentDownloader items.
            TypeNameHandling = TypeNameHandling.Auto,
            ContractResolver = new DataMembersContractResolver(),
            Converters = { new HeadersConverter() }
        };

        /// <summary>
        /// The file is written before the returned task is handed back, so a list saved while the
        /// main window closes is on disk when the window goes.
        /// </summary>
        public static Task SerializeAndEncryptToFileAsync<T>(T data, string filePath)
        {
            string json = JsonConvert.SerializeObject(data, typeof(T), Settings);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                File.WriteAllBytes(filePath, aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV)).ToArray());
            }
            return Task.CompletedTask;
        }

        public static async Task<T> DecryptAndDeserializeFromFileAsync<T>(string filePath)
        {
            byte[] data = await File.ReadAllBytesAsync(filePath);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] json = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(json), Settings);
            }
        }

        /// <summary>
        /// Leaves out members whose declared type belongs to a live-object namespace, and binds a
        /// constructor parameter to the member its name ends with, so VideoConversionProfile(string
        /// _localProfilePath) is rebuilt from its profilePath.
        /// </summary>
        private sealed class DataMembersContractResolver : DefaultContractResolver
        {
            private static readonly string[] LiveObjectNamespaces =
            {
                "System.Windows", "System.Xml", "System.Diagnostics", "System.Threading", "System.Timers", "MonoTorrent", "Downloader"
            };

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                string ns = property.PropertyType.Namespace ?? string.Empty;
                if (LiveObjectNamespaces.Any(n => ns == n || ns.StartsWith(n + ".", StringComparison.Ordinal)))
                    property.Ignored = true;
                return property;
            }

            protected override IList<JsonProperty> CreateConstructorParameters(ConstructorInfo constructor, JsonPropertyCollection memberProperties)
            {
                var parameters = new JsonPropertyCollection(constructor.DeclaringType);
                foreach (ParameterInfo parameter in constructor.GetParameters())
                {
                    JsonProperty match = memberProperties.Where(p => p.PropertyType == parameter.ParameterType &&
                        parameter.Name.EndsWith(p.UnderlyingName, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.UnderlyingName.Length).FirstOrDefault();
                    parameters.AddProperty(CreatePropertyFromConstructorParameter(match, parameter));
                }
                return parameters;
            }
        }

        /// <summary>
        /// MediaUrl.http_headers as { "name": "value" }.
        /// </summary>
        private sealed class HeadersConverter : JsonConverter<WebHeaderCollection>
        {
            public override void WriteJson(JsonWriter writer, WebHeaderCollection value, Newtonsoft.Json.JsonSerializer serializer)
            {
                serializer.Serialize(writer, value.AllKeys.ToDictionary(k => k, k => value[k]));
            }

            public override WebHeaderCollection ReadJson(JsonReader reader, Type objectType, WebHeaderCollection existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var headers = new WebHeaderCollection();
                foreach (var pair in serializer.Deserialize<Dictionary<string, string>>(reader))
                    headers.Add(pair.Key, pair.Value);
                return headers;
            }
        }
    }
}
