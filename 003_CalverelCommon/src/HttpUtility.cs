/*
 * Parses a URL or bare query string into a NameValueCollection, and builds percent-escaped query
 * or form-body strings from one.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calverel.Common
{
	public static class HttpUtility
	{
		/// <summary>
		/// Only the text after the first '?' is parsed, unless nothing follows it. Parts are split
		/// on '&amp;' and '='. A part with no '=' is stored under the empty key, and only the first
		/// two pieces count, so a=1=2&amp;b yields a=1 and ""=b. Uri.UnescapeDataString leaves '+'
		/// unchanged.
		/// </summary>
		public static NameValueCollection ParseQueryString (string queryString)
		{
			NameValueCollection nvc = new NameValueCollection ();
			
			if (queryString != null && queryString.Contains ("?")) {
				var qs = queryString.Substring (queryString.IndexOf ('?') + 1);
				queryString = string.IsNullOrEmpty (qs) ? queryString : qs;
			}

			if (string.IsNullOrEmpty (queryString)) {
				return nvc;
			}

			var qargs = Regex.Split (queryString, "&");
			foreach (var qarg in qargs) {
				var elem = Regex.Split (qarg, "=");

				if (elem.Length <= 0) {
					continue;
				} 
				var key = (elem.Count () == 1) ? string.Empty : Uri.UnescapeDataString (elem [0].Trim (new char[] {'?', ' '}));
				var val = (elem.Count () == 1) ? Uri.UnescapeDataString (elem [0].Trim ()) : Uri.UnescapeDataString (elem [1].Trim ());
     
				nvc.Add (key, val);
			}
			
			return nvc;
		}

		public static string BuildQueryString (NameValueCollection col)
		{
			return "?" + BuildPostString (col);
		}

		/// <summary>
		/// Each value of a key becomes its own pair, so a key k with values x and y yields
		/// k=x&amp;k=y.
		/// </summary>
		public static string BuildPostString (NameValueCollection col)
		{
			var qs = string.Join("&", col.AllKeys.SelectMany (key => col.GetValues(key).Select (value => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value))));
			return qs;
		}
	}
}
