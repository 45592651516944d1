using System;
using Newtonsoft.Json;

/// <summary>
/// JSON to object for the OAuth replies: public fields and properties by name, over Newtonsoft.Json.
/// </summary>
public static class FullSerializerAPI
{
    public static object Deserialize(Type type, string serializedState)
    {
        return JsonConvert.DeserializeObject(serializedState, type);
    }
}
