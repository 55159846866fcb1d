using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using TAInstaller.Model;
using Xunit;

[Collection("Jobs")]
public class StartTests
{
	private readonly JobHarness _jobs;

	public StartTests(JobHarness jobs) { _jobs = jobs; }

	[Fact]
	public void BadSwitchesFromTheBuiltExeExitWithInvalidArguments()
	{
		foreach (var args in new[] { "--install --uninstall", "--foo" })
		{
			var info = new ProcessStartInfo("mono", $"\"{Path.Combine(_jobs.BinFolder, "TAInstaller.exe")}\" {args}") { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
			using (var process = Process.Start(info))
			{
				process.WaitForExit();
				Assert.Equal(1, process.ExitCode);
			}
		}
	}

	[Fact]
	public void ListDeployersNeedsAManifestSignedWithTheInstallerKey()
	{
		var app = new TAApplication("{5C1B8E0A-6F3D-4E21-9A77-0D1C2B3A4F50}");
		app.SetDeployers("TPM,HPSA");
		app.UpdateDeployerInWindowsRegistry();
		try
		{
			_jobs.WriteManifest();
			var run = _jobs.Run("--list-deployers");
			Assert.Contains("Deployers: TPM,HPSA.", run.Log);
			Assert.Equal(0, run.ExitCode);

			_jobs.WriteManifest(signed: false);
			run = _jobs.Run("--list-deployers");
			Assert.Contains("Manifest signed error", run.Log);
			Assert.Equal(9, run.ExitCode);
		}
		finally
		{
			app.RemoveFromWindowsRegistry();
		}
	}
}
