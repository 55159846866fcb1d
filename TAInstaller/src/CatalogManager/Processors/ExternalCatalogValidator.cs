/*
 * Computes the file names that satisfy every catalog condition. Each non-null condition yields a
 * set, and the result is the intersection of all of them. Any exception is logged and written to
 * the event log as information, and an empty set is returned instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TAInstaller.CatalogManager.AbstractClasses;
using TAInstaller.CatalogManager.Models;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Processors
{
    internal class ExternalCatalogValidator : CatalogValidator
    {
        public override IEnumerable<string> ValidateCatalogConditions(List<Conditionals> conditions)
        {
            // List of all and hashset of list of Unit Dependencies
            List<HashSet<string>> validationResults = new List<HashSet<string>>();
            HashSet<string> res = new HashSet<string>();
            try
            {
                conditions?.ForEach((condition) =>
                {
                    if (condition != null)
                    {
                        validationResults.Add(condition.ValidateCondition());
                    }
                });

                List<string> filesToDownload = new List<string>();
                // With a null list or only null conditions, FirstOrDefault returns null and
                // AddRange throws ArgumentNullException, so the catch returns an empty set.
                filesToDownload.AddRange(validationResults.FirstOrDefault());
                // The first set is intersected with itself as well, which changes nothing. E.g.
                // {a,b,c}, {b,c} and {c,d} narrow to {c}.
                validationResults.ForEach((reslt) =>
                {
                    filesToDownload = filesToDownload.Intersect(reslt).ToList();
                });

                res = new HashSet<string>();
                filesToDownload.ForEach((file) =>
                {
                    res.Add(file);
                });
            }
            catch (Exception e) {
                var errMsg = $"Error in Validating External catalog Files. Reason: {e.Message}";
                Log.Info(errMsg);
                EventLogUtils.WriteEntryInEvents(errMsg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.External_Catalog_Validation_Error);
            }

            return res;
        }
    }
}
