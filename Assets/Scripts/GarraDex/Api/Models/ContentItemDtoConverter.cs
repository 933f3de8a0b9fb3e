/*
 * Converts content items with Json.NET. Reading buffers the object into a JObject, picks a
 * subclass from kind and populates it. Writing goes through an inner serializer whose resolver
 * hides this converter, so the converter is not re-entered.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GarraDex.Api.Models
{
    public class ContentItemDtoConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(ContentItemDto);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Buffering lets kind be found wherever it sits in the object.
            var obj = JObject.Load(reader);
            var kind = obj["kind"]?.ToString();
            ContentItemDto item;
            switch (kind)
            {
                case "media":
                    item = new MediaItemDto();
                    break;
                case "text":
                    item = new TextItemDto();
                    break;
                case "effect":
                    item = new EffectItemDto();
                    break;
                default:
                    // Missing, null or unknown kind all become a media item.
                    item = new MediaItemDto(); // fallback
                    break;
            }
            // Populate fills the existing instance, so this converter is not called again for it.
            serializer.Populate(obj.CreateReader(), item);
            return item;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Keeps the outer property-name casing; null if the outer resolver is not a
            // DefaultContractResolver.
            var namingStrategy = (serializer.ContractResolver as DefaultContractResolver)?.NamingStrategy;
            var resolver = new ContentItemWriteResolver
            {
                NamingStrategy = namingStrategy
            };

            var innerSerializer = new JsonSerializer
            {
                ContractResolver = resolver,
                NullValueHandling = serializer.NullValueHandling,
                DefaultValueHandling = serializer.DefaultValueHandling,
                Formatting = serializer.Formatting
            };

            // Other converters carry over; skipping this one avoids recursion.
            foreach (var conv in serializer.Converters)
            {
                if (!(conv is ContentItemDtoConverter))
                {
                    innerSerializer.Converters.Add(conv);
                }
            }

            JToken.FromObject(value, innerSerializer).WriteTo(writer);
        }

        private sealed class ContentItemWriteResolver : DefaultContractResolver
        {
            /// <summary>
            /// Returning null for ContentItemDto and its subclasses makes the inner serializer
            /// write them as plain objects instead of calling back into this converter.
            /// </summary>
            protected override JsonConverter ResolveContractConverter(Type objectType)
            {
                if (typeof(ContentItemDto).IsAssignableFrom(objectType))
                    return null;
                return base.ResolveContractConverter(objectType);
            }
        }
    }
}
