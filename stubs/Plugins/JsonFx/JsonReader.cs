// Stand-in of the JsonFx reader bundled with the A* Pathfinding project (Pathfinding.Serialization.JsonFx):
// JsonReader.Deserialize hands the text on to System.Text.Json and returns what the game's reply handlers read:
// objects as Dictionary<string, object>, arrays as typed arrays when all items share one type
// (Dictionary<string, object>[], string[], int[], ...; nulls may sit among objects and strings) and object[]
// otherwise, whole numbers as int (long when too large), other numbers as double, true/false as bool, null as null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Pathfinding.Serialization.JsonFx
{
    public class JsonDeserializationException : Exception
    {
        public JsonDeserializationException(string message, Exception inner) : base(message, inner) { }
    }

    public class JsonReader
    {
        readonly string input;

        public JsonReader(string input) { this.input = input; }

        public object Deserialize() { return Deserialize(input); }

        public static object Deserialize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(value, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                    return Convert(doc.RootElement);
            }
            catch (JsonException e)
            {
                throw new JsonDeserializationException(e.Message, e);
            }
        }

        public static T Deserialize<T>(string value) { return (T)Deserialize(value); }

        static object Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = Convert(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var items = e.EnumerateArray().Select(Convert).ToList();
                    var first = items.FirstOrDefault(i => i != null);
                    Type type = first == null ? null : first.GetType();
                    if (type == null || items.Any(i => i == null ? type.IsValueType : i.GetType() != type)) return items.ToArray();
                    var array = Array.CreateInstance(type, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    int n; long l;
                    if (e.TryGetInt32(out n)) return n;
                    if (e.TryGetInt64(out l)) return l;
                    return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
