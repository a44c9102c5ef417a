/*
 * Base for CDN configurations stored as JSON, with the upload and signed-URL operations left to
 * subclasses. Serialize writes the object along with a $type name. Deserialize reads that name and
 * accepts it only if it matches a type listed by KnownType on this class, then deserializes into
 * that type with default settings, so the JSON cannot choose any other type. FileVersionRows is
 * excluded from JSON and XML and has to be assigned before an upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pulse;
using Pulse.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Pulse
{
    /// <summary>
    /// Only types listed here can be produced by Deserialize, so a new CDN subclass needs its own
    /// KnownType entry.
    /// </summary>
    [KnownType(typeof(AmazonCdn))]
    public abstract class CdnConfig
    {
        /// <summary>
        /// Used only when writing. Objects mode adds $type to each object, and the simple assembly
        /// format writes the assembly name without version details.
        /// </summary>
        public static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple
        };

        /// <summary>
        /// Deserializes JSON into an instance of a CdnConfig.
        /// </summary>
        /// <param name="input">The JSON to deserialize.</param>
        /// <returns>The deserialized configuration.</returns>
        public static CdnConfig Deserialize(string input)
        {
            // Empty or whitespace input means no configuration, so it returns null rather than
            // throwing.
            if (string.IsNullOrWhiteSpace(input))
                return null;

            try
            {
                // A JSON array or scalar casts to null here and is rejected because it is not an
                // object.
                var json = JToken.Parse(input) as JObject;
                if (json == null)
                    throw new CdnConfigException("Encountered exception deserializing json.", new InvalidCastException());

                var typeToken = json["$type"];
                string typeName = typeToken != null && typeToken.Type == JTokenType.String ? (string)typeToken : null;
                if (string.IsNullOrWhiteSpace(typeName))
                    throw new CdnConfigException("Encountered exception deserializing json.", new InvalidCastException());

                // The $type value is split on commas. For "Pulse.AmazonCdn, SomeAssembly" the type
                // part is "Pulse.AmazonCdn" and the assembly part is "SomeAssembly"; with no
                // comma, any assembly is accepted.
                var nameParts = typeName.Split(',');
                string requestedType = nameParts[0].Trim();
                string requestedAssembly = nameParts.Length > 1 ? nameParts[1].Trim() : null;

                // The type's full name must match exactly, while the assembly name comparison
                // ignores case.
                var configType = typeof(CdnConfig)
                    .GetCustomAttributes(typeof(KnownTypeAttribute), false)
                    .Cast<KnownTypeAttribute>()
                    .Select(a => a.Type)
                    .FirstOrDefault(t => t != null
                        && typeof(CdnConfig).IsAssignableFrom(t)
                        && string.Equals(t.FullName, requestedType, StringComparison.Ordinal)
                        && (string.IsNullOrEmpty(requestedAssembly)
                            || string.Equals(t.Assembly.GetName().Name, requestedAssembly, StringComparison.OrdinalIgnoreCase)));

                if (configType == null)
                    throw new CdnConfigException("Encountered exception deserializing json.",
                        new JsonSerializationException("Type specified in JSON '" + typeName + "' is not a known CDN configuration type."));

                // Removing $type and deserializing with fresh settings keeps the serializer from
                // resolving a type on its own. A missing property marked Required.Always raises
                // JsonSerializationException, which is wrapped below.
                json.Remove("$type");

                var serializer = JsonSerializer.Create(new JsonSerializerSettings());
                return (CdnConfig)serializer.Deserialize(json.CreateReader(), configType);
            }
            catch (InvalidCastException ex)
            {
                throw new CdnConfigException("Encountered exception deserializing json.", ex);
            }
            catch (JsonSerializationException ex)
            {
                throw new CdnConfigException("Encountered exception deserializing json.", ex);
            }
        }

        /// <summary>
        /// Serializes the current CDN configuration to a JSON string.
        /// </summary>
        /// <returns>A JSON representation of the CDN configuration.</returns>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, serializerSettings);
        }

        [XmlElement("name")]
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        [XmlElement("id")]
        [JsonProperty("id")]
        public string Id { get; set; }

        [XmlElement("disabled")]
        [JsonProperty("disabled", Required = Required.Always)]
        public bool Disabled { get; set; }

        [XmlElement("forVideo")]
        [JsonProperty("forVideo", Required = Required.Always)]
        public bool ForVideo { get; set; }

        [XmlElement("forDocument")]
        [JsonProperty("forDocument", Required = Required.Always)]
        public bool ForDocument { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public IEnumerable<FileVersionRow> FileVersionRows { get; set; }

        public abstract void UploadFileToCdn();

        public abstract string GetSignedUrlForPrivateContent(string CdnContentKey);
    }
} 
