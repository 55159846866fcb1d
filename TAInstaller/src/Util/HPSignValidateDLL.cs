using System;
using System.Runtime.InteropServices;
using System.IO;

namespace TAInstaller.Util
{
	/// <summary>
	/// The interface definition to be implemented
	/// by the unmanaged C++ DLL.
	/// </summary>
	public class HPSignValidateDLL
	{
		/// <summary>
		/// Container name sent with every handle request to the native library.
		/// </summary>
		private const string sContainer = "TAInstallerHPSignVerifying";

		/// <summary>
		/// Wrapper around the Win32 GetVerifySignHandle function.
		/// </summary>
		/// <param name="InstallerPath">Installer name</param>
		/// <param name="Container">container name</param>
		/// <returns>a pointer to a managed object.</returns>
		[DllImport("TMSignature.dll",CallingConvention=CallingConvention.Cdecl)]
		private static extern IntPtr GetVerifySignHandle(
			[MarshalAs(UnmanagedType.LPWStr)]string InstallerPath, [MarshalAs(UnmanagedType.LPWStr)]string Container);

		/// <summary>
		/// Wrapper around the Win32 VerifySignUsingHandle function.
		/// </summary>
		/// <param name="pClassNameObject"></param>
		/// <returns></returns>
		[DllImport("TMSignature.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool VerifySignUsingHandle(IntPtr pClassNameObject);

		/// <summary>
		/// Wrapper around the Win32 DisposeVerifySignHandle function.
		/// </summary>
		/// <param name="pClassNameObject"></param>
		[DllImport("TMSignature.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void DisposeVerifySignHandle(IntPtr pClassNameObject);
		
		/// <summary>
		/// Verifies through the native signature DLL that the installer exe is signed.
		/// The method returns true if the installer is signed, and false otherwise
		/// </summary>
		public static bool VerifyHPSigned()
		{
			
			// Returns true only when the native check reports valid; failures to load the native
			// DLL or its entry points are logged and rethrown.
			bool HPSigned = false;
			string installer = Path.Combine(Constants.DaaSSetupLocalPath, Constants.DaaSInstallerExeName);
			Log.Info("Verifying HPSign for " + Constants.DaaSInstallerExeName);
			// Starts as zero, so if GetVerifySignHandle throws, DisposeVerifySignHandle still
			// receives a zero handle and must tolerate it.
			IntPtr verifyHandle = new IntPtr();
			try
			{
				verifyHandle = GetVerifySignHandle(installer, sContainer);
				HPSigned = VerifySignUsingHandle(verifyHandle);
			}
			catch (Exception exception)
			{
				Log.Error("Exception verifying HPSign: " + exception.Message);
				throw exception;
			}
			finally
			{
				// Runs on failure too, so an exception is also logged as invalid.
				Log.Info("HPSign for " + Constants.DaaSInstallerExeName + ": " + (HPSigned ? " valid" : " invalid"));
				DisposeVerifySignHandle(verifyHandle);
			}
			return HPSigned;
		}
	}
}
