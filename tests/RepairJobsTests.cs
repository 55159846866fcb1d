using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TAInstaller.Util;
using Xunit;

[Collection("Jobs")]
public class RepairJobsTests
{
	private const string Key = @"SOFTWARE\RepairJobsTests";
	private readonly JobHarness _jobs;

	public RepairJobsTests(JobHarness jobs) { _jobs = jobs; }

	[Fact]
	public void RepairBeforeEnrollRunsTheConfiguredTasksAndSkipsOneWithBadParameters()
	{
		var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "repair-" + Guid.NewGuid().ToString("N"))).FullName;
		string In(string name) => Path.Combine(dir, name);
		foreach (var file in new[] { "del.txt", "old.txt", "deldir/x.txt", "olddir/x.txt", "logs/a.log", "logs/b.txt" })
		{
			Directory.CreateDirectory(Path.GetDirectoryName(In(file)));
			File.WriteAllText(In(file), file);
		}
		using (var key = Registry.LocalMachine.CreateSubKey(Key))
		{
			key.SetValue("Stale", "x");
			key.CreateSubKey("Broken").Dispose();
		}
		var tasks = new JArray(
			Task("DeleteFile"),
			Task("RemoveRegistryValue", Key, "Stale"),
			Task("RemoveRegistrySubkey", Key, "Broken"),
			Task("CreateOrUpdateRegistry", Key, "Fixed", "DWord", "7"),
			Task("DeleteFile", In("del.txt")),
			Task("RenameFile", In("old.txt"), "new.txt"),
			Task("DeleteFolder", In("deldir")),
			Task("RenameFolder", In("olddir"), "newdir"),
			Task("CollectLogs", In("logs"), "*.log", In("collected")));
		try
		{
			_jobs.WriteManifest();
			// A served taiconfig always carries FusionNullDriver: InfUtils reads it without a null check.
			_jobs.ServeConfig(new JObject { ["FusionNullDriver"] = new JObject(), ["repairCondition"] = new JObject { ["tasks"] = tasks } }.ToString());
			var run = _jobs.Run("--repair-before-enroll", "--skip");

			Assert.Contains("Called from repair task. Perform repair tasks", run.Log);
			Assert.Contains("Repair task DeleteFile skipped. Reason: Invalid parameters", run.Log);
			Assert.Equal(0, run.ExitCode);
			using (var key = Registry.LocalMachine.OpenSubKey(Key))
			{
				Assert.Null(key.GetValue("Stale"));
				Assert.Null(key.OpenSubKey("Broken"));
				Assert.Equal(7, key.GetValue("Fixed"));
			}
			Assert.False(File.Exists(In("del.txt")) || File.Exists(In("old.txt")) || Directory.Exists(In("deldir")) || Directory.Exists(In("olddir")));
			Assert.True(File.Exists(In("new.txt")) && File.Exists(In("newdir/x.txt")));
			Assert.Equal(new[] { In("collected/a.log") }, Directory.GetFiles(In("collected")));
		}
		finally
		{
			_jobs.ServeConfig(null);
			Registry.LocalMachine.DeleteSubKeyTree(Key, false);
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void SelfRepairChecksTheSavedMsiServicesAndExitsWithSuccess()
	{
		var saved = Path.Combine(_jobs.DataFolder, Constants.ServiceInfoFilename);
		File.WriteAllText(saved, "{\"TAService\":{\"ServiceName\":\"TAService\",\"ImagePath\":\"/x.exe\"}}");
		// A run within the last 23 hours stops other runs early; a self-repair goes on.
		File.WriteAllText(Constants.TAIExecutionPath, DateTime.Now.ToString("yyyyMMddHHmmss"));
		try
		{
			_jobs.WriteManifest();
			var run = _jobs.Run("--self-repair");

			// msi.dll's stand-in lists no product installed, so there is nothing to recover.
			Assert.Contains("'TAService' msi product is not installed; nothing to recover.", run.Log);
			Assert.Equal(0, run.ExitCode);
		}
		finally
		{
			File.Delete(saved);
			File.Delete(Constants.TAIExecutionPath);
		}
	}

	private static JObject Task(string type, params string[] values) => new JObject { ["t"] = type, ["p"] = new JArray(values) };
}
