/*
 * Wraps Newtonsoft JsonConvert and applies the shared JsonSettings.Default to every serialize and
 * deserialize call, so all server JSON uses one configuration.
 */
using System;
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Serialization.Json;

public static class JsonSerializer
{
	public static string Serialize(object value)
	{
		return JsonConvert.SerializeObject(value, JsonSettings.Default);
	}

	public static object? Deserialize(string value, Type type)
	{
		return JsonConvert.DeserializeObject(value, type, JsonSettings.Default);
	}

	public static T? Deserialize<T>(string value)
	{
		return JsonConvert.DeserializeObject<T?>(value, JsonSettings.Default);
	}
}
