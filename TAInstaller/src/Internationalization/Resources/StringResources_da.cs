/*
 * Danish uninstall-screen strings with language code "da" and no country code; the title is
 * inherited from the shared base class.
 */
using TAInstaller.Internationalization.Resources.Base;
namespace TAInstaller.Internationalization.Resources
{
    // Danish resource properties. 
    // https://www.loc.gov/standards/iso639-2/php/code_list.php        
    class StringResources_da : StringResources_base, IStringResources
    {
        public string language { get { return "da"; } }
        /// <summary>
        /// Empty rather than null, so code reading the country always gets a string.
        /// </summary>
        public string country { get { return string.Empty; } }

        public string uninstall_msg => "Afinstallerer";
        public string wait_msg => "Vent...";
    }
}
