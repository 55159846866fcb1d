using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TAInstaller.Internationalization.Resources.Base;

namespace TAInstaller.Internationalization
{
    /// <summary>
    /// Picks the string resources matching a UI culture, falling back to US English.
    /// </summary>
    internal class LocalizationResourceManager
    {
        // Stores the resources available to display or Key - Culture components are named language(2 chars) country(2 chars)
        private static readonly Dictionary<Culture, IStringResources> _resources = LoadAvailableResources();
        internal LocalizationResourceManager(CultureInfo uiCulture = null)
        {
            // Use english as default language if none is supplied.
            if ( null == uiCulture)
            {
                Resources = new StringResources_enUS();
                return;
            }

            // Looks only at the two-letter language first; the country narrows the choice
            // afterwards.
            Dictionary<Culture, IStringResources> cultureResourceMatch = _resources.Where(res => res.Key.language == uiCulture.TwoLetterISOLanguageName)
                                 .ToDictionary(v => v.Key, v => v.Value);

            // Check if the language is not in the localization resources.
            if ( cultureResourceMatch.Count == 0)
            {
                Resources = new StringResources_enUS();
                return;
            }
            var tmpResources = default(IStringResources);
            foreach ( var cultureResource in cultureResourceMatch)
            {
                string cultureCountryCode;
                try
                {
                    // Neutral cultures such as "fr" have no region and throw; the language code is
                    // then used for the country match.
                    cultureCountryCode = (new RegionInfo(uiCulture.Name)).TwoLetterISORegionName;
                }
                catch (ArgumentException)
                {
                    cultureCountryCode = (new CultureInfo(uiCulture.Name)).TwoLetterISOLanguageName;                    
                }
                // With several matches, the last one in iteration order wins.
                if (cultureResource.Key.country == cultureCountryCode){
                    tmpResources = cultureResource.Value;
                }
            }

            // Try to match up the language and country if the there is no matching country to the language default to the first one found.
            Resources = tmpResources ?? cultureResourceMatch.First().Value;
        }

        private static Dictionary<Culture,IStringResources> LoadAvailableResources()
        {
            List<IStringResources> resourceStrings = new List<IStringResources>();

            // Get all the resource providers that are extended off the base class
            IEnumerable<Type> stringResourceTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetInterfaces().Contains(typeof(IStringResources)) && t.GetConstructor(Type.EmptyTypes) != null);


            IEnumerable <IStringResources> stringResources = stringResourceTypes.Select(t => Activator.CreateInstance(t) as IStringResources);
       
            return stringResources.ToDictionary(stringRes => new Culture(stringRes.language, stringRes.country), stringRes => stringRes);
        }

        public IStringResources Resources { get; private set; }

        struct Culture
        {
            public readonly string language;
            public readonly string country;

            public Culture(string language, string country)
            {
                this.language = language;
                this.country = country;
            }
        }
    }
}
