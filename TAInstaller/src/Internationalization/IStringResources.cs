/*
 * Read-only localized text for a language and country: title, uninstall message and wait message.
 */
namespace TAInstaller.Internationalization
{
    internal interface IStringResources
    {
        string language { get; }
        string country { get; }
        string title { get;}
        string uninstall_msg { get;}
        string wait_msg { get;}
    }
}
