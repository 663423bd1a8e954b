/*
 * Unescapes a string repeatedly until it stops changing, so "%2520" becomes "%20" and then a
 * space.
 */
using System;
using ExtUtils;

namespace JPKSend
{
	static public class Extensions
	{

		public static string DecodeUrlString( this string url )
		{
			string newUrl;
			while ( ( newUrl = Uri.UnescapeDataString( url ) ) != url )
			{
				url = newUrl;
			}
			return newUrl;
		}

	}
}
