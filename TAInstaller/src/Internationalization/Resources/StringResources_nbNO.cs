/*
 * Norwegian Bokmål uninstall-screen strings, identified by language "nb" together with country
 * "NO"; the window title is inherited from the shared base class.
 */
using TAInstaller.Internationalization.Resources.Base;

namespace TAInstaller.Internationalization.Resources
{
    // Norwegian, Bokmål resource properties.
    // Norwegian, Bokmål properties.
    // https://www.loc.gov/standards/iso639-2/php/code_list.php        
    class StringResources_nbNO : StringResources_base, IStringResources
    {
        public string language { get { return "nb"; } }
        public string country { get { return "NO"; } }

        public string uninstall_msg => "Avinstallerer";
        public string wait_msg => "Vent litt ...";
    }
}
