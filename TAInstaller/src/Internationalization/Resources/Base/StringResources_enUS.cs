/*
 * US English strings for the uninstall screen: language and country codes plus the progress and
 * wait messages, with the title inherited from the base class.
 */
namespace TAInstaller.Internationalization.Resources.Base
{
    // English resource properties. 
    // https://www.loc.gov/standards/iso639-2/php/code_list.php        
    class StringResources_enUS : StringResources_base, IStringResources
    {
        public string language { get { return "en"; } }
        public string country { get { return "US"; } }

        public string uninstall_msg => "Uninstalling";
        public string wait_msg => "Please wait...";
    }
}
