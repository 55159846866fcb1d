/*
 * Static string helpers. Version parsing maps null or empty input to 0.0, while malformed text
 * makes the Version constructor throw.
 */
using System;

namespace TAInstaller.Util
{
	public class StringUtils
	{
		public static string Base64Encode(string plainText)
		{
			return CommonHelperLibrary.Utils.CryptoUtils.Base64Encode(plainText);
		}

		public static string HexEncode(byte[] bytes)
		{
			// Example: bytes 0x0A, 0xFF give "0A-FF", then "0AFF".
			return BitConverter.ToString(bytes).Replace("-", string.Empty);
		}

		public static Version GetVersionFromString(string version)
		{
			Version taiVersion = null;
			if (string.IsNullOrEmpty(version))
			{
				taiVersion = new Version();
			}
			else
			{
				taiVersion = new Version(version);
			}
			return taiVersion;
		}
	}
}
