using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using PelroRa.IoT.Data;
using PelroRa.IoT.Helpers;
using PelroRa.IoT.Interface;

namespace PelroRa.IoT.AwsIot
{
	public class AwsIotDevice : IIoTDevice
	{
		public AwsDeviceConfig AWSDeviceConfig { get; set; }

		public IoTEndpoints IoTEndpoints { get; private set; }

		public string Name { get; private set; }

		// Contructor for AWS IoT
		public AwsIotDevice(string thingName, string certContainerName, string keyContainerName)
		{
			Name = thingName;
			AWSDeviceConfig = new AwsDeviceConfig();
			AWSDeviceConfig.CertContainerName = certContainerName;
			AWSDeviceConfig.KeyContainerName = keyContainerName;
			// Enabled on every construction and never turned back off; the flag is process-wide,
			// so it affects all HTTP parsing in the process, not just this device.
			ToggleAllowUnsafeHeaderParsing(true);
		}

		/// <summary>
		/// Checks whether the device has already been provisioned.
		/// </summary>
		/// <returns>True if provisioned, False if not</returns>
		public bool IsProvisioned()
		{
			return CertificateHelper.GetCert(AWSDeviceConfig.CertContainerName, Name, AWSDeviceConfig.KeyContainerName) != null;
		}

		/// <summary>
		/// Creates the CSR for the device.
		/// </summary>
		/// <returns>The CSR as a base64 encoded string</returns>
		public string GetCSR()
		{
			string csr = string.Empty;
			string certPem = string.Empty;
			try
			{
				certPem = GetClientCertPEM();
				// Both tests reduce to an empty check. A non-empty PEM means a certificate with a
				// private key exists, so a CSR is built from the existing key.
				if (!(string.IsNullOrEmpty(certPem) || certPem.Length <= 0))
				{
					csr = CertificateHelper.GetCSR(AWSDeviceConfig.KeyContainerName, Name);
					return Convert.ToBase64String(Encoding.UTF8.GetBytes(csr));
				}
			}
			catch (Exception)
			{
			}

			csr = CertificateHelper.CreateAndGetCSR(AWSDeviceConfig.KeyContainerName, AWSDeviceConfig.CertContainerName, Name);
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(csr));
		}

		public string SignString(string dataString)
		{
			return CertificateHelper.SignString(dataString, AWSDeviceConfig.KeyContainerName);
		}

		/// <summary>
		/// Cleanup the certificate and key files created for the device.
		/// </summary>
		/// <returns>True or False</returns>
		public bool DeviceClenup()
		{
			if (!IsProvisioned())
				return false;

			CertificateHelper.DeleteCerts(AWSDeviceConfig.CertContainerName);
			CertificateHelper.DeleteKeyFromContainer(AWSDeviceConfig.KeyContainerName);
			return true;
		}

		public string GetClientCertPEM()
		{
			X509Certificate2 cert = CertificateHelper.GetCertsWithPrivateKey(AWSDeviceConfig.CertContainerName, AWSDeviceConfig.KeyContainerName, Name);

			if (cert == null)
				return string.Empty;

			return CertificateHelper.ExportToPEM(cert);
		}

		public string GetCertificateId()
		{
			X509Certificate2 cert = CertificateHelper.GetCert(AWSDeviceConfig.CertContainerName, Name, AWSDeviceConfig.KeyContainerName);
			if (cert == null)
				return string.Empty;

			string certId = string.Empty;
			using (SHA256 hash256 = SHA256.Create())
			{
				// SHA-256 of the DER bytes gives 32 bytes, which BitConverter renders as 64 hex
				// digits in pairs joined by dashes, such as "AB-01-..".
				certId = BitConverter.ToString(hash256.ComputeHash(cert.RawData));
			}

			// After removing the dashes and lower-casing, the ID is 64 lowercase hex characters,
			// such as "ab01..".
			certId = certId.Replace("-", "");
			certId = certId.ToLower();
			return certId;
		}

		public string GetCommonNameFromCertificate()
		{
			X509Certificate2 cert = CertificateHelper.GetCert(AWSDeviceConfig.CertContainerName, Name, AWSDeviceConfig.KeyContainerName);
			if (cert == null)
				return string.Empty;

			// Splitting on commas breaks when a subject value contains a quoted comma; the first
			// CN= part wins and its value is returned without the prefix.
			var split = cert.Subject.Split(',');
			foreach (var item in split)
			{
				if (item.Trim().StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
				{
					return item.Trim().Substring(3);
				}
			}
			return string.Empty;
		}

		public string GetClientPrivateKey()
		{
			return CertificateHelper.ExportPrivateKey(AWSDeviceConfig.KeyContainerName);
		}

		/// <summary>
		/// Stores the given certificate (PEM or base64 encoded PEM) together with the device's private key.
		/// </summary>
		/// <param name="certificate"></param>
		/// <param name="isDeleteAllOld"></param>
		public void StoreCertificate(string certificate, bool isDeleteAllOld)
		{
			string certificateString = certificate;
			// A plain PEM contains newlines and spaces, which IsBase64 rejects, so only a
			// single-line base64-wrapped PEM is decoded here.
			if (IsBase64(certificate))
			{
				Byte[] data = Convert.FromBase64String(certificate);
				certificateString = Encoding.UTF8.GetString(data);
			}

			var certPublicKey = CertificateHelper.CreateCertFromString(certificateString);
			// The issued certificate carries only the public key; the key in the current container
			// is attached before storing, so the container must hold the key that made the CSR.
			certPublicKey.PrivateKey = CertificateHelper.GetKeyFromContainer(AWSDeviceConfig.KeyContainerName);
			CertificateHelper.StoreCert(certPublicKey, AWSDeviceConfig.CertContainerName, isDeleteAllOld);
		}

		/// <summary>
		/// Checks whether the given string is a valid base64 encoded string
		/// </summary>
		/// <param name="base64String"></param>
		/// <returns>True if base64, False if not</returns>
		public bool IsBase64(string base64String)
		{
			// Length must be a multiple of 4, and any whitespace means false before decoding is
			// tried. An empty or null string is never base64.
			if (string.IsNullOrEmpty(base64String) || base64String.Length % 4 != 0
					   || base64String.Contains(" ") || base64String.Contains("\t") || base64String.Contains("\r") || base64String.Contains("\n"))
				return false;

			try
			{
				Convert.FromBase64String(base64String);
				return true;
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Converts the given public Key (plain or base64 encoded) into OpenSSL(PEM) format
		/// </summary>
		/// <param name="publicKey"></param>
		public string CreatePublicKeyFromString(string publicKey)
		{
			string publicKeyString = publicKey;
			if (IsBase64(publicKey))
			{
				Byte[] data = Convert.FromBase64String(publicKey);
				publicKeyString = Encoding.UTF8.GetString(data);
			}
			// Tabs and line breaks are removed before the string is passed on; spaces are kept.
			return CertificateHelper.CreatePublicKeyFromString(Regex.Replace(publicKeyString, @"\t|\n|\r", ""));
		}

		/// <summary>
		/// Allow UnSafe Header Parsing
		/// </summary>
		/// <param name="enable"></param>
		private static bool ToggleAllowUnsafeHeaderParsing(bool enable)
		{
			//Get the assembly that contains the internal class
			Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
			if (aNetAssembly != null)
			{
				//Use the assembly in order to get the internal type for the internal class
				Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
				if (aSettingsType != null)
				{
					//Use the internal static property to get an instance of the internal settings class.
					//If the static instance isn't created allready the property will create it for us.
					object anInstance = aSettingsType.InvokeMember("Section",
						BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
					if (anInstance != null)
					{
						//Locate the private bool field that tells the framework is unsafe header parsing should be allowed or not
						FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
						if (aUseUnsafeHeaderParsing != null)
						{
							aUseUnsafeHeaderParsing.SetValue(anInstance, enable);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Is success statuscode
		/// </summary>
		/// <param name="httpStatusCode"></param>
		private bool IsSuccessStatusCode(HttpStatusCode httpStatusCode)
		{
			// Inclusive range: 200 and 299 count as success, 300 does not.
			return ((int)httpStatusCode >= 200) && ((int)httpStatusCode <= 299);
		}

		// Check When Certificate is Issued
		public string CertIssueDate()
		{
			try
			{
				// A missing certificate causes a null dereference, which is caught and turned into
				// an empty string.
				DateTime CertIssueDateTime = CertificateHelper.GetCert(AWSDeviceConfig.CertContainerName, Name, AWSDeviceConfig.KeyContainerName).NotBefore;

				// NotBefore is formatted without any time zone or offset.
				return CertIssueDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
			}
			catch (Exception)
			{
				return "";
			}
		}

		// Creates CSR when A Certificate Link is close to expiry
		public string CreateAndGetCSR()
		{
			string csr = string.Empty;
			try
			{
				// Every failure collapses to an empty string, so callers cannot tell why no CSR
				// was produced.
				csr = CertificateHelper.CertRotationCSR(AWSDeviceConfig.KeyContainerName, AWSDeviceConfig.CertContainerName, Name);
				return Convert.ToBase64String(Encoding.UTF8.GetBytes(csr));
			}
			catch (Exception)
			{
				return "";
			}
		}

		public bool IsActiveCertificate(string keyContainerName)
		{
			try
			{
				return CertificateHelper.GetValidKeyContainer(AWSDeviceConfig.CertContainerName, Name, keyContainerName);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void DeleteCertOnRotation()
		{
			try
			{
				CertificateHelper.DeleteCertOnRotation(AWSDeviceConfig.CertContainerName, AWSDeviceConfig.KeyContainerName);
			}
			catch (Exception)
			{
			}
		}

		public void DeleteKeyFromContainer()
		{
			try
			{
				CertificateHelper.DeleteKeyFromContainer(AWSDeviceConfig.KeyContainerName);
			}
			catch (Exception)
			{
			}
		}

		public void SetKeyContainerName(string keyContainerName)
		{
			try
			{
				// Only the name is switched; no key is created or checked, so later signing and
				// storing use whatever this container holds.
				AWSDeviceConfig.KeyContainerName = keyContainerName;
			}
			catch (Exception)
			{
			}
		}

		public string GetKeyContainerNameFromCertId(string certId)
		{
			try
			{
				return CertificateHelper.GetKeyContainerNameFromCertId(AWSDeviceConfig.CertContainerName, Name, certId);
			}
			catch (Exception)
			{
				return "";
			}
		}
	}
}
