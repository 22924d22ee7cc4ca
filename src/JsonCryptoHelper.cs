using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using JsonProperty = Newtonsoft.Json.Serialization.JsonProperty;

namespace aTubeCatcher
{
    /// <summary>
    /// Saves objects (the downloads list, the link history) as JSON that is compressed and
    /// encrypted, and reads them back with their concrete types. Members that cannot be written as
    /// data (pictures, XML documents, engines, processes, timers, tasks, commands, delegates, and
    /// properties whose getter throws) are left out here, so the saved classes need no attributes.
    /// Free of WPF: types are recognised by namespace, not referenced.
    ///
    /// The key is derived openly (PBKDF2 over a fixed passphrase and a random per-file salt): this
    /// keeps the files from being read or edited as plain text, it is not a secret against someone
    /// who has this code. File layout: "JCH" 0x01 | salt (16) | IV (16) | AES-256-CBC of the
    /// gzip-compressed UTF-8 JSON | HMAC-SHA256 (32) of everything before it.
    /// </summary>
    public static class JsonCryptoHelper
    {
        private const string Passphrase = "media-list-store/v1: keeps lists and history from being plain text";
        private const int Iterations = 10000;
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int TagSize = 32;
        private static readonly byte[] Magic = { (byte)'J', (byte)'C', (byte)'H', 1 };

        /// <summary>
        /// Writes data to path, replacing the file. The work is done before the returned task is
        /// handed back (a list saved while the main window closes is on disk when the window
        /// goes), and the file is replaced in one move, so a failure leaves the old one intact.
        /// </summary>
        public static Task SerializeAndEncryptToFileAsync<T>(T data, string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                    throw new ArgumentNullException(nameof(filePath));

                string json = Serialize(data);
                byte[] sealedData = Protect(Compress(Encoding.UTF8.GetBytes(json)));

                string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                string tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(tempPath, sealedData);
                    File.Move(tempPath, filePath, true);
                }
                finally
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Reads a file written by SerializeAndEncryptToFileAsync. Returns default(T) when the
        /// file does not exist; throws CryptographicException when it was not written by this
        /// helper or has been altered. Reading and decrypting run on the thread pool; the objects
        /// are built on the caller's context.
        /// </summary>
        public static async Task<T> DecryptAndDeserializeFromFileAsync<T>(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return default(T);

            string json = await Task.Run(async () =>
            {
                byte[] sealedData = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);
                return Encoding.UTF8.GetString(Decompress(Unprotect(sealedData)));
            });
            return Deserialize<T>(json);
        }

        #region JSON

        /// <summary>
        /// Shared, so the member lists of each type are worked out once.
        /// </summary>
        private static readonly DataMembersContractResolver MembersResolver = new DataMembersContractResolver();

        private static Newtonsoft.Json.JsonSerializer CreateSerializer(Type rootType)
        {
            var settings = new JsonSerializerSettings
            {
                // Type names are written wherever the declared type differs from the value's, so
                // a list of IGenericDownloader comes back as its WebDownloader, VLCDownloader and
                // TorrentDownloader items.
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                SerializationBinder = new KnownAssembliesBinder(rootType),
                ContractResolver = MembersResolver,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                // Lists that constructors pre-fill are replaced, not appended to.
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                Converters = { new NameValueCollectionConverter() }
            };
            // A member whose value cannot be read, written or created is skipped instead of losing
            // the whole list; broken JSON itself still fails.
            settings.Error = (sender, args) =>
            {
                if (!(args.ErrorContext.Error is JsonReaderException) && args.CurrentObject != null)
                    args.ErrorContext.Handled = true;
            };
            return Newtonsoft.Json.JsonSerializer.Create(settings);
        }

        private static string Serialize<T>(T data)
        {
            var serializer = CreateSerializer(typeof(T));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, data, typeof(T));
                return writer.ToString();
            }
        }

        private static T Deserialize<T>(string json)
        {
            var serializer = CreateSerializer(typeof(T));
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        /// <summary>
        /// Namespaces whose types are live objects rather than data: WPF and drawing objects,
        /// threads, timers and tasks, processes, streams, XML documents, sockets and clients, and
        /// the outside engines (torrent, HTTP downloader, player, Python, capture, UI kit).
        /// </summary>
        private static readonly string[] LiveObjectNamespaces =
        {
            "System.Windows", "System.Drawing", "System.Threading", "System.Diagnostics", "System.IO",
            "System.Reflection", "System.Net", "System.Xml", "System.Runtime", "System.Security",
            "System.Management", "System.Data", "Microsoft.Win32",
            "MonoTorrent", "Downloader", "LibVLCSharp", "Python", "CaptureManagerToCSharpProxy",
            "MaterialDesignThemes", "MaterialDesignColors", "QRCoder", "HandyControl", "Dragablz"
        };

        /// <summary>
        /// True for types whose values are not data and cannot be rebuilt from JSON. Collections
        /// and generic types are judged by their arguments too.
        /// </summary>
        internal static bool IsLiveObjectType(Type type, int depth = 0)
        {
            if (type == null || depth > 8)
                return false;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
                type == typeof(Guid) || type == typeof(Uri) || type == typeof(object))
                return false;
            if (typeof(NameValueCollection).IsAssignableFrom(type))
                return false;
            if (type.IsPointer || type.IsByRef || type == typeof(IntPtr) || type == typeof(UIntPtr))
                return true;
            if (typeof(Delegate).IsAssignableFrom(type) || typeof(MemberInfo).IsAssignableFrom(type) ||
                typeof(XmlNode).IsAssignableFrom(type) || typeof(System.Windows.Input.ICommand).IsAssignableFrom(type))
                return true;
            if (typeof(IDisposable).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type))
                return true;
            if (type.IsArray)
                return IsLiveObjectType(type.GetElementType(), depth + 1);
            if (type.IsGenericType)
            {
                foreach (Type argument in type.GetGenericArguments())
                {
                    if (IsLiveObjectType(argument, depth + 1))
                        return true;
                }
            }
            string ns = type.Namespace ?? string.Empty;
            foreach (string prefix in LiveObjectNamespaces)
            {
                if (ns == prefix || ns.StartsWith(prefix + ".", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes public properties and fields as usual, except live objects (by declared type, or
        /// by the value's type for object-typed members) and properties whose getter throws.
        /// Constructor parameters also bind to the member whose name they end with, so a class
        /// whose only constructor takes "_localProfilePath" is rebuilt from "profilePath".
        /// </summary>
        private sealed class DataMembersContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (IsLiveObjectType(property.PropertyType))
                {
                    property.Ignored = true;
                    return property;
                }
                if (property.Readable)
                {
                    IValueProvider provider = property.ValueProvider;
                    Predicate<object> previous = property.ShouldSerialize;
                    property.ShouldSerialize = instance =>
                    {
                        try
                        {
                            object value = provider.GetValue(instance);
                            if (value != null && IsLiveObjectType(value.GetType()))
                                return false;
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                        return previous == null || previous(instance);
                    };
                }
                return property;
            }

            protected override IList<JsonProperty> CreateConstructorParameters(ConstructorInfo constructor, JsonPropertyCollection memberProperties)
            {
                var parameters = new JsonPropertyCollection(constructor.DeclaringType);
                foreach (ParameterInfo parameter in constructor.GetParameters())
                {
                    if (parameter.Name == null)
                        continue;
                    JsonProperty match = memberProperties.GetClosestMatchProperty(parameter.Name);
                    if (match != null && match.PropertyType != parameter.ParameterType)
                        match = null;
                    if (match == null)
                    {
                        string bareName = parameter.Name.TrimStart('_');
                        match = memberProperties.FirstOrDefault(p => !p.Ignored && p.PropertyType == parameter.ParameterType &&
                            !string.IsNullOrEmpty(p.UnderlyingName) && bareName.EndsWith(p.UnderlyingName, StringComparison.OrdinalIgnoreCase));
                    }
                    JsonProperty created = CreatePropertyFromConstructorParameter(match, parameter);
                    if (created != null)
                        parameters.AddProperty(created);
                }
                return parameters;
            }
        }

        /// <summary>
        /// Only types from the program itself, from the assemblies of the saved type and its type
        /// arguments, and plain collections of the framework may be named in a file.
        /// </summary>
        private sealed class KnownAssembliesBinder : DefaultSerializationBinder
        {
            private readonly HashSet<Assembly> allowed = new HashSet<Assembly>();

            public KnownAssembliesBinder(Type rootType)
            {
                allowed.Add(typeof(JsonCryptoHelper).Assembly);
                allowed.Add(typeof(object).Assembly);
                allowed.Add(typeof(ObservableCollection<>).Assembly);
                allowed.Add(typeof(LinkedList<>).Assembly);
                AddAssembliesOf(rootType, 0);
            }

            private void AddAssembliesOf(Type type, int depth)
            {
                if (type == null || depth > 8)
                    return;
                allowed.Add(type.Assembly);
                if (type.IsArray)
                    AddAssembliesOf(type.GetElementType(), depth + 1);
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                        AddAssembliesOf(argument, depth + 1);
                }
            }

            private bool IsAllowed(Type type, int depth)
            {
                if (type == null || depth > 8 || !allowed.Contains(type.Assembly))
                    return false;
                if (type.IsArray)
                    return IsAllowed(type.GetElementType(), depth + 1);
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowed(argument, depth + 1))
                            return false;
                    }
                }
                return true;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                if (!IsAllowed(type, 0))
                    throw new JsonSerializationException("Type not allowed in a saved list: " + typeName);
                return type;
            }
        }

        /// <summary>
        /// Header collections (WebHeaderCollection and other NameValueCollections) as
        /// { "name": ["value", ...] }.
        /// </summary>
        private sealed class NameValueCollectionConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(NameValueCollection).IsAssignableFrom(objectType) && objectType.GetConstructor(Type.EmptyTypes) != null;
            }

            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                var collection = (NameValueCollection)value;
                writer.WriteStartObject();
                foreach (string key in collection.AllKeys)
                {
                    if (key == null)
                        continue;
                    writer.WritePropertyName(key);
                    writer.WriteStartArray();
                    foreach (string item in collection.GetValues(key) ?? Array.Empty<string>())
                        writer.WriteValue(item);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var collection = (NameValueCollection)Activator.CreateInstance(objectType);
                var values = serializer.Deserialize<Dictionary<string, List<string>>>(reader);
                if (values != null)
                {
                    foreach (var pair in values)
                    {
                        foreach (string item in pair.Value ?? new List<string>())
                            collection.Add(pair.Key, item);
                    }
                }
                return collection;
            }
        }

        #endregion

        #region Encryption

        private static void DeriveKeys(byte[] salt, out byte[] encryptionKey, out byte[] macKey)
        {
            byte[] keys = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Passphrase), salt, Iterations, HashAlgorithmName.SHA256, 64);
            encryptionKey = keys.Take(32).ToArray();
            macKey = keys.Skip(32).ToArray();
        }

        private static byte[] Protect(byte[] plain)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] iv = RandomNumberGenerator.GetBytes(IvSize);
            DeriveKeys(salt, out byte[] encryptionKey, out byte[] macKey);

            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
            }

            byte[] result = new byte[Magic.Length + SaltSize + IvSize + cipher.Length + TagSize];
            Buffer.BlockCopy(Magic, 0, result, 0, Magic.Length);
            Buffer.BlockCopy(salt, 0, result, Magic.Length, SaltSize);
            Buffer.BlockCopy(iv, 0, result, Magic.Length + SaltSize, IvSize);
            Buffer.BlockCopy(cipher, 0, result, Magic.Length + SaltSize + IvSize, cipher.Length);
            int signedLength = result.Length - TagSize;
            byte[] tag = HMACSHA256.HashData(macKey, new ReadOnlySpan<byte>(result, 0, signedLength));
            Buffer.BlockCopy(tag, 0, result, signedLength, TagSize);
            return result;
        }

        private static byte[] Unprotect(byte[] sealedData)
        {
            int headerLength = Magic.Length + SaltSize + IvSize;
            if (sealedData == null || sealedData.Length < headerLength + 16 + TagSize ||
                !sealedData.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                throw new CryptographicException("Not an encrypted list file.");

            byte[] salt = sealedData.AsSpan(Magic.Length, SaltSize).ToArray();
            byte[] iv = sealedData.AsSpan(Magic.Length + SaltSize, IvSize).ToArray();
            DeriveKeys(salt, out byte[] encryptionKey, out byte[] macKey);

            int signedLength = sealedData.Length - TagSize;
            byte[] expectedTag = HMACSHA256.HashData(macKey, new ReadOnlySpan<byte>(sealedData, 0, signedLength));
            if (!CryptographicOperations.FixedTimeEquals(expectedTag, new ReadOnlySpan<byte>(sealedData, signedLength, TagSize)))
                throw new CryptographicException("The list file is damaged or was altered.");

            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                return aes.DecryptCbc(new ReadOnlySpan<byte>(sealedData, headerLength, signedLength - headerLength), iv, PaddingMode.PKCS7);
            }
        }

        private static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        private static byte[] Decompress(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        #endregion
    }
}
