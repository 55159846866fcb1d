using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TAInstaller.Util;

/// <summary>
/// Test launcher: runs TAInstaller's Program.Main with the tests' own public key in place of the
/// maker's. Usage: Launcher.exe &lt;RSA public key XML&gt; &lt;TAInstaller switches…&gt;
/// </summary>
internal static class Launcher
{
    private const string EmbeddedManifest = "TAInstaller.Resources.manifest.json";

    private static void Main(string[] args)
    {
        Constants.INSTALLER_PUBLIC_KEY = args[0];
        StandInForEmbeddedManifest();
        var main = typeof(Constants).Assembly.GetType("TAInstaller.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        main.Invoke(null, new object[] { args.Skip(1).ToArray() });
    }

    /// <summary>
    /// The maker builds its signed manifest into TAInstaller.exe as a resource; this repo has none.
    /// The tests' manifest.json beside TAInstaller.exe stands in for it: saved as the resource of a
    /// small assembly in the working folder, which the runtime asks for when the resource is missing.
    /// </summary>
    private static void StandInForEmbeddedManifest()
    {
        var manifest = Path.Combine(Path.GetDirectoryName(typeof(Constants).Assembly.Location), Constants.MANIFEST_LOCAL_FILE_NAME);
        if (!File.Exists(manifest))
        {
            return;
        }
        var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("EmbeddedManifest"), AssemblyBuilderAccess.Save, Environment.CurrentDirectory);
        builder.DefineDynamicModule("EmbeddedManifest", "EmbeddedManifest.dll").DefineManifestResource(EmbeddedManifest, new MemoryStream(File.ReadAllBytes(manifest)), ResourceAttributes.Public);
        builder.Save("EmbeddedManifest.dll");
        var resources = Assembly.LoadFile(Path.Combine(Environment.CurrentDirectory, "EmbeddedManifest.dll"));
        AppDomain.CurrentDomain.ResourceResolve += (sender, e) => e.Name == EmbeddedManifest ? resources : null;
    }
}
