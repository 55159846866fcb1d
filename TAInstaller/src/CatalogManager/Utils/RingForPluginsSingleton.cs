/*
 * Decides whether ring deployment applies to plugins. Both a TAIConfig toggle and the ring policy
 * must agree. The policy counts only when IsRingPolicyEnabled returns a value above zero and a
 * plugin package version is set. An exception inside the policy check is logged and counts as no
 * policy, and any other exception makes the answer false. The singleton holds no state, so each
 * call reads config and a new RingDeployment afresh.
 */
using System;
using TAInstaller.Ring;
using TAInstaller.Util;

namespace TAInstaller.CatalogManager.Utils
{
    public sealed class RingForPluginsSingleton
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when first used from
        /// several threads at the same time.
        /// </summary>
        private static readonly Lazy<RingForPluginsSingleton> _ringForPluginsSingleton =
            new Lazy<RingForPluginsSingleton>(() => { return new RingForPluginsSingleton(); });

        private static readonly object obj = new object();

        private RingForPluginsSingleton() { }

        public static RingForPluginsSingleton GetInstance()
        {
            if (_ringForPluginsSingleton == null)
            {
                lock(obj)
                {
                    return _ringForPluginsSingleton.Value;
                }
            }

            return _ringForPluginsSingleton.Value;
        }

        public bool ShouldRunRingsForPlugins()
        {
            // Final answer; stays false unless both checks pass.
            bool shouldLog = false;

            try
            {
                // Checking Ring For Plugin Registry
                bool taiPluginRingSupportRegValue = (TAIConfig.GetInstance().ReadBool("RingForPlugins.TaiPluginRingSupport") == true);

                // Checking Ring Policy
                RingDeployment ringDeployment = new RingDeployment();

                bool doesRingPolicyContainsPluginPkgVersion = false;
                try
                {
                    // Values above zero count as enabled; zero or below does not.
                    bool ringPolicyAndPluginOrPluginOnly = (ringDeployment?.IsRingPolicyEnabled() > 0);

                    if (ringPolicyAndPluginOrPluginOnly == false)
                    {
                        doesRingPolicyContainsPluginPkgVersion = false;
                        Log.Info("ShouldRunRingsForPlugins() - Ring Policy is disabled");
                    }

                    // If ringPolicy is enable and PluginOnly is enable but PluginVersion is not populated
                    else if (ringPolicyAndPluginOrPluginOnly == true && string.IsNullOrEmpty(ringDeployment.getRingPolicyPluginPkgVersion()))
                    {
                        doesRingPolicyContainsPluginPkgVersion = false;
                        Log.Info("ShouldRunRingsForPlugins() - Either Ring Policy is disabled or RingPolicyPluginPkgVersion is not set or both ");
                    }

                    // If ring policy is enable and PluginOnly is enable and PluginVersion is populated
                    else
                    {
                        doesRingPolicyContainsPluginPkgVersion = true;
                    }
                }
                catch (Exception e)
                {
                    // The flag stays false here, because only the last branch sets it and nothing
                    // after that can throw.
                    Log.Error("ShouldRunRingsForPlugins() - Error occurred while checking Ring for Plugin Registry. " + e.ToString());
                }

                // E.g. toggle on and policy enabled but no plugin version set gives No.
                if (taiPluginRingSupportRegValue == true && doesRingPolicyContainsPluginPkgVersion == true)
                {
                    shouldLog = true;
                    Log.Info("ShouldRunRingsForPlugins() - Yes");
                }
                else
                {
                    Log.Info("ShouldRunRingsForPlugins() - No");
                }
            }
            catch (Exception ex)
            {
                Log.Error("ShouldRunRingsForPlugins() - Error occurred. " + ex.ToString());
            }

            return shouldLog;
        }
    }
}
