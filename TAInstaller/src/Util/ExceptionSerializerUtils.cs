using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using TAInstaller.Model;

namespace TAInstaller.Util
{
    /// <summary>
    /// Attaches error details to an exception: a list of <see cref="ErrorHandler"/> kept as JSON in
    /// <see cref="Exception.Data"/> under a failure or a warning key.
    /// </summary>
    public static class ExceptionSerializerUtils
    {
        public static string FailureExceptionKey
        {
            get { return "FailureException"; }
        }

        public static string WarningExceptionKey
        {
            get { return "WarningException"; }
        }

        /// <summary>
        /// The [Description] of the enum value, else its name.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description?.Description ?? value.ToString();
        }

        /// <summary>
        /// Stores errorHandler under key: added to the handlers stored there with append, else
        /// replacing them.
        /// </summary>
        public static void SetErrorHandlerValue(Exception exception, string key, ErrorHandler errorHandler, bool append)
        {
            var errorHandlers = (append ? GetExceptionDataValue<ErrorHandler>(exception, key) : null) ?? new List<ErrorHandler>();
            errorHandlers.Add(errorHandler);
            exception.Data[key] = JsonConvert.SerializeObject(errorHandlers);
        }

        /// <summary>
        /// The list stored under key, or null when there is none.
        /// </summary>
        public static List<T> GetExceptionDataValue<T>(Exception exception, string key)
        {
            return exception.Data[key] is string json ? JsonConvert.DeserializeObject<List<T>>(json) : null;
        }
    }
}
