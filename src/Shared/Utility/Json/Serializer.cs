/*
 * Thin wrappers over Newtonsoft.Json, using its default settings for both directions.
 */
using Newtonsoft.Json;

namespace Shared.Utility.Json;

public static class Serializer
{
	public static string ToJson<T>(T value) => JsonConvert.SerializeObject(value);

	public static T ToObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
}
