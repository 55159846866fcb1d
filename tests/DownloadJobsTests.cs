using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using CommonHelperLibrary.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TAInstaller.Util;
using Xunit;

/// <summary>
/// The jobs that download, each from Program.Main through the launcher against files served from
/// 127.0.0.1: install and update of TA and TM with plugin package and external catalogs,
/// self-update, and the sync of external catalogs.
/// </summary>
[Collection("Jobs")]
public class DownloadJobsTests
{
	private const string RingPolicy = @"SOFTWARE\Policies\MellaDor\DorviLor\GPO\PelroRaVersionPolicy";
	private readonly JobHarness _jobs;

	public DownloadJobsTests(JobHarness jobs)
	{
		_jobs = jobs;
		_jobs.WriteManifest();
	}

	[Fact]
	public void InstallRefusesACatalogWithAWrongSignatureThenTakesTheCatalogVersionUpToTheMsiSignatureCheck()
	{
		ServeInstall(new JObject());
		var signed = _jobs.Sign(VersionCatalog());
		_jobs.Files["/catalog/v2/versioncatalog.json"] = response => Encoding.UTF8.GetBytes(signed.Replace("5.1.0.0", "5.2.0.0"));
		try
		{
			var run = _jobs.Run("--install", "--deployer", "TPM");
			Assert.Contains("InvalidPublicKeyException", run.Log);
			Assert.DoesNotContain("HPInsightsAnalytics.msi", run.Log);

			_jobs.Files["/catalog/v2/versioncatalog.json"] = response => Encoding.UTF8.GetBytes(signed);
			run = _jobs.Run("--install", "--deployer", "TPM");
			Assert.Contains("Catalog version 5.1.0.0 assigned", run.Log);
			Assert.Contains("TAC installation status :: ; 'HPInsightsAnalytics.msi' has invalid signature", run.Log);
			Assert.Contains("HPPelroRa.msi sign error", run.Log);
			Assert.Contains("TM installation status ::", run.Log);
		}
		finally
		{
			CleanUp();
		}
	}

	[Fact]
	public void TpmInstallReplacesAClientFileThatDiffersFromTheCatalogOfTheInstalledVersion()
	{
		// TA installed by MSI; the service path (and so the version) comes from WMI, which gives 0.0 here.
		const string installerKey = @"SOFTWARE\Policies\Velvito-Packard\HP Touchpoint Manager\Installer";
		File.WriteAllText(_jobs.ProductsFile, "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F} {7B0C2E55-1A9D-4C3E-8F64-2D5B9E0A1C77} 5.1.0.0\n");
		Registry.LocalMachine.CreateSubKey(installerKey).Dispose();
		var remediation = new JObject { ["minTACVersion"] = "0.0", ["supportedEntitlements"] = new JArray("*"), ["supportedTenants"] = new JArray("*"), ["supportedExtensions"] = new JArray(".dll") };
		ServeInstall(new JObject { ["TARemediateFiles"] = remediation });
		var client = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tai-client-" + Guid.NewGuid().ToString("N"))).FullName;
		var dataFolder = Directory.CreateDirectory(Path.Combine(Constants.APPLICATIONDATA, "IXVEVO", "TAClient")).FullName;
		File.WriteAllText(Path.Combine(dataFolder, "service_FATAL.err"), "crash");
		byte[] good = Encoding.UTF8.GetBytes("good"), served = Encoding.UTF8.GetBytes("served");
		File.WriteAllText(Path.Combine(client, "a.dll"), "corrupted");
		File.WriteAllBytes(Path.Combine(client, "b.dll"), good);
		JObject Entry(string name, byte[] content) => new JObject { ["Name"] = name, ["SourceLocation"] = _jobs.BaseUrl + "/files", ["Destination"] = client, ["Hashsha256"] = BitConverter.ToString(SHA256.Create().ComputeHash(content)).Replace("-", ""), ["ShouldRemediate"] = true };
		var catalog = new JObject { ["ApplicationVersion"] = "0.0", ["Files"] = new JArray(Entry("a.dll", served), Entry("b.dll", good), Entry("c.dll", served)) };
		_jobs.Files["/catalog/0.0/catalog.json"] = response => Encoding.UTF8.GetBytes(_jobs.Sign(catalog.ToString()));
		_jobs.Files["/files/a.dll.gz"] = response => Gzip(served);
		_jobs.Files["/files/b.dll.gz"] = response => Gzip(served);
		_jobs.Files["/files/c.dll.gz"] = response => Gzip(served);
		try
		{
			var run = _jobs.Run("--install", "--deployer", "TPM");
			Assert.Equal(served, File.ReadAllBytes(Path.Combine(client, "a.dll")));
			Assert.Equal(good, File.ReadAllBytes(Path.Combine(client, "b.dll")));
			Assert.Equal(served, File.ReadAllBytes(Path.Combine(client, "c.dll")));
			// Each download of the repair is closed, so the install's next request to that server gets through.
			Assert.Contains("Catalog version 5.1.0.0 assigned", run.Log);
			Assert.NotNull(RegistryUtils.ReadValue(Registry.LocalMachine, installerKey, "LastRemediateRun"));
		}
		finally
		{
			File.Delete(_jobs.ProductsFile);
			Registry.LocalMachine.DeleteSubKeyTree(installerKey, false);
			File.Delete(Path.Combine(Constants.APPLICATIONDATA, "HP", "TAInstaller", "catalog.json"));
			Directory.Delete(client, true);
			CleanUp();
		}
	}

	[Fact]
	public void TmOnlyAndTaOnlyUpdatesTouchOnlyTheirPart()
	{
		ServeInstall(new JObject());
		try
		{
			var run = _jobs.Run("--update-tm-only");
			Assert.Contains("HPPelroRa.msi sign error", run.Log);
			Assert.DoesNotContain("HPInsightsAnalytics.msi", run.Log);

			run = _jobs.Run("--update-ta-only", "--deployer", "HPSA");
			Assert.Contains("'HPInsightsAnalytics.msi' has invalid signature", run.Log);
			Assert.DoesNotContain("HPPelroRa.msi", run.Log);
		}
		finally
		{
			CleanUp();
		}
	}

	[Fact]
	public void InstallTakesThePluginRingAndFetchesAnExternalCatalogFileAndDeletesOneThatLeftIt()
	{
		// A ring policy with a plugin package version, the ring file naming the external catalog, and
		// the config header that the leaf pinset metadata of an earlier run left in the meta-store cache.
		var destination = Path.Combine(Path.GetTempPath(), "tai-catalog-" + Guid.NewGuid().ToString("N"));
		using (var policy = Registry.LocalMachine.CreateSubKey(RingPolicy))
		{
			policy.SetValue("IsVersionPolicy", 1);
			policy.SetValue("TAVersion", "5.1.0.0");
			policy.SetValue("TMVersion", "2.0.0.0");
			policy.SetValue("PluginPkgVersion", "1.0.0.0");
		}
		var library = new JObject { ["LibraryName"] = "DiagLib", ["SupportedEntitlement"] = "-", ["available"] = true, ["cleanup"] = true, ["Type"] = 0, ["Version"] = "1", ["MinimumTaVersion"] = "*" };
		ServeInstall(new JObject { ["RingForPlugins"] = new JObject { ["TaiPluginRingSupport"] = true }, ["ExternalAppSettings"] = new JObject { ["availableV2"] = true, ["EntitlementList"] = new JArray("a"), ["ExternalLibrariesV2"] = new JArray(library) } });
		var ring = new JObject { ["libraryName"] = "DiagLib", ["pluginPkgVersion"] = "1.0.0.0", ["CatalogURL"] = _jobs.BaseUrl + "/ext/DiagLib.json", ["Sha256Hash"] = "h" };
		_jobs.Files["/pp/1.0.0.0/ppv.json.gz"] = response => Gzip(Encoding.UTF8.GetBytes(_jobs.Sign(new JObject { ["pluginsRingList"] = new JArray(ring) }.ToString())));
		_jobs.Files["/installer/data.bin"] = response => Encoding.UTF8.GetBytes(_jobs.PublicKey);
		var a = Encoding.UTF8.GetBytes("a");
		// Two main files share the related file b.txt.
		JObject Map(string main) => new JObject { ["MainFileName"] = main, ["Whitelist"] = new JArray("1") };
		JObject Entry(string name) => new JObject { ["FileName"] = name, ["SourceLocation"] = _jobs.BaseUrl + "/ext", ["Destination"] = "", ["Hashsha256"] = BitConverter.ToString(SHA256.Create().ComputeHash(a)).Replace("-", "") };
		JObject Dependency(string main) => new JObject { ["MainFileName"] = main, ["RelatedFiles"] = new JArray("b.txt") };
		var condition = new JObject { ["Name"] = "Ring", ["Type"] = "registry", ["RegKeyPath"] = RingPolicy, ["RegKey"] = "IsVersionPolicy", ["Map"] = new JArray(Map("a.txt"), Map("c.txt")) };
		var catalog = new JObject
		{
			["Metadata"] = new JObject { ["ApplicationVersion"] = "1.0", ["CatalogDestinationBasePath"] = destination },
			["Files"] = new JArray(Entry("a.txt"), Entry("b.txt"), Entry("c.txt")),
			["Conditions"] = new JArray(condition),
			["Dependencies"] = new JArray(Dependency("a.txt"), Dependency("c.txt")),
		};
		_jobs.Files["/ext/DiagLib.json"] = response => Encoding.UTF8.GetBytes(_jobs.Sign(catalog.ToString()));
		foreach (var name in new[] { "a", "b", "c" })
		{
			_jobs.Files["/ext/" + name + ".txt.gz"] = response => Gzip(a);
		}
		var version = FileVersionInfo.GetVersionInfo(Path.Combine(_jobs.BinFolder, "TAInstaller.exe")).FileVersion;
		Cache(Path.Combine(Constants.PINSET_FOLDER, "leaf-pinset-header.cached"), new JObject { ["current-app-version"] = version, ["main-pinset-dt"] = DateTime.Now.Date.ToString(), ["x-amz-meta-taiconfig-headerinfo-v1"] = "1" });
		Directory.CreateDirectory(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib"));
		File.WriteAllText(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib", "old.txt"), "old");
		try
		{
			var run = _jobs.Run("--install", "--deployer", "HPSA");
			Assert.Contains("Total to be processed libraries: DiagLib", run.Log);
			Assert.Contains("Number of files to Process is: #3 ", run.Log);
			Assert.Equal(a, File.ReadAllBytes(Assert.Single(Directory.GetFiles(destination, "a.txt", SearchOption.AllDirectories))));
			Assert.False(File.Exists(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib", "old.txt")));
		}
		finally
		{
			Registry.LocalMachine.DeleteSubKeyTree(RingPolicy, false);
			CleanUp(destination);
		}
	}

	[Fact]
	public void SelfUpdateDoesNothingWithoutANewerVersionAndRefusesAnUnsignedOne()
	{
		var version = "0.0.0.1";
		var installer = Path.Combine(_jobs.BinFolder, "TAInstaller.exe");
		var running = File.ReadAllBytes(installer);
		var cache = Path.Combine(_jobs.DataFolder, "selfupdate.cache");
		_jobs.Files["/installer/TAInstaller.exe"] = response => { response.Headers.Add("x-amz-meta-version", version); return new byte[0]; };
		_jobs.Files["/installer/TAInstaller.exe.gz"] = response => Gzip(File.ReadAllBytes(Path.Combine(_jobs.BinFolder, "Launcher.exe")));
		try
		{
			File.Delete(cache);
			var run = _jobs.Run();
			Assert.Contains("TAInstaller is already updated.", run.Log);
			Assert.DoesNotContain("Downloading new TAInstaller version", run.Log);

			version = "9.9.9.9";
			File.Delete(cache);
			run = _jobs.Run();
			Assert.Contains("A new TAInstaller version was found. New version is 9.9.9.9.", run.Log);
			Assert.Contains("TAInstaller downloaded is not signed by IXVEVO", run.Log);
			Assert.Equal(running, File.ReadAllBytes(installer));
		}
		finally
		{
			CleanUp();
		}
	}

	[Fact]
	public void SyncCcdOnlyCopiesTheCachedCatalogFilesToTheClient()
	{
		// What an earlier run left: the cached taiconfig with one external library, its cached
		// catalog and the file downloaded for it.
		var destination = Path.Combine(Path.GetTempPath(), "tai-catalog-" + Guid.NewGuid().ToString("N"));
		var library = new JObject { ["LibraryName"] = "DiagLib", ["available"] = true, ["Type"] = 0, ["Version"] = "1", ["MinimumTaVersion"] = "*", ["CatalogURL"] = _jobs.BaseUrl + "/ext/DiagLib.json" };
		var config = new JObject { ["FusionNullDriver"] = new JObject(), ["ExternalAppSettings"] = new JObject { ["availableV2"] = true, ["ExternalLibrariesV2"] = new JArray(library) } };
		var catalog = new JObject { ["Metadata"] = new JObject { ["ApplicationVersion"] = "1.0", ["CatalogDestinationBasePath"] = destination }, ["Files"] = new JArray(new JObject { ["FileName"] = "a.txt" }), ["Dependencies"] = new JArray() };
		Cache(Path.Combine(_jobs.DataFolder, "taiconfig.json"), new JObject { ["config"] = config, ["hash"] = "h" });
		Cache(Path.Combine(Constants.CATALOG_BASE_PATH, "DiagLib.json"), new JObject { ["content"] = catalog.ToString(), ["hash"] = "h" });
		Directory.CreateDirectory(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib"));
		File.WriteAllText(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib", "a.txt"), "a");
		try
		{
			var run = _jobs.Run("--sync-ccd-only");
			Assert.Equal(0, run.ExitCode);
			var copied = Directory.GetFiles(destination, "a.txt", SearchOption.AllDirectories);
			Assert.Equal(Path.Combine(destination, "1.0"), Path.GetDirectoryName(Path.GetDirectoryName(Assert.Single(copied))));
			Assert.StartsWith("1.0", RegistryUtils.ReadValue(Registry.LocalMachine, Constants.HP_PelroRaUpdater_REG_PATH, Path.GetFileName(destination)));

			// A non-deletable library syncs into its existing destination; a folder that is new in
			// the cache comes with its own folders.
			library["Type"] = 1;
			Cache(Path.Combine(_jobs.DataFolder, "taiconfig.json"), new JObject { ["config"] = config, ["hash"] = "h" });
			Directory.CreateDirectory(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib", "sub", "deep"));
			File.WriteAllText(Path.Combine(Constants.CATALOG_Temp_PATH, "DiagLib", "sub", "deep", "b.txt"), "b");
			Assert.Equal(0, _jobs.Run("--sync-ccd-only").ExitCode);
			Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "sub", "deep", "b.txt")));
		}
		finally
		{
			CleanUp(destination);
		}
	}

	/// <summary>
	/// Serves what an install downloads: the signed taiconfig (what every run needs, plus config), the
	/// signed version catalog, and TA and TM packages of its latest versions that carry no signature.
	/// </summary>
	private void ServeInstall(JObject config)
	{
		config["FusionNullDriver"] = new JObject();
		_jobs.ServeConfig(config.ToString(Formatting.None));
		var catalog = Encoding.UTF8.GetBytes(_jobs.Sign(VersionCatalog()));
		var package = Encoding.UTF8.GetBytes("not a signed package");
		_jobs.Files["/catalog/v2/versioncatalog.json"] = response => catalog;
		_jobs.Files["/ta/Archive/5.1.0.0/HPInsightsAnalytics.msi/5.1.0.0/HPInsightsAnalytics.msi.gz"] = response => Gzip(package);
		_jobs.Files["/tm/2.0.0.0/HPPelroRa.msi"] = response => package;
	}

	/// <summary>The version catalog: TA 5.0.0.0 and latest 5.1.0.0, TM 2.0.0.0, plugin package 1.0.0.0.</summary>
	private string VersionCatalog()
	{
		JObject Entry(string app, string version) => new JObject { ["AppName"] = app, ["AppVersion"] = version, ["ReleaseType"] = "Regular", ["ReleaseDate"] = "20260101", ["ExpiryDate"] = "-", ["IsMSISupported"] = true };
		return new JObject
		{
			["TAClientLatestVersion"] = "5.1.0.0",
			["TAClientMsiDownloadUrl"] = _jobs.BaseUrl + "/ta",
			["TMClientLatestVersion"] = "2.0.0.0",
			["TMClientDownloadUrl"] = _jobs.BaseUrl + "/tm",
			["PluginPackageLatestVersion"] = "1.0.0.0",
			["PluginPackageDownloadUrl"] = _jobs.BaseUrl + "/pp",
			["VersionCatalogs"] = new JArray(Entry("TA-Client", "5.0.0.0"), Entry("TA-Client", "5.1.0.0"), Entry("TM-Client", "2.0.0.0"), Entry("Plugin-Package", "1.0.0.0")),
		}.ToString(Formatting.None);
	}

	/// <summary>Removes what these runs leave: served files, caches and downloads, the catalog registry.</summary>
	private void CleanUp(string destination = null)
	{
		_jobs.Files.Clear();
		_jobs.ServeConfig(null);
		Registry.LocalMachine.DeleteSubKeyTree(Constants.HP_PelroRaUpdater_REG_PATH, false);
		foreach (var file in new[] { "selfupdate.cache", "TAInstaller.exe", "versioncatalog.json", "ppv.json", "TAIProxyOutput.json", "PluginPkgVerNonVerOutput.cache", @"CertConfig/leaf-pinset-header.cached", @"CertConfig/taiconfig-header-hash.cached" })
		{
			File.Delete(Path.Combine(_jobs.DataFolder, file));
		}
		foreach (var folder in new[] { Constants.CATALOG_BASE_PATH, Constants.CATALOG_Temp_PATH, Path.GetDirectoryName(Constants.CATALOG_UPDATES_DIR), Path.GetDirectoryName(Constants.DATA_BIN_PATH), Path.Combine(_jobs.DataFolder, "HPInsights.msi_2.0.0.0"), Path.Combine(Constants.APPLICATIONDATA, "IXVEVO", "TAClient"), destination })
		{
			if (folder != null && Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}
		}
	}

	/// <summary>Writes a cache file as the program does: encrypted JSON.</summary>
	private static void Cache(string path, JObject content)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, CryptoUtils.EncryptString(content.ToString()));
	}

	private static byte[] Gzip(byte[] data)
	{
		using (var output = new MemoryStream())
		{
			using (var gzip = new GZipStream(output, CompressionMode.Compress))
			{
				gzip.Write(data, 0, data.Length);
			}
			return output.ToArray();
		}
	}
}
