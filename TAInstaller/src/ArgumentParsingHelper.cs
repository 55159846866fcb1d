/*
 * Provides command-line helpers for the installer: a fixed list of recognized switches, a
 * serializer that turns a flat key/value sequence into a quoted argument string, and a lookup for
 * the token that follows a switch. FetchValue checks ValidArgs so that a switch followed directly
 * by another recognized switch yields an empty value instead of taking that switch as its value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TAInstaller.Util;

namespace TAInstaller
{
    public static class ArgumentParsingHelper
    {
        /// <summary>
        /// Builds a new array on every get, so no caller can change the shared list. Contains
        /// checks against it are exact and case-sensitive.
        /// </summary>
        public static string[] ValidArgs
        {
            get 
            {
                return new string[] 
                {
                    "--console",
                    "--install",
                    "--deployer",
                    "--uninstall",
                    "--ignore-deployers",
                    "--run",
                    "--forward",
                    "--list-deployers",
                    "--enable-auto-update",
                    "--disable-auto-update",
                    "--force-latest",
                    "--no-update",
                    "--update-success",
                    "--offlineInstall",
                    "--temporaryfolder",
                    "--reserverd1",
                    "--reserverd2",
                    "--show-ui",
                    "--skip",
                    "--delay-first-install",
                    "--update-tm-only",
                    "--update-ta-only",
                    "--skipwrite",
                    "--MSI",
                    "--nullDriverInstall",
                    "--self-repair",
                    "--jwebtoken",
                    "--serverpubkey",
                    "--hidetray",
                    "--repair-before-enroll",
                    "--TMRepair",
                    "--sync-ccd-only",
                    "--ignoreTempDelete"
                };
            }
        }

        /// <summary>
        /// Reads the sequence as alternating key, value pairs and quotes and escapes each one. An
        /// odd count pairs the last key with an empty value, e.g. ["--a","x","--b"] gives "--a" "x"
        /// "--b" "". A null or empty input gives an empty string.
        /// </summary>
        public static string ConvertToArgument(this IEnumerable<string> args)
        {
            StringBuilder builder = new StringBuilder();
            if (args != null && args.Count() > 0)
            {
                for (int i = 0; i < args.Count(); i = i + 2)
                {
                    string key = args.ElementAtOrDefault(i) ?? string.Empty;
                    string value = args.ElementAtOrDefault(i + 1) ?? string.Empty;
                    // A separator goes in only once the builder already has content, so the result
                    // has no leading space.
                    if (!string.IsNullOrWhiteSpace(Convert.ToString(builder)))
                    {
                        builder.Append(" ");
                    }
                    builder.Append(string.Concat("\"", EscapeArgument(key), "\" \"", EscapeArgument(value), "\""));
                }
            }
            return Convert.ToString(builder);
        }

        private static string EscapeArgument(string value)
        {
            // Follows Windows quoting rules: backslashes right before a quote are doubled and the
            // quote is escaped, so a\"b becomes a\\\"b. Both inputs are already coalesced to
            // empty, so Regex.Replace never sees null.
            string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled so they don't escape the closing quote the caller
            // appends, e.g. C:\dir\ becomes C:\dir\\.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Returns the trimmed token after the first exact match of the trimmed key. Elements of
        /// the source are not trimmed before matching. Any exception is logged, and the method
        /// returns whatever value was set before it.
        /// </summary>
        public static string FetchValue(this IEnumerable<string> source, string argKey)
        {
            string value = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(argKey))
                {
                    Log.Warning("Pass valid key to find value");
                    return value;
                }

                if (source != null && source.Count() > 0)
                {
                    argKey = argKey.Trim();
                    // IndexOf finds only the first occurrence, so a repeated key yields the value
                    // after its first appearance.
                    int index = source.ToList().IndexOf(argKey);
                    if (index > -1)
                    {
                        value = (source.ElementAtOrDefault(index + 1) ?? string.Empty).Trim();
                        if (ValidArgs.Contains(value))
                        {
                            // Reset value for invalid args
                            value = string.Empty;
                        }
                        else
                        {
                            Log.Info("Valid value found for key :: '" + argKey + "'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while fetching value for key :: '" + argKey + "'.Exception :: " + ex.Message);
            }
            return value;
        }
    }
}
