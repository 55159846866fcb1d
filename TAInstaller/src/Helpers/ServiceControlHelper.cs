using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Runs sc.exe from System32 for service operations; the status comes from the process exit
    /// code.
    /// </summary>
    internal sealed class ServiceControlHelper : ISCCommand, ISCExecution
    {
        #region Variables
        private static readonly object _readLock;
        private static readonly Lazy<TAIConfig> _config;
        /// <summary>
        /// Keys are lowercase service names captured once in the constructor; services created
        /// later are not found by GetService.
        /// </summary>
        private readonly Dictionary<string, ServiceController> _serviceKeyValue;
        private static readonly Lazy<string> _scCommandPattern;
        #endregion

        #region SC Command Constants
        public const string DisplayName = "DisplayName";
        public const string BinPath = "binPath";
        public const string Description = "Description";
        #endregion

        #region Properties
        /// <summary>
        /// Get FileInfo instance for sc command to use <c>System32</c> directory
        /// </summary>
        /// <value>
        /// The sc file information.
        /// </value>
        public FileInfo SCFileInfo => new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"));
        #endregion Properties

        #region Constructor

        static ServiceControlHelper()
        {
            _readLock = new object();
            _config = new Lazy<TAIConfig>(() => TAIConfig.GetInstance());
            // The sc option pattern depends on the OS and is read from config on first use, then
            // cached for the process.
            _scCommandPattern = new Lazy<string>(() => GetScCommandPattern());
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceControlHelper"/> class.
        /// </summary>
        public ServiceControlHelper()
        {
            lock (_readLock)
            {
                _serviceKeyValue = GetServiceInfo() ?? new Dictionary<string, ServiceController>();
            }
        }
        #endregion Constructor

        #region Methods

        /// <summary>
        /// True only when the maintenance state recorded this service as stopped.
        /// </summary>
        public bool CanRun(MFDSource source)
        {
            return source.IsServiceinMFD();
        }

        /// <summary>
        /// Creates the service.
        /// <srvName> create <srvName> [type = {own | share}] [start = {boot | system | auto | demand | disabled | delayed-auto}] [error = {normal | severe | critical | ignore}] [group = <load order group>] [tag = {yes | no}] [depend = < dependencies >] [obj = {<accountname> | <objectname>}] [password = <password>] [DisplayName = <display name>] [binpath = < binpath >]
        /// NOTE:	binPath = {path to the service's binary} is REQUIRED
        ///		Option	Description
        ///		------	-----------
        ///     type= <type>  			Type of service. (default = own).  You can specify
        ///	       				     own =	Service runs in its own process.
        ///	          share =	Service shares a process with other
        ///	          	services.
        ///		  	interact =	Service can interact with the desktop.
        ///	
        ///     displayname= <display name>	This option provides a descriptive name for the
        ///					service to be used by user interface applications.
        ///					Example: displayname= In So Tip Service
        ///
        ///  </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="keyValues">The key values.</param>
        /// <returns></returns>
        public ServiceControlStatus CreateService(string serviceName, params KeyValuePair<string, string>[] keyValues)
        {
            var argument = ConvertToScQuery(new ServiceCreateCommand(), serviceName, keyValues);

            ExecuteSCCommand(argument, out int exitCode);

            return GetSCStatus(exitCode);
        }

        /// <summary>
        /// Deletes the service.
        /// Usage:   sc delete Service_Name
        /// NOTE:	The delete command stops the service if it is already running.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        public ServiceControlStatus DeleteService(string serviceName)
        {
            var argument = ConvertToScQuery(new ServiceDeleteCommand(), serviceName);

            ExecuteSCCommand(argument, out int exitCode);

            return GetSCStatus(exitCode);
        }

        /// <summary>
        /// Configs the service.
        /// Usage:  config <srvName> [type = {own | share | interact | kernel | filesys | rec | adapt}] [start = {boot | system | auto | demand | disabled | delayed-auto}] [error = {normal | severe | critical | ignore}] [binpath = <binarypathname>] [group = <loadordergroup>] [tag = {yes | no}] [depend = <dependencies>] [obj = {<accountname> | <objectname>}] [password = <password>] [displayname = <displayname>]
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="keyValues">The key values.</param>
        /// <returns></returns>
        public ServiceControlStatus ConfigService(string serviceName, params KeyValuePair<string, string>[] keyValues)
        {
            var argument = ConvertToScQuery(new ServiceConfigCommand(), serviceName, keyValues);

            ExecuteSCCommand(argument, out int exitCode);

            return GetSCStatus(exitCode);
        }

        /// <summary>
        /// Starts the service.
        /// Usage: start <srvName> [arg1] [arg2] ... [argn]
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>ServiceControlState</returns>
        public ServiceControlStatus StartService(string serviceName)
        {
            var argument = ConvertToScQuery(new ServiceStartCommand(), serviceName);

            ExecuteSCCommand(argument, out int exitCode);

            return GetSCStatus(exitCode);
        }

        /// <summary>
        /// Updates the description of the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="description">The desciption.</param>
        public ServiceControlStatus UpdateServiceParams(string serviceName, string description)
        {
            // Produces sc "<Description>" "<serviceName>" "", because the description becomes the
            // key with an empty value.
            var argument = ConvertToScQuery(new ServiceUpdateCommand(Description), serviceName, description.ValueAt(""));

            ExecuteSCCommand(argument, out int exitCode);

            return GetSCStatus(exitCode);
        }

        /// <summary>
        /// Stops the service using ACv <c>sc</c> command
        /// Usage: stop <srvName>
        /// param srvName must be the service name, not the display name.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        public ServiceControlStatus StopService(string serviceName)
        {
            var argument = ConvertToScQuery(new ServiceStopCommand(), serviceName);

            ExecuteSCCommand(argument, out int exitCode);

            return GetSCStatus(exitCode);
        }

        /// <summary>
        /// To get the <c>ServiceController</c> object for given service name
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>ServiceController</returns>
        public ServiceController GetService(string serviceName)
        {
            lock (_readLock)
            {
                serviceName = !string.IsNullOrWhiteSpace(serviceName) ? serviceName : string.Empty;
                // Lookup is case-insensitive because keys were lowercased; an unknown or blank
                // name returns null.
                if (!_serviceKeyValue.TryGetValue(serviceName.ToLower(), out ServiceController service))
                {
                    Log.Warning($"[{serviceName.ToLower()}] service not found.");
                }

                return service;
            }
        }

        /// <summary>
        /// Executes the sc command.
        /// </summary>
        /// <param name="argument">The argument.</param>
        /// <param name="exitCode">The exit code.</param>
        void ExecuteSCCommand(string argument, out int exitCode)
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                Log.Info($"No Valid argument found for sc query found to execute , returning exitcode :: {ServiceControlStatus.InvalidScQuery}");
                // The enum's hash code equals its underlying integer value.
                exitCode = ServiceControlStatus.InvalidScQuery.GetHashCode();
                return;
            }

            Process process = Process.Start(new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                CreateNoWindow = true,
                FileName = SCFileInfo.FullName,
                Arguments = argument,
                Verb = "runas",
                RedirectStandardOutput = false
            });
            int retryCount = 5;
            // Waits up to five minutes in one-minute steps. If sc is still running after that,
            // reading ExitCode throws.
            while (0 < retryCount--)
            {
                process.WaitForExit(Convert.ToInt32(TimeSpan.FromMinutes(1).TotalMilliseconds));
                if (process.HasExited)
                {
                    break;
                }
            }
            exitCode = process.ExitCode;
        }

        /// <summary>
        /// Gets the SC status from exit code of last executed SC command.
        /// </summary>
        /// <param name="exitCode">The exit code.</param>
        /// <returns></returns>
        ServiceControlStatus GetSCStatus(int exitCode)
        {
            // Exit codes not defined in ServiceControlStatus map to Unknown.
            return Enum.IsDefined(typeof(ServiceControlStatus), exitCode) ?
                (ServiceControlStatus)exitCode : ServiceControlStatus.Unknown;
        }

        /// <summary>
        /// Converts to sc query.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="keyValues">The key values.</param>
        /// <returns></returns>
        string ConvertToScQuery(IServiceCommandType commandType, string serviceName, params KeyValuePair<string, string>[] keyValues)
        {
            var scQuery = new StringBuilder();
            // Command templates quote the verb and name, e.g. "stop" "MyService".
            scQuery.Append(string.Format(commandType.Name, serviceName));

            foreach (var iterator in keyValues ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                if (!string.IsNullOrWhiteSpace(iterator.Value))
                {
                    var pattern = _scCommandPattern.Value;
                    // When the OS is Unknown or the config lacks a pattern, the whole command is
                    // dropped; ExecuteSCCommand then returns InvalidScQuery.
                    if (string.IsNullOrWhiteSpace(pattern))
                    {
                        Log.Warning("No Valid pattern found for sc command.");
                        return string.Empty;
                    }

                    var command = string.Format(pattern, iterator.Key, iterator.Value);
                    scQuery.Append($" {command}");
                }
                else
                {
                    scQuery.Append($" \"{iterator.Key}\"");
                }
            }

            return (Convert.ToString(scQuery) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Gets the service information.
        /// </summary>
        Dictionary<string, ServiceController> GetServiceInfo()
        {
            lock (_readLock)
            {
                Dictionary<string, ServiceController> output = new Dictionary<string, ServiceController>();

                try
                {
                    var services = ServiceController.GetServices();

                    foreach (var iterator in services ?? Enumerable.Empty<ServiceController>())
                    {
                        try
                        {
                            // The check uses the original-case name but the insert uses lowercase,
                            // so on names that differ only in case the later service wins.
                            if (!output.ContainsKey(iterator.ServiceName))
                            {
                                output[iterator.ServiceName.ToLower()] = iterator;
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception e)
                {
                    Log.Info(e.Message);
                }

                return output;
            }
        }

        static string GetScCommandPattern()
        {
            // Called through Lazy, so this runs once; the lock also serializes it with the service
            // snapshot.
            lock (_readLock)
            {
                var os = OperatingSystemInfoHelper.GetOSTypeEnum();
                Log.Info($"[{os}] OS Found..!");

                if (os == OSTypeEnum.Unknown)
                {
                    return string.Empty;
                }
                Log.Info($"Reading sc command from config file :: [repairCondition.scCommand.{os.ToString().ToLower()}]");
                return _config.Value.ReadString($"repairCondition.scCommand.{os.ToString().ToLower()}");
            }
        }

        private sealed class ServiceStartCommand : IServiceCommandType
        {
            public string Name => "\"start\" \"{0}\"";
        }

        private sealed class ServiceStopCommand : IServiceCommandType
        {
            public string Name => "\"stop\" \"{0}\"";
        }

        private sealed class ServiceUpdateCommand : IServiceCommandType
        {
            private readonly string _updateKey = string.Empty;

            public ServiceUpdateCommand(string updateKey) => _updateKey = updateKey;

            /// <summary>
            /// The key is emitted where the verb normally goes, followed by the service name.
            /// </summary>
            public string Name => $"\"{_updateKey}\" \"{{0}}\"";
        }

        private sealed class ServiceCreateCommand : IServiceCommandType
        {
            public string Name => "\"create\" \"{0}\"";
        }

        private sealed class ServiceDeleteCommand : IServiceCommandType
        {
            public string Name => "\"delete\" \"{0}\"";
        }

        private sealed class ServiceConfigCommand : IServiceCommandType
        {
            public string Name => "\"config\" \"{0}\"";
        }

        private interface IServiceCommandType
        {
            string Name { get; }
        }
        #endregion
    }
}
