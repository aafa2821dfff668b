/*
 * Converts DateTime values to and from RFC 1123 strings, using the invariant culture, for
 * Newtonsoft JSON.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace RenviLix.Server
{
    public class Rfc1123DateTimeConverter : JsonConverter<DateTime>
    {
        public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString("R", CultureInfo.InvariantCulture));
        }

        public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            if (reader.Value is string stringValue
                && DateTime.TryParseExact(stringValue, "R", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
            {
                return result;
            }

            // A non-string token, or text that does not exactly match the "R" pattern, yields
            // DateTime.MinValue rather than an exception.
            return DateTime.MinValue;
        }
    }
}
