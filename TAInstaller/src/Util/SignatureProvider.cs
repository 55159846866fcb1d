/*
 * Holds an RSA key pair in .NET XML key format, plus the content and Base64 signature to sign or
 * check. Callers set Content, and also Signature for checks, before calling a method. SignContent
 * and CheckSignature form a matching pair: both hash the UTF-16 bytes of Content with SHA-512.
 * CheckSignatureSHA256 hashes UTF-8 bytes with SHA-256 instead, so it doesn't accept signatures
 * produced by SignContent.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TAInstaller.Util
{
	/// <summary>
	/// Helper Class for signing
	/// </summary>
	public class SignatureProvider
	{
		public string PrivateKey { get; set; }
		public string PublicKey { get; set; }
		public string Content { get; set; }
		public string Signature { get; set; }

		public SignatureProvider()
		{
			PrivateKey = "";
			PublicKey = "";
		}

		public SignatureProvider(string privateKey, string publicKey)
		{
			PrivateKey = privateKey;
			PublicKey = publicKey;
		}

		public void LoadPrivateKey(string xmlFile)
		{
			PrivateKey = File.ReadAllText(xmlFile);
		}

		public void LoadPublicKey(string xmlFile)
		{
			PublicKey = File.ReadAllText(xmlFile);
		}

		public void SignContent()
		{
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				byte[] messageBytes = Encoding.Unicode.GetBytes(Content);
				// The XML must contain the private parameters, or SignData throws a
				// CryptographicException.
				rsa.FromXmlString(PrivateKey);
				rsa.ExportParameters(true);
				byte[] signatureBytes = rsa.SignData(messageBytes, new SHA512CryptoServiceProvider());
				Signature = Convert.ToBase64String(signatureBytes);
				
			}
		}

		public bool CheckSignatureSHA256()
		{
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{

				rsa.FromXmlString(this.PublicKey);
				rsa.ExportParameters(false);
				byte[] signature = Convert.FromBase64String(Signature);
				byte[] message = Encoding.UTF8.GetBytes(Content);
				return rsa.VerifyData(message, new SHA256CryptoServiceProvider(), signature);
				
			}
		}

		public bool CheckSignature()
		{
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{

				rsa.FromXmlString(PublicKey);
				rsa.ExportParameters(false);
				// Signature must be valid Base64, or FromBase64String throws FormatException
				// instead of the method returning false.
				byte[] signature = Convert.FromBase64String(Signature);
				byte[] message = Encoding.Unicode.GetBytes(Content);
				return rsa.VerifyData(message, new SHA512CryptoServiceProvider(), signature);
			}
		}
	}
}
