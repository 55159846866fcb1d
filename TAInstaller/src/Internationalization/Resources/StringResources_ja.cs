/*
 * Japanese uninstall-screen strings with language code "ja" and no country code; the title comes
 * from the base class.
 */
using TAInstaller.Internationalization.Resources.Base;
namespace TAInstaller.Internationalization.Resources
{
    // Japanese resource properties.
    class StringResources_ja : StringResources_base, IStringResources
    {
        public string language { get { return "ja"; } }
        public string country { get { return string.Empty; } }

        public string uninstall_msg => "アンインストール中";
        public string wait_msg => "お待ちください...";
    }
}
