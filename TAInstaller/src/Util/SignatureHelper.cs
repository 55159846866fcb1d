/*
 * Signs and verifies text and JSON with an RSA key pair held as strings, and builds a fresh
 * SignatureProvider for every call to do the cryptography. Signed text is the content, then a
 * CRLF, then the Base64 signature. Verification splits at the last CRLF, so the content may itself
 * contain CRLFs. JSON config files instead carry a "Signature" property computed over their
 * compact "Payload" property.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace TAInstaller.Util
{
	/// <summary>
	/// Helper Class for signing
	/// </summary>
	public class SignatureHelper
	{
		public string PrivateKey { get; set; }
		public string PublicKey { get; set; }

		public SignatureHelper(string privateKey, string publicKey)
		{
			PrivateKey = privateKey;
			PublicKey = publicKey;
		}

		public void SignTextFile(string sourceFilePath, string outputFilePath)
		{
			JObject sourceJson = JObject.Parse(File.ReadAllText(sourceFilePath));

			// Reserializing with Formatting.None compacts the JSON, so whitespace in the source
			// file never reaches the signed content. The output file holds the compact JSON, a
			// CRLF and the signature.
			string sourceContent = sourceJson.ToString(Formatting.None);
			string signedContent = SignString(sourceContent);

			File.WriteAllText(outputFilePath, signedContent);
		}


		public bool CheckSignedTextFile(string signedJsonFilePath)
		{

			return CheckSignedString(File.ReadAllText(signedJsonFilePath));
		}

		public string CreateJsonConfigSignature(string sourceFilePath)
		{
			SignatureProvider signatureProvider = new SignatureProvider(PrivateKey, PublicKey);
			// Only the Payload property is signed, in compact form. If Payload is missing, the
			// indexer returns null and the ToString call throws.
			var content = JObject.Parse(File.ReadAllText(sourceFilePath))["Payload"].ToString(Formatting.None);

			signatureProvider.Content = content;
			signatureProvider.SignContent();
			return signatureProvider.Signature;
		}

		public bool SignJsonConfigFile(string sourceFilePath, string outputFile)
		{
			string signature = CreateJsonConfigSignature(sourceFilePath);
			if (signature.Length == 0) {
				return false;
			}
			// The source is parsed again so the output keeps every original property plus
			// Signature, written indented by the default ToString.
			JObject configObject = JObject.Parse(File.ReadAllText(sourceFilePath));
			configObject["Signature"] = signature;
			File.WriteAllText(outputFile, configObject.ToString());
			return true;
		}
		public string SignString(string stringContent)
		{
			SignatureProvider signatureProvider = new SignatureProvider(PrivateKey, PublicKey);

			signatureProvider.Content = stringContent;
			signatureProvider.SignContent();
			StringBuilder returnStringContent = new StringBuilder(signatureProvider.Content);
			returnStringContent.Append("\r\n");
			returnStringContent.Append(signatureProvider.Signature);
			return returnStringContent.ToString();
		}

		public bool CheckSignedString(string signedString)
		{
			// Example: "{...}\r\nQUJD" gives signature "QUJD" and content "{...}". If there is no
			// CRLF, LastIndexOf returns -1 and Remove(-1) throws ArgumentOutOfRangeException.
			string signature = signedString.Substring(signedString.LastIndexOf("\r\n") + 2);
			string sourceContent = signedString.Remove(signedString.LastIndexOf("\r\n"));
			SignatureProvider signatureHelper = new SignatureProvider(PrivateKey, PublicKey)
			{
				Signature = signature,
				Content = sourceContent
			};
			return signatureHelper.CheckSignature();
		}

		public bool CheckSignedString(string str, string sign)
		{
			// This overload takes content and signature separately and checks SHA-256 over UTF-8
			// bytes, unlike the CRLF form, which checks SHA-512 over UTF-16 bytes.
			if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(sign))
				return false;
			var signatureHelper = new SignatureProvider(PrivateKey, PublicKey)
			{
				Signature = sign,
				Content = str
			};
			return signatureHelper.CheckSignatureSHA256();
		}

		public string RemoveSignature(string signedString)
		{
			// The content without its signature is returned only when it verifies; otherwise the
			// result is an empty string, which callers test for.
			if (CheckSignedString(signedString))
			{
				return signedString.Remove(signedString.LastIndexOf("\r\n"));
			}
			return "";
		}
	}
}
