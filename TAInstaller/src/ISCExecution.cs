using TAInstaller.Enums;

namespace TAInstaller
{
    /// <summary>
    /// Handle type service to process for service operation(SC) like
    /// <see cref="MFDSource.TAService"/> or <see cref="MFDSource.TMService"/> based on client sku
    /// </summary>
    internal interface ISCExecution
    {
        /// <summary>
        /// Determines whether appropriate service based on client sku
        /// is implmented using <see cref="ISCCommand"/>
        /// </summary>
        /// <param name="service">sku source to handle sc functions</param>
        /// <returns>if the lib is able to process the service request, it will
        /// retuern true</returns>
        bool CanRun(MFDSource service);
    }
}
