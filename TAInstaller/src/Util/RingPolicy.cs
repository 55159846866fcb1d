using System;
using Microsoft.Win32;

namespace TAInstaller.Util
{
    /// <summary>
    /// The live ring (version) policy, read once from the PelroRaVersionPolicy key when created:
    /// "IsVersionPolicy" is the policy method code (see RingDeployment.FillRingPolicyMethod) and
    /// "TAVersion", "TMVersion" and "PluginPkgVersion" the versions the policy asks for. Missing
    /// values read as 0 and null. The setters change only this copy, never the registry.
    /// </summary>
    public class RingPolicy
    {
        public int PolicyEnabled { get; }
        public string PolicyVersionTA { get; set; }
        public string PolicyVersionDaaS { get; set; }
        public string PolicyVersionPluginPkg { get; set; }

        public RingPolicy()
        {
            try
            {
                using (RegistryKey policyKey = RegistryUtils.PelroRaVersionPolicy)
                {
                    PolicyEnabled = policyKey.ReadValue<int>("IsVersionPolicy");
                    PolicyVersionTA = policyKey.ReadValue<string>("TAVersion");
                    PolicyVersionDaaS = policyKey.ReadValue<string>("TMVersion");
                    PolicyVersionPluginPkg = policyKey.ReadValue<string>("PluginPkgVersion");
                }
            }
            catch (Exception ex)
            {
                // An unreadable policy counts as no policy rather than stopping the run.
                Log.Warning("Unable to read the version ring policy: " + ex.Message);
            }
        }
    }
}
