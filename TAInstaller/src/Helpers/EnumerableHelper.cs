using System;
using System.Collections.Generic;
using System.Linq;

using TAInstaller.Util;


namespace TAInstaller.Helpers
{
    public static class EnumerableHelper
    {
        /// <summary>
        /// Tuple for KeyValue pair , key for parametar , value for paramater value to pass to sc command
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static KeyValuePair<string, T> ValueAt<T>(this string key, T value)
            => new KeyValuePair<string, T>(key, value);

        /// <summary>
        /// Expands a leading "%SpecialFolder%" segment to its real path; other paths come back
        /// unchanged.
        /// </summary>
        public static string GetRelativeDirPath(this string fPath)
        {
            var tArray = fPath?.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new string[] { };
            // Enum.TryParse also accepts numeric text, so a first segment like "26" maps to a
            // folder too.
            if (Enum.TryParse(tArray.ElementAtOrDefault(0)?.Replace("%", string.Empty) ?? string.Empty, 
                out Environment.SpecialFolder specialFolder))
            {
                fPath = fPath?.Replace(tArray.ElementAtOrDefault(0), Environment.GetFolderPath(specialFolder));
            }

            return fPath;
        }
    }
}
