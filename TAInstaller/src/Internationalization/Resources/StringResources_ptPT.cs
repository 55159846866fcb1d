/*
 * Portugal Portuguese strings; the language code "pt" is shared with the Brazilian class, so only
 * country "PT" tells them apart.
 */
using TAInstaller.Internationalization.Resources.Base;

namespace TAInstaller.Internationalization.Resources
{
    // Portuguese (Portugal) resource properties.
    // https://www.loc.gov/standards/iso639-2/php/code_list.php        
    class StringResources_ptPT : StringResources_base, IStringResources
    {
        public string language { get { return "pt"; } }
        public string country { get { return "PT"; } }

        public string uninstall_msg => "A desinstalar";
        public string wait_msg => "Aguarde...";
    }
}
