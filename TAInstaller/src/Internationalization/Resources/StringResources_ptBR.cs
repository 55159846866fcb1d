/*
 * Brazilian Portuguese strings; the language code "pt" is shared with the Portugal class, so only
 * country "BR" tells them apart.
 */
using TAInstaller.Internationalization.Resources.Base;

namespace TAInstaller.Internationalization.Resources
{
    // Brazilian Portuguese resource properties. 
    // https://www.loc.gov/standards/iso639-2/php/code_list.php
    class StringResources_ptBR : StringResources_base, IStringResources
    {
        public string language { get { return "pt"; } }
        public string country { get { return "BR"; } }

        public string uninstall_msg => "Desinstalando";
        public string wait_msg => "Aguarde...";
    }
}
