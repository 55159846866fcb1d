/*
 * Helpers for reading Windows event logs. ReadFilterConfiguration turns a JSON array from
 * TAIConfig into EventFilterOption entries, CheckIfChannelExists tests a channel name, and
 * GetQuery turns an entry's filter into an XPath query with a time window put in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Newtonsoft.Json;

namespace TAInstaller.Util
{
    internal static class EventFilterUtils
    {
        public static string GetQuery(EventFilterOption eventFilter)
        {
            //this field has expected type/syntax
            //Used to build query with timerange filter 
            //https://devblogs.microsoft.com/xmlteam/deep-xpath-restrictions-for-event-log-api/
            var Timestamp_Start = DateTime.Now.AddDays(eventFilter.LookbackDays * -1); //Starttime is old time 
            var Timestamp_End = DateTime.Now; //Endtime is in the future (now);
            string timerange_filter = " TimeCreated[@SystemTime > '" + Timestamp_Start.ToUniversalTime().ToString("o") + "' and @SystemTime < '" + Timestamp_End.ToUniversalTime().ToString("o") + "']";
            // A null Filter throws NullReferenceException here.
            string query = eventFilter.Filter.ToString();
            if (query.Contains("replaceme-datetime-filter"))
                query = query.Replace("replaceme-datetime-filter", timerange_filter);
            return query;
        }

        public static bool CheckIfChannelExists(string channelName)
        {
            // Compares against every log name in the local session, ignoring case.
            return EventLogSession.GlobalSession.GetLogNames().Any(s => string.Equals(s, channelName, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Read event filter configuration.
        /// </summary>
        public static List<EventFilterOption> ReadFilterConfiguration(string configPath)
        {
            List<EventFilterOption> filters = null;

            try
            {
                // Any failure while reading or parsing is logged and the method returns null, as
                // it does for an empty string, so callers must check for null.
                string appInsightOptionsStr = TAIConfig.GetInstance().ReadObject(configPath).ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(appInsightOptionsStr))
                {
                    filters =
                        JsonConvert.DeserializeObject<List<EventFilterOption>
                        >(appInsightOptionsStr);
                }
            }
            catch (Exception e)
            {
                Log.Info($"Error while reading Filter configuration. Error -  {e}");
            }

            return filters;
        }
    }

    /// <summary>
    /// Event filter Option
    /// </summary>
    public class EventFilterOption
    {
        [JsonProperty("c")] // c -- Channel name
        public string ChannelName { get; set; }

        [JsonProperty("f")] //f - value that forms filter
        public string Filter { get; set; }

        /// <summary>
        /// When 'd' is absent, Json.NET leaves this at 0, so GetQuery's window starts and ends at
        /// the current moment.
        /// </summary>
        [JsonProperty("d")] //d - Lookback Days
        public int LookbackDays { get; set; }
    }
}
