/*
 * Loads a catalog from an encrypted local file or from JSON into an ExternalCatalog. Json.NET
 * builds the files as ExternalCatalogFile. Each condition is then re-parsed into the concrete
 * class its Type names, and null conditions are dropped. Enum conditions have their lists resolved
 * through CommonUtil.ResolveBinary, and a "*" in a dependency's related files expands to every
 * file name. Loading from a file throws on failure, while parsing JSON only logs errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonHelperLibrary.Utils;
using Newtonsoft.Json;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Utils;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Models
{

    public class ExternalCatalog : Catalog
    {

        public List<Conditionals> Conditions { get; set; }

        public List<Dependencies> Dependencies { get; set; }

        /// <summary>
        /// The whole file is read and decrypted before parsing. A missing file throws, and any
        /// failure in reading, decrypting or parsing is rethrown as one Exception naming the path,
        /// with the cause as its inner exception.
        /// </summary>
        public override Catalog GetCatalogFromLocalFile(string filePath)
        {
            Catalog catalog;

            if (File.Exists((filePath)))
            {
                try
                {
                    var fileSystem = new FileSystemUtils(filePath);
                    var encryptedCatalog = fileSystem.ReadToEnd();
                    catalog = GetCatalogFromJsonContent(CryptoUtils.DecryptString(encryptedCatalog));
                }

                catch (Exception ex)
                {
                    throw new Exception("An exception occured during diagCatalog file load. " + filePath + " Error Message: " + ex.Message, ex);
                }
            }
            else
            {
                throw new Exception("DiagCatalog file was not found on temporary application folder. " + filePath);
            }

            return catalog;
        }


        /// <summary>
        /// Returns catalog object from json string
        /// </summary>
        /// <param name="jsonCatalog"></param>
        /// <returns></returns>
        public override Catalog GetCatalogFromJsonContent(string jsonCatalog)
        {
            var catalog = new ExternalCatalog();
            // Null or empty input yields an empty catalog with no files, which fails
            // IsValidCatalog.
            if (string.IsNullOrEmpty(jsonCatalog)) return catalog;
            try
            {

                catalog = JsonConvert.DeserializeObject<ExternalCatalog>(jsonCatalog,
                  new CatalogTypeConertor());

                //resolve conditions
                var conditions = catalog.Conditions;

                // Each condition was first deserialized as Conditionals, so it is serialized back
                // to JSON and read again as the class matching its Type; for example, "registry"
                // becomes RegistryConditionals. An unknown Type keeps the first object. When
                // Conditions is null, i < null is false, so the loop is skipped.
                for (var i = 0; i < conditions?.Count; i++)
                {
                    var jsonString = JsonConvert.SerializeObject(conditions[i]);
                    switch (conditions[i].Type)
                    {
                        case "enum":
                            conditions[i] = JsonConvert.DeserializeObject<EnumConditionals>(jsonString);
                            break;
                        case "registry":
                            conditions[i] = JsonConvert.DeserializeObject<RegistryConditionals>(jsonString);
                            break;
                        case "string":
                            conditions[i] = JsonConvert.DeserializeObject<StringConditionals>(jsonString);
                            break;
                        case "service":
                            conditions[i] = JsonConvert.DeserializeObject<ServiceVersionConditionals>(jsonString);
                            break;
                        case "driver":
                            conditions[i] = JsonConvert.DeserializeObject<DriverVersionConditionals>(jsonString);
                            break;
                        case "wmi":
                            conditions[i] = JsonConvert.DeserializeObject<WMIConditionals>(jsonString);
                            break;
                    }
                }
                // removing null elements
                conditions?.RemoveAll(t => t == null);

                ResolveEnumConditionals(catalog);
                // A catalog without dependencies, or a dependency without related files, is left
                // as it is.
                ResolveDependacy(catalog);

            }
            catch (Exception ex)
            {
                // If deserialization itself fails, the empty catalog is returned; a later failure
                // returns the catalog as resolved so far.
                Log.Error("Error getting catalog: {0}", ex.Message);
            }



            return catalog;
        }

        private void ResolveDependacy(ExternalCatalog catalog)
        {
            foreach (var dependancy in catalog.Dependencies ?? new List<Dependencies>())
            {
                // Example: RelatedFiles ["*"] with files a.dll and b.dll becomes ["a.dll",
                // "b.dll"]; any names listed beside "*" are replaced as well.
                if (dependancy.RelatedFiles?.Contains("*") == true)
                {
                    dependancy.RelatedFiles =
                        new List<string>(catalog.Files.Select(x => x.FileName));
                }
            }
        }

        private static void ResolveEnumConditionals( ExternalCatalog catalog)
        {
            var list = catalog.Conditions?.OfType<EnumConditionals>().ToList();
            list?.ForEach((enumCond) =>
            {
                // Map is copied before being cleared because the resolved entries are rebuilt into
                // the same list. When Map is null, the copy is empty, so the Add below never runs.
                var listOfMaps = new List<MapCondition>(enumCond.Map ?? Enumerable.Empty<MapCondition>());
                // Only the first entry of each list is used, as a string, and resolved against
                // EnumMap; the result replaces the whole list.
                var blacklist = CommonUtil.ResolveBinary(enumCond.Blacklist?.FirstOrDefault()?.ToString(), enumCond.EnumMap);
                var whitelist = CommonUtil.ResolveBinary(enumCond.Whitelist?.FirstOrDefault()?.ToString(), enumCond.EnumMap);
                enumCond.Blacklist = blacklist;
                enumCond.Whitelist = whitelist;
                enumCond.Map?.Clear();
                listOfMaps.ForEach(map =>
                {
                    var mapBlacklist = CommonUtil.ResolveBinary(map.Blacklist?.FirstOrDefault()?.ToString(), enumCond.EnumMap);
                    var mapWhitelist = CommonUtil.ResolveBinary(map.Whitelist?.FirstOrDefault()?.ToString(), enumCond.EnumMap);
                    var resolvedMap = new MapCondition()
                    {
                        Blacklist = mapBlacklist,
                        Whitelist = mapWhitelist,
                        MainFileName = map.MainFileName
                    };
                    enumCond.Map.Add(resolvedMap);
                });
            });
        }
    }
}
