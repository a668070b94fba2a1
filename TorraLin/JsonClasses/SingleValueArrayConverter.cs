/*
 * Lets a List<T> property accept either a JSON array or a single object, so {"value":"a"} and
 * [{"value":"a"}] both yield a one-entry list. It is attached per property by JsonConverter
 * attributes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TorraLin.JsonClasses
{
    class SingleValueArrayConverter<T> : JsonConverter
    {
        /// <summary>
        /// Writes the list as a normal array; any exception is dropped, so the writer may be left
        /// part-way through a value.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                serializer.Serialize(writer, value);
            }
            catch (Exception) { }
        }
        public override object ReadJson(JsonReader reader,
                                        Type objectType,
                                        object existingValue,
                                        JsonSerializer serializer)
        {
            // On null, scalar tokens or a failure, an empty list is returned, so the List
            // property reads as having no entries.
            object result = new List<T>();
            try
            {
                // A lone object is read as one T and wrapped in a new list.
                if (reader.TokenType == JsonToken.StartObject)
                {
                    T instance = (T)serializer.Deserialize(reader, typeof(T));
                    return new List<T> { instance };
                }
                else if (reader.TokenType == JsonToken.StartArray)
                {
                    // An array is read as the property's own list type.
                    return serializer.Deserialize(reader, objectType);
                }
            }
            catch (Exception) { }
            // Reached for null, strings, numbers and failures. For List<string>, a bare "admin"
            // therefore becomes an empty list, not ["admin"].
            return result;
        }
        /// <summary>
        /// Accepts any type; the attribute decides where the converter applies.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
