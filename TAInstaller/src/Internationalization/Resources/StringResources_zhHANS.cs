/*
 * Simplified Chinese uninstall-screen strings with language "zh"; the country slot holds the
 * simplified-script tag "HANS" rather than a country.
 */
using TAInstaller.Internationalization.Resources.Base;
namespace TAInstaller.Internationalization.Resources
{
    // Chinese (Simple) resource properties. 
    class StringResources_zhHANS : StringResources_base, IStringResources
    {
        public string language { get { return "zh"; } }
        public string country { get { return "HANS"; } }

        // https://translate.google.com/
        public string uninstall_msg => "正在卸载";
        public string wait_msg => "请稍候...";
    }
}
