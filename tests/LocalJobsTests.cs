using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Threading;
using Microsoft.IdentityModel.Tokens;
using TAInstaller.Model;
using TAInstaller.Util;
using Xunit;

/// <summary>
/// The jobs that work on this machine's own state (uninstall, auto-update, running the client,
/// token hand-off, maintenance run), each from Program.Main through the launcher.
/// </summary>
[Collection("Jobs")]
public class LocalJobsTests
{
	private const string AppCode = "{5C1B8E0A-6F3D-4E21-9A77-0D1C2B3A4F50}";
	private readonly JobHarness _jobs;

	public LocalJobsTests(JobHarness jobs)
	{
		_jobs = jobs;
		_jobs.WriteManifest();
	}

	[Fact]
	public void UninstallRemovesOneOfTwoDeployersThenTheProduct()
	{
		// The client installed by MSI for the manifest's application code, its record under the product code.
		const string productCode = "{2D7E4B19-8C05-4F6A-B3D2-71E9A0C5F834}";
		File.WriteAllText(_jobs.ProductsFile, $"{AppCode} {productCode} 5.1.0.0\n");
		var app = new TAApplication(productCode);
		app.SetDeployers("TPM,HPSA");
		app.UpdateDeployerInWindowsRegistry32();
		try
		{
			Assert.Equal(0, _jobs.Run("--uninstall", "--deployer", "HPSA").ExitCode);
			Assert.Equal("TPM", TAApplication.GetMSIApplicationInstalled(productCode).Deployers);
			Assert.Contains(productCode, File.ReadAllText(_jobs.ProductsFile));

			var run = _jobs.Run("--uninstall", "--deployer", "TPM");
			Assert.Contains("Uninstalled TAC MSI successfully", run.Log);
			Assert.DoesNotContain(productCode, File.ReadAllText(_jobs.ProductsFile));
		}
		finally
		{
			File.Delete(_jobs.ProductsFile);
			app.RemoveFromWindowsRegistry32();
		}
	}

	[Fact]
	public void AutoUpdateEnabledThenDisabledLeavesTheFlagAtZero()
	{
		WithAppRecord("TPM", () =>
		{
			Assert.Equal(0, _jobs.Run("--enable-auto-update").ExitCode);
			Assert.Equal(1, AutoUpdateFlag());
			Assert.Equal(0, _jobs.Run("--disable-auto-update").ExitCode);
			Assert.Equal(0, AutoUpdateFlag());
		});
	}

	[Fact]
	public void RunRefusesAnUnsignedClient()
	{
		// An install of the client as exe: the TA uninstall key and, below Program Files (the working
		// folder under Mono), service and client exes that carry no signature.
		const string taCode = "{E5FB98E0-0784-44F0-8CEC-95CD4690C43F}";
		_jobs.PrepareWorkFolder = work =>
		{
			foreach (var exe in new[] { Path.Combine(work, @"IXVEVO\IXVEVO Touchpoint Analytics Client", Constants.SERVICE_FILE_NAME), Path.Combine(work, "HP", "HP Touchpoint Analytics Client", "TouchpointAnalyticsClient.exe") })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(exe));
				File.Copy(Path.Combine(_jobs.BinFolder, "Launcher.exe"), exe);
			}
		};
		RegistryUtils.UninstallRegistryKey.CreateSubKey(taCode).Dispose();
		try
		{
			var run = _jobs.Run("--run", "--forward", "--collect");
			Assert.Contains("carries no Authenticode signature", run.Log);
			Assert.Contains("Cannot run TAC", run.Log);
			Assert.DoesNotContain("Running application command", run.Log);
		}
		finally
		{
			_jobs.PrepareWorkFolder = null;
			RegistryUtils.UninstallRegistryKey.DeleteSubKeyTree(taCode, false);
		}
	}

	[Fact]
	public void TokenAloneIsHandedOnOnlyWhenWellFormed()
	{
		var signing = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jobs.PrivateKey)), SecurityAlgorithms.HmacSha256);
		var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("tests", claims: new[] { new Claim("tenant", "t1") }, signingCredentials: signing));
		var run = _jobs.Run("--jwebtoken", token);
		Assert.Equal(0, run.ExitCode);
		// Well formed: on to the sender's check (Windows gives its parent process), token kept out of the log.
		Assert.Contains("No Jwt Sender infomation found.", run.Log);
		Assert.DoesNotContain(token, run.Log);

		run = _jobs.Run("--jwebtoken", "not-a-token");
		Assert.Equal(0, run.ExitCode);
		Assert.Contains("No valid token passed.", run.Log);
	}

	[Fact]
	public void MaintenanceRunWritesThePolicyOutput()
	{
		// Without TM installed the run removes PelroraOutput.json again at its end: watch it being written.
		Directory.CreateDirectory(_jobs.DataFolder);
		using (var written = new ManualResetEventSlim())
		using (var watcher = new FileSystemWatcher(_jobs.DataFolder, "PelroraOutput.json"))
		{
			watcher.Created += (sender, e) => written.Set();
			watcher.EnableRaisingEvents = true;
			var run = _jobs.Run();
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("RingPolicy data saved", run.Log);
			Assert.True(written.Wait(5000), "PelroraOutput.json was not written");
		}
	}

	/// <summary>Writes the application's record with these deployers for the test and removes it after.</summary>
	private static void WithAppRecord(string deployers, Action test)
	{
		var app = new TAApplication(AppCode);
		app.SetDeployers(deployers);
		app.UpdateDeployerInWindowsRegistry();
		try
		{
			test();
		}
		finally
		{
			app.RemoveFromWindowsRegistry();
		}
	}

	private static int AutoUpdateFlag()
	{
		using (var key = RegistryUtils.UninstallRegistryKey.OpenSubKey(AppCode))
		{
			return (int)key.GetValue("AutoUpdate");
		}
	}
}
