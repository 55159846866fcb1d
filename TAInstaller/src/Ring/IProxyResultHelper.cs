using System.Collections.Generic;
using TAInstaller.Util;

namespace TAInstaller.Ring
{
    /// <summary>
    /// Proxy process helper service API
    /// </summary>
    internal interface IProxyResultHelper
    {
        /// <summary>
        /// Deserialize the ApplicationInstallResult from json file
        /// </summary>
        /// <param name="paths">path where the files are mentioned</param>
        /// <returns></returns>
        List<ApplicationInstallResult> GetApplicationInstallResults(params string[] paths);

        /// <summary>
        /// deserialize from a json file
        /// </summary>
        /// <param name="path">path where the json file is located</param>
        /// <returns>ApplicationInstallResult built from json</returns>
        ApplicationInstallResult GetApplicationInstallResult(string path);

        /// <summary>
        /// verify the PelroRa data matches the pelrora hash or not
        /// </summary>
        /// <param name="policyOutput"></param>
        /// <param name="bProxyoutput"></param>
        void VerifyPelroRaDataHash(ref RingPolicyOutput policyOutput, bool bProxyoutput = true);

        /// <summary>
        /// Fill the pelrora hash object and encodedData to make them emty or null in case of tampering
        /// </summary>
        /// <param name="pelroRaHashObj">Pelrora hash object from Json</param>
        /// <param name="encodedDataObj">encoded data from json file</param>
        void FillPelroRaHash(ref PelroRaHashDataClass pelroRaHashObj, ref EncodedData encodedDataObj, bool bProxyoutput);
    }
}
