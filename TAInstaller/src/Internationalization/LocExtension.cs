using System.Windows.Data;

namespace TAInstaller.Internationalization
{
    /// <summary>
    /// XAML markup that binds to an indexer of TranslationSource by key, so strings follow the
    /// current translation.
    /// </summary>
    public class LocExtension : Binding
    {
        public LocExtension(string name) : base("[" + name + "]")
        {
            Source = TranslationSource.Instance;
        }
    }
}
