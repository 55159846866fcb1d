using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TAInstaller.Util;
using Xunit;

// Tests share this machine's registry and the program's data folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs TAInstaller's Program.Main through the Launcher under Mono with the tests' own RSA key,
/// a manifest signed with it, and files served from 127.0.0.1. Job tests share one machine state
/// (registry, program data folder), so they run one at a time in this collection.
/// </summary>
[CollectionDefinition("Jobs", DisableParallelization = true)]
public sealed class JobHarness : IDisposable, ICollectionFixture<JobHarness>
{
	public readonly string PrivateKey;
	public readonly string PublicKey;
	public readonly string BaseUrl;
	public readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
	public readonly string DataFolder = Constants.TAINSTALLER_LOGFOLDER_TEMP;
	/// <summary>Served content by path ("/v2/versioncatalog.json"); a value may set headers first.</summary>
	public readonly ConcurrentDictionary<string, Func<HttpListenerResponse, byte[]>> Files = new ConcurrentDictionary<string, Func<HttpListenerResponse, byte[]>>();
	/// <summary>
	/// When set, called with each run's fresh working folder before the program starts: under Mono the
	/// Program Files folders are empty strings, so the program's paths below them resolve there.
	/// </summary>
	public Action<string> PrepareWorkFolder;
	/// <summary>The products that msi.dll's stand-in lists as installed, a line each: upgrade code, product code, version.</summary>
	public readonly string ProductsFile = Path.Combine(Path.GetTempPath(), "tai-msi-products.txt");
	private readonly HttpListener _server = new HttpListener();

	public JobHarness()
	{
		using (var rsa = new RSACryptoServiceProvider(1024))
		{
			PrivateKey = rsa.ToXmlString(true);
			PublicKey = rsa.ToXmlString(false);
		}
		var port = FreePort();
		BaseUrl = $"http://127.0.0.1:{port}";
		_server.Prefixes.Add(BaseUrl + "/");
		_server.Start();
		Task.Run(Serve);
	}

	public string Sign(string content) => new SignatureHelper(PrivateKey, PublicKey).SignString(content);

	/// <summary>Writes manifest.json beside TAInstaller.exe, signed with the tests' key (or not).</summary>
	public void WriteManifest(bool signed = true)
	{
		var manifest = new JObject
		{
			["ApplicationCode"] = "{5C1B8E0A-6F3D-4E21-9A77-0D1C2B3A4F50}",
			["ApplicationName"] = "Touchpoint Analytics Client",
			["CatalogFileFromArchive"] = BaseUrl + "/catalog",
			["InstallLocation"] = "[ProgramFiles64Folder]/IXVEVO/TAClient",
			["InstallProgramDataFolder"] = "[CommonApplicationData]/IXVEVO/TAClient",
			["LocalCatalogApplicationPath"] = "[CommonApplicationData]/IXVEVO/TAClient/catalog",
			["ApplicationExe"] = "TouchpointAnalyticsClient.exe",
			["InstallerLatestVersionUrl"] = BaseUrl + "/installer/TAInstaller.exe",
			["ConfigurationEnvironment"] = "test",
		}.ToString(Newtonsoft.Json.Formatting.None);
		File.WriteAllText(Path.Combine(BinFolder, Constants.MANIFEST_LOCAL_FILE_NAME), signed ? Sign(manifest) : manifest + "\r\nbm90IGEgc2lnbmF0dXJl");
	}

	/// <summary>
	/// Serves taiconfig.json (signed) where the program downloads it (beside InstallerLatestVersionUrl)
	/// and drops the cached copy in the data folder, so the next run loads this one; null stops serving it.
	/// </summary>
	public void ServeConfig(string config)
	{
		File.Delete(Path.Combine(DataFolder, "taiconfig.json"));
		if (config == null)
		{
			Files.TryRemove("/installer/taiconfig.json", out _);
			return;
		}
		var signed = System.Text.Encoding.UTF8.GetBytes(Sign(config));
		Files["/installer/taiconfig.json"] = response => signed;
	}

	/// <summary>Runs the launcher with the given switches; returns the exit code and the log lines it wrote.</summary>
	public (int ExitCode, string Log) Run(params string[] args)
	{
		var logFile = Path.Combine(DataFolder, "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
		long start = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
		var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tai-" + Guid.NewGuid().ToString("N")));
		PrepareWorkFolder?.Invoke(work.FullName);
		var info = new ProcessStartInfo("mono", $"\"{Path.Combine(BinFolder, "Launcher.exe")}\" \"{PublicKey}\" " + string.Join(" ", args))
		{
			UseShellExecute = false,
			WorkingDirectory = work.FullName,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		info.EnvironmentVariables["TAINSTALLER_MSI_PRODUCTS"] = ProductsFile;
		// stubs/msiexec.exe, the stand-in for Windows Installer's msiexec.
		info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(BinFolder, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
		using (var process = Process.Start(info))
		{
			var output = process.StandardOutput.ReadToEndAsync();
			var errors = process.StandardError.ReadToEndAsync();
			Assert.True(process.WaitForExit(300000), "TAInstaller did not finish");
			process.WaitForExit();
			work.Delete(true);
			using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Position = start;
				return (process.ExitCode, new StreamReader(stream).ReadToEnd() + output.Result + errors.Result);
			}
		}
	}

	public void Dispose()
	{
		_server.Close();
		File.Delete(Path.Combine(BinFolder, Constants.MANIFEST_LOCAL_FILE_NAME));
		File.Delete(ProductsFile);
		File.Delete(Path.Combine(DataFolder, "taiconfig.json"));
	}

	private static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private async Task Serve()
	{
		while (_server.IsListening)
		{
			HttpListenerContext context;
			try { context = await _server.GetContextAsync(); } catch (Exception) { return; }
			var response = context.Response;
			if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var file))
			{
				var body = file(response);
				response.ContentLength64 = body.Length;
				if (context.Request.HttpMethod != "HEAD")
				{
					response.OutputStream.Write(body, 0, body.Length);
				}
			}
			else
			{
				response.StatusCode = 404;
			}
			response.Close();
		}
	}
}
