using System.Linq;
using System.Reflection;
using TAInstaller.Util;

/// <summary>
/// Test launcher: runs TAInstaller's Program.Main with the tests' own public key in place of the
/// maker's. Usage: Launcher.exe &lt;RSA public key XML&gt; &lt;TAInstaller switches…&gt;
/// </summary>
internal static class Launcher
{
    private static void Main(string[] args)
    {
        Constants.INSTALLER_PUBLIC_KEY = args[0];
        var main = typeof(Constants).Assembly.GetType("TAInstaller.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        main.Invoke(null, new object[] { args.Skip(1).ToArray() });
    }
}
