using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calverel
{
	/// <summary>
	/// The JSON parsing that Common calls: flat objects as text values, and whole objects with
	/// their nested objects as dictionaries and arrays as lists, as HandleUserResponse reads them.
	/// </summary>
	public static class Json
	{
		public static Dictionary<string, string> Parse(string json)
		{
			return JObject.Parse (json).Properties ().ToDictionary (p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString ());
		}

		public static Dictionary<string, object> ParseObject(string json)
		{
			return (Dictionary<string, object>)ToPlain (JObject.Parse (json));
		}

		public static object Deserialize(string json, Type type)
		{
			return JsonConvert.DeserializeObject (json, type);
		}

		static object ToPlain(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					return ((JObject)token).Properties ().ToDictionary (p => p.Name, p => ToPlain (p.Value));
				case JTokenType.Array:
					return token.Select (ToPlain).ToList ();
				case JTokenType.Null:
					return null;
				default:
					return token.ToString ();
			}
		}
	}
}
