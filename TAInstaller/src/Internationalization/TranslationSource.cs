/*
 * A single shared binding source that looks up localized strings by property name and tells
 * bindings when the culture changes. Setting CurrentCulture to a different value rebuilds the
 * resource manager for that culture. It then raises PropertyChanged with an empty name, which WPF
 * treats as every property changing, so indexer bindings read their strings again.
 */
using System.ComponentModel;
using System.Globalization;
using TAInstaller.Internationalization;

namespace TAInstaller.Internationalization
{
    public class TranslationSource : INotifyPropertyChanged
    {
        private LocalizationResourceManager resManager = new LocalizationResourceManager(null);
        private CultureInfo currentCulture = null;

        public static TranslationSource Instance { get; } = new TranslationSource();

        public string this[string key]
        {
            get
            {
                // The key must name a property declared on IStringResources, for example
                // "uninstall_msg"; for an unknown key GetProperty returns null and this line
                // throws NullReferenceException.
                return typeof(IStringResources).GetProperty(key).GetValue(resManager.Resources, null) as string;
            }
        }

        public CultureInfo CurrentCulture
        {
            get => currentCulture;
            set
            {
                // Assigning the same culture again is ignored, so there is no rebuild and no
                // refresh.
                if (!Equals(currentCulture, value))
                {
                    currentCulture = value;
                    resManager = new LocalizationResourceManager(value);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                }
            }
        }

        public TranslationSource()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
