/*
 * Null-tolerant helpers that convert strings to and from UTF-8 bytes and render bytes as Base64;
 * each returns null for null input instead of throwing.
 */
using System;
namespace Calverel
{

	public static class CalverelCoding
	{
		public static Byte[] GetEncodedText(string text)
		{
			if (text != null) 
			{
				return System.Text.Encoding.UTF8.GetBytes (text);
			}

			return null;
		}

		public static string GetDecodedText(Byte[] text)
		{
			if (text != null) 
			{
				return System.Text.Encoding.UTF8.GetString (text);
			}

			return null;
		}

		public static string GetBase64String(Byte[] text)
		{
			if(text != null)
			{
				return Convert.ToBase64String(text);
			}

			return null;
		}
	}
}
