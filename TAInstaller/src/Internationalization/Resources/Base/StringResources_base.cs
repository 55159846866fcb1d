/*
 * Supplies the window title shared by every language's string resource class.
 */
namespace TAInstaller.Internationalization.Resources.Base
{
    internal abstract class StringResources_base
    {
        public string title => "IXVEVO Insights Analytics";
    }
}
