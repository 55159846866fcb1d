/*
 * Declares the device-identity contract: provisioning checks, CSR creation, signing, certificate
 * storage and export, and key-container rotation.
 */
namespace PelroRa.IoT.Interface
{
	public interface IIoTDevice
	{
		bool IsProvisioned();

		string GetCSR();
		string SignString(string dataString);

		/// <summary>
		/// The default of true applies only to calls made through this interface, because the
		/// implementing class declares no default and its callers must pass the flag.
		/// </summary>
		void StoreCertificate(string certificate, bool isDeleteAllOld = true);
		string GetClientCertPEM();
		string GetCertificateId();
		string GetCommonNameFromCertificate();
		string GetClientPrivateKey();
		bool DeviceClenup();
		string CreatePublicKeyFromString(string publicKey);
		string CertIssueDate();
		string CreateAndGetCSR();
		bool IsActiveCertificate(string keyContainerName);

		void DeleteCertOnRotation();
		void DeleteKeyFromContainer();
		void SetKeyContainerName(string keyContainerName);
		string GetKeyContainerNameFromCertId(string certId);
	}
}
