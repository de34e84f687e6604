/*
 * Thin wrappers over Json.NET JsonConvert with default settings.
 */
using UnityEngine;
using Newtonsoft.Json;

public class JsonHelper
{

    public static T Deserialize<T>(string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }

    public static string Serialize(object objson)
    {
        return JsonConvert.SerializeObject(objson);
    }
}
