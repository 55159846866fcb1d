using System.Collections.Generic;

namespace TAInstaller
{
    /// <summary>
    /// Any service control operations like delete, create, modify service parameters
    /// """sc delete serviceName""", """sc create ServiceName binpath="""", """sc config serviceName obj= ServiceAccountName"""
    /// Eg: TAService, TMService, Deployment service operations can be implemented using "ISCCommand" contract
    /// </summary>
    internal interface ISCCommand
    {
        /// <summary>
        /// keyValues are option name and value pairs for the sc command, such as binpath or obj
        /// shown above. The array may be empty.
        /// </summary>
        ServiceControlStatus CreateService(string serviceName, params KeyValuePair<string, string>[] keyValues);

        ServiceControlStatus ConfigService(string serviceName, params KeyValuePair<string, string>[] keyValues);

        /// <summary>
        /// MarkForDeletion means the service is removed only after its open handles close.
        /// </summary>
        ServiceControlStatus DeleteService(string serviceName);

        ServiceControlStatus StartService(string serviceName);

        ServiceControlStatus UpdateServiceParams(string serviceName, string description);

        ServiceControlStatus StopService(string serviceName);
    }
}
