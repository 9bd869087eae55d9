/*
 * Routes JSON parsing and deserialization through delegates the host registers via
 * InitLibrary.Json, logging an error when one is unset.
 */
using System;
using System.Collections.Generic;


namespace Calverel.Common
{
	public static class Json
	{
		public static Func<string, Dictionary<string, string>> ParseDelegate = null;
		public static Func<string, Dictionary<string, object>> ParseObjectDelegate;
		public static Func<string, Type, object> Deserialize;
		/// <summary>
		/// InitLibrary adds with +=, so when several delegates are registered, invoking the
		/// combined Func returns only the last one's result.
		/// </summary>
		public static Dictionary<string, string> Parse (string jsonToParse)
		{	
			if (ParseDelegate == null) {
				CalverelLogger.Error ("JsonParseDelegate is null", null);
			}
			return ParseDelegate (jsonToParse);
		}

		public static Dictionary<string, object> ParseToObject (string jsonToParse)
		{	
			if (ParseObjectDelegate == null) {
				CalverelLogger.Error ("parseObjectDelegate is null", null);
			}
			return ParseObjectDelegate (jsonToParse);
		}

		public static object DeserializeObject (string json, Type type)
		{
			if (Deserialize == null) {
				CalverelLogger.Error ("deserializeObject is null", null);
			}
			return Deserialize (json, type);
		}
	}
}
