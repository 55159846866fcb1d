using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using TAInstaller.Enums;
using TAInstaller.Model;
using TAInstaller.Ring;
using TAInstaller.Util;
using Xunit;

public class CoreHelpersTests
{
    // A throw-away test key (512-bit RSA, self-signed "CN=Test Signer"), made for these tests only.
    private static readonly X509Certificate2 TestSigner = new X509Certificate2(Convert.FromBase64String(
        "MIIEIQIBAzCCA+sGCSqGSIb3DQEHAaCCA9wEggPYMIID1DCCAfQGCSqGSIb3DQEHAaCCAeUEggHhMIIB3TCCAdkGCyqGSIb3DQEMCgEDoIIBoTCCAZ0GCiqGSIb3DQEJFgGgggGNBIIBiTCCAYUwggEvoAMCAQICFFGAqoqGPqRbhWx5cstNzoXmBBxUMA0GCSqGSIb3DQEBCwUAMBYxFDASBgNVBAMMC1Rlc3QgU2lnbmVyMCAXDTI2MTIxMzEwMTYxOVoYDzIxMjYxMTE5MTAxNjE5WjAWMRQwEgYDVQQDDAtUZXN0IFNpZ25lcjBcMA0GCSqGSIb3DQEBAQUAA0sAMEgCQQCy7OjKB61a5chvT/XRgF/GQy2SCenuXio0K7EI29ItXzjQKH2DTd82o/rT4ee/s7DGFguV8y3ZWqKTXmK7l423AgMBAAGjUzBRMB0GA1UdDgQWBBSN54wyj9/rYGZrakFgmLzQHjKODjAfBgNVHSMEGDAWgBSN54wyj9/rYGZrakFgmLzQHjKODjAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA0EAVuRwjBl1NgM8ejO9YoThfsppqk4c4ChHJtv1Abq8ewX6QP2tP4TldV+TfK7kmMnQmuM/0BRESNZD2C05c2CbuTElMCMGCSqGSIb3DQEJFTEWBBQ6w2gVjYgGst3dnMD/ZUH+aOEdTzCCAdgGCSqGSIb3DQEHAaCCAckEggHFMIIBwTCCAb0GCyqGSIb3DQEMCgECoIIBhTCCAYEwGwYKKoZIhvcNAQwBAzANBAgLPW9+K4P1swIBAQSCAWBfwYMFAr0zYSmbNDOXkVAgB0z0tSswhtK4dbbx/+RlG2CU4fqovmR69p3RbQhGu9otgqoX4f42FjLM1nc56PYF1l3jkc2s8ga2mFt+R7moByvqhinJpfA/FUben+C0zL0jXiPbZlzkavtH4mvLpng6+Jmuciwe1mFA6bzz03GQN5yMul6zyhpqoM8dRUSozUQU4ITunLMpjxiFNGVbz+ZTdhvHClAZbsJUgV9OX/pB/tzufgqFXkQQkHZZJAATOZ+2J5RjWEniOcWWD/2G9aQbC/DtWGBIwMTpIiiLsZEOrXUtGi03usnJmCXHmn5q6SbvXPIp/bNQODjHxHkJ/wE0XNmRuu+DPVlTV5ltZgiz75mLgMTrxL9SqWh1g42vBK2zGK0NVNRFGwMsND8ADc7uC6ai9F2VvK5HlijoQLisCMwisCWxODqAcP+3UtizFlYOqgIohVDHgT3YfOvyaqM6MSUwIwYJKoZIhvcNAQkVMRYEFDrDaBWNiAay3d2cwP9lQf5o4R1PMC0wITAJBgUrDgMCGgUABBTGl2lqRaJq7Bv0vp3Iq8VXgUoqyAQIoivIxUgOWo0="), "");

    [Fact]
    public void RegistryUtils_WritesReadsAndDeletes()
    {
        const string path = @"SOFTWARE\CoreHelpersTests";
        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path))
            {
                RegistryUtils.WriteValue(key, "Value", RegistryValueKind.String, "data");
            }
            Assert.Equal("data", RegistryUtils.ReadValue(Registry.LocalMachine, path, "Value"));
            Assert.Equal(0, RegistryUtils.ReadValue<int>(RegistryHive.LocalMachine, path, "Missing"));
            RegistryUtils.DeleteRegValue(path, "Value");
            Assert.Null(RegistryUtils.ReadValue(Registry.LocalMachine, path, "Value"));
            RegistryUtils.DeleteRegSubKey("SOFTWARE", "CoreHelpersTests");
            Assert.Null(Registry.LocalMachine.OpenSubKey(path));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }

    [Fact]
    public void TAApplication_PersistsDeployers()
    {
        const string code = "{C0DE0000-0000-0000-0000-000000000004}";
        var path = Constants.UNINSTALL_REG_PATH + @"\" + code;
        try
        {
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(path).Dispose();
            var app = TAApplication.GetApplicationInstalled(code);
            app.AddDeployer("TPM");
            app.AddDeployer("HPSA");
            app.UpdateDeployerInWindowsRegistry();
            app = TAApplication.GetApplicationInstalled(code);
            Assert.Equal("TPM,HPSA", app.Deployers);
            Assert.False(app.HasUniqueDeployer("HPSA"));
            app.RemoveDeployer("TPM");
            app.UpdateDeployerInWindowsRegistry();
            Assert.True(TAApplication.GetApplicationInstalled(code).HasUniqueDeployer("HPSA"));
            Assert.True(app.RemoveFromWindowsRegistry());
            Assert.Null(TAApplication.GetApplicationInstalled(code));
        }
        finally
        {
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(path, false);
        }
    }

    [Fact]
    public void VerifyFileSignature_AcceptsOnlyTheExpectedSigner()
    {
        var file = new FileInfo(Path.GetTempFileName());
        try
        {
            File.Copy(typeof(CoreHelpersTests).Assembly.Location, file.FullName, true);
            string expected = Convert.ToBase64String(SHA512.Create().ComputeHash(TestSigner.GetPublicKey()));
            Assert.False(SecurityUtils.VerifyFileSignature(file, expected));
            Sign(file.FullName, TestSigner);
            Assert.True(SecurityUtils.VerifyFileSignature(file, expected));
            Assert.False(SecurityUtils.VerifyFileSignature(file, Convert.ToBase64String(SHA512.Create().ComputeHash(new byte[1]))));
        }
        finally
        {
            file.Delete();
        }
    }

    [Fact]
    public void TaPackageName_ComparesVersionsByNumberWithTheCutOff()
    {
        Assert.Equal("HPTouchpointAnalyticsClient.msi", Constants.GetTaMsiInstallerName("4.2.999.0"));
        Assert.Equal("HPInsightsAnalytics.msi", Constants.GetTaMsiInstallerName("10.0.0.0"));
    }

    [Fact]
    public void PolicyOutputHash_DropsARepeatedPluginPackageNonRingInitiatedEvent()
    {
        var cache = Path.Combine(Constants.TAINSTALLER_LOGFOLDER_TEMP, "PelroraHashContent.json");
        var output = RingPolicyOutput.Getinstance();
        var result = ApplicationInstallResult.GetPluginPkgPolicyActionAppInstance();
        result.Policy = PolicyEnum.VersionNonRing;
        result.Action = ActionEnum.Initiated;
        try
        {
            File.Delete(cache);
            for (int run = 1; run <= 2; run++)
            {
                output.appInfo = new List<ApplicationInstallResult> { result };
                new ProxyResultHelper().VerifyPelroRaDataHash(ref output, false);
            }
            Assert.Empty(output.appInfo);
        }
        finally
        {
            output.appInfo = null;
            File.Delete(cache);
        }
    }

    [Fact]
    public void PelroRaUrl_TakesTheMasterChannelForAPentestServer()
    {
        const string agent = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";
        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(agent))
            {
                key.SetValue("Server", "https://uspentestms.daas.example/");
            }
            Assert.EndsWith("/master/microsoft/tm-client/", UpgradeHelper.GeneratePelroRaURL());
        }
        finally
        {
            RegistryUtils.DeleteRegValue(agent, "Server");
        }
    }

    [Fact]
    public void Log_FileListenerReceivesLines()
    {
        var path = Path.GetTempFileName();
        try
        {
            Log.AddFileListener(path);
            Log.Info("hello {0}", 42);
            Log.Warning("failed", new InvalidOperationException("boom"));
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                var text = reader.ReadToEnd();
                Assert.Contains("[INFO] hello 42", text);
                Assert.Contains("[WARNING] failed System.InvalidOperationException: boom", text);
            }
        }
        finally
        {
            Trace.Listeners[path]?.Dispose();
            Trace.Listeners.Remove(path);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Appends an Authenticode signature (SHA-256 image digest, SignedCms by cert) to a PE file.
    /// </summary>
    private static void Sign(string path, X509Certificate2 cert)
    {
        var image = File.ReadAllBytes(path);
        Array.Resize(ref image, (image.Length + 7) / 8 * 8);
        int optionalHeader = BitConverter.ToInt32(image, 0x3C) + 24;
        int securityEntry = optionalHeader + (BitConverter.ToUInt16(image, optionalHeader) == 0x20B ? 112 : 96) + 32;
        var hashed = image.Take(optionalHeader + 64).Concat(image.Skip(optionalHeader + 68).Take(securityEntry - optionalHeader - 68)).Concat(image.Skip(securityEntry + 8));
        var digest = SHA256.Create().ComputeHash(hashed.ToArray());
        var content = Der(0x30, Der(0x30, Der(6, new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 2, 1, 0x0F })),
            Der(0x30, Der(0x30, Der(6, new byte[] { 0x60, 0x86, 0x48, 1, 0x65, 3, 4, 2, 1 }), new byte[] { 5, 0 }), Der(4, digest)));
        var signedCms = new SignedCms(new ContentInfo(new Oid("1.3.6.1.4.1.311.2.1.4"), content));
        signedCms.ComputeSignature(new CmsSigner(cert));
        var signature = signedCms.Encode();
        int tableSize = (signature.Length + 8 + 7) / 8 * 8;
        var table = BitConverter.GetBytes(signature.Length + 8).Concat(new byte[] { 0, 2, 2, 0 }).Concat(signature).Concat(new byte[tableSize - signature.Length - 8]);
        BitConverter.GetBytes(image.Length).CopyTo(image, securityEntry);
        BitConverter.GetBytes(tableSize).CopyTo(image, securityEntry + 4);
        File.WriteAllBytes(path, image.Concat(table).ToArray());
    }

    private static byte[] Der(byte tag, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        return new[] { tag, (byte)body.Length }.Concat(body).ToArray();
    }
}
