// Stand-in for Unity's engine (JsonUtility), written for this project: System.Text.Json over
// public fields only, like Unity's serializer.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine;

public static class JsonUtility
{
    private static readonly JsonSerializerOptions options = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { PublicFieldsOnly } },
    };

    public static string ToJson(object obj) => obj is null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);

    public static T FromJson<T>(string json) =>
        string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, options);

    /// <summary>
    /// Drops properties (Vector3.sqrMagnitude and the like) and [NonSerialized] fields.
    /// </summary>
    private static void PublicFieldsOnly(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        for (int index = info.Properties.Count - 1; index >= 0; index--)
        {
            var member = info.Properties[index].AttributeProvider;
            if (member is PropertyInfo || member is FieldInfo field && field.IsDefined(typeof(NonSerializedAttribute), false)) info.Properties.RemoveAt(index);
        }
    }
}
