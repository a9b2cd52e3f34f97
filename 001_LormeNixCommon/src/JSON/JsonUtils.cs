using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.JSON
{
    /// <summary>
    /// Reads and writes JSON. Types marked [DataContract] use only their [DataMember] members,
    /// under the names those attributes give.
    /// </summary>
    public static class JsonUtils
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DataContractCreatorResolver(),
            Converters = { new PropertyConverter() }
        };

        public static T ParseJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        /// <summary>
        /// A [DataContract] type that has neither a parameterless constructor nor a single public
        /// one (NameValuePair, for example) is created the way the data contract serializer does,
        /// without running a constructor.
        /// </summary>
        private class DataContractCreatorResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && contract.CreatorParameters.Count == 0 && !objectType.IsAbstract
                    && objectType.IsDefined(typeof(DataContractAttribute), false))
                {
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                }

                return contract;
            }
        }

        /// <summary>
        /// Reads a Property as the known type its inputType stands for, as ConnectorMetadataReader
        /// builds it: "keyvaluepairs" gives NameValuePairCollectionProperty, "radio"
        /// RadioOptionsProperty. Writing is left to the serializer, which writes the runtime type.
        /// </summary>
        private class PropertyConverter : JsonConverter
        {
            public override bool CanWrite
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(Property);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                var json = JObject.Load(reader);
                var name = (string)json["name"];
                var displayName = (string)json["displayName"];
                Property property;
                switch ((string)json["inputType"])
                {
                    case "keyvaluepairs":
                        property = new NameValuePairCollectionProperty(name, displayName);
                        break;
                    case "radio":
                        property = new RadioOptionsProperty(name, displayName, null);
                        break;
                    default:
                        property = new Property(name, displayName);
                        break;
                }

                serializer.Populate(json.CreateReader(), property);
                return property;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
