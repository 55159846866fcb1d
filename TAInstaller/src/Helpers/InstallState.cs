/*
 * Decides which install paths are permitted. The decision draws on whether a fusion TA driver is
 * installed, configuration settings, the installed TM version, entitlements and Windows Update.
 * CurrentState computes the result lazily under a lock and caches it in a static field, so later
 * calls return the same instance. If the computation throws, the field stays null and the next
 * access tries again. Callers query the resulting component flags through IsNoOp, Disabled and
 * Allows.
 */
using CommonHelperLibrary.Utils;
using System;
using System.Net.Http;
using TAInstaller.Enums;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    internal class InstallState
    {
        /// <summary>
        /// Guards the lazy computation, so concurrent first callers cannot run ComputeState twice.
        /// </summary>
        static private object _lock = new object();

        static private InstallState _state = null;

        Components _components;

        public static InstallState CurrentState
        {
            get
            {
                lock (_lock)
                {
                    if (_state == null)
                    {
                        ComputeState();
                    }

                    // Falls back to a NoOp instance if ComputeState leaves the field unset. That
                    // fallback is not cached.
                    return _state ?? new InstallState();
                }
            }
        }

        /// <summary>
        /// The parameterless constructor yields a NoOp state, which makes Allows reject every
        /// component.
        /// </summary>
        private InstallState() : this(Components.NoOp) { }

        private InstallState(Components availableComponents)
        {
            _components = availableComponents;
        }

        public bool IsNoOp => _components.HasFlag(Components.NoOp);

        public bool Disabled => _components.HasFlag(Components.Disabled);

        /// <summary>
        /// NoOp overrides every other flag. Otherwise HasFlag requires every bit of the requested
        /// component to be present in the stored flags.
        /// </summary>
        public bool Allows(Components component)
        {
            return !_components.HasFlag(Components.NoOp) && _components.HasFlag(component);
        }

        /// <summary>
        /// Branches are checked in order, and each one sets _state. In the default Compute mode,
        /// the result is Allowed when there is no SH service, no TM version, a TM version below the
        /// minimum, entitlements that are not config-only, or Windows Update off while checkWU is
        /// on. Only a config-only-entitled TM at or above the minimum that passes the update check
        /// gets Deployer.
        /// </summary>
        private static void ComputeState()
        {
            if (!InfUtils.IsFusionTADriverInstalled(false))
            {
                Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Not a fusion device");

                _state = new InstallState(Components.Allowed);   // InfDeployer not present so it is safe to say that everything is allowed
                return;
            }

            var configReader = TAIConfig.GetInstance();
            var flowLogic = InfLogicFlow.Compute;
            // If reading flowlogic throws, the default Compute is kept, which runs the detailed
            // checks in the default branch.
            try
            {
                flowLogic = configReader.ReadObject<InfLogicFlow>("FusionNullDriver.tpcore.flowlogic");
            }
            catch { }

            var minVersion = configReader.ReadObject<Version>("FusionNullDriver.tpcore.minversion");
            if (minVersion == null)
            {
                // Used when the config supplies no minimum TM version.
                minVersion = new Version("3.21.1325");
            }

            // checkWU defaults to true when the setting is absent, so Windows Update is checked
            // unless config turns the check off.
            var settings = new
            {
                logicFlow = flowLogic,
                minVersion = minVersion,
                checkWU = configReader.ReadBool("FusionNullDriver.tpcore.checkwu") ?? true
            };

            switch (settings.logicFlow)
            {
                case InfLogicFlow.Blocked:
                    Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Config blocks all inf replacements");

                    _state = new InstallState(Components.None);   // config file says don't replace inf
                    break;

                case InfLogicFlow.Allowed:
                    Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Config allows all MSI installations");

                    _state = new InstallState(Components.Allowed);    // allowed from config file
                    break;

                case InfLogicFlow.Stalled:
                    Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Config stalls all operations");

                    _state = new InstallState(Components.NoOp); // all Installers come in in stalled state
                    break;

                case InfLogicFlow.Disabled:
                    Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Feature Disabled");

                    _state = new InstallState(Components.Disabled); // Disable completely auto service update
                    break;

                default:

                    if (!ProcessInfo.IsSHServicePresent())
                    {
                        Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: TPCore is not present on the system");

                        _state = new InstallState(Components.Allowed);    // tpcore not present on the system so it is safe to say that everything is allowed
                        break;
                    }

                    // A failed lookup is treated as version 0.0, which the next check reads as TM
                    // not installed.
                    if (!ServiceFactoryImpl.GetInstalledVersion(MFDSource.TMService, out Version tmVersion, out InstallerType installerType))
                    {
                        tmVersion = new Version();
                    }

                    if (tmVersion == new Version())
                    {
                        Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: TM is not installed. Continue with MSI");

                        _state = new InstallState(Components.Allowed);    // tm not present, try to install through MSI
                        break;
                    }

                    // Example: TM 3.20.500 is below the default 3.21.1325, so MSI installation
                    // stays allowed.
                    if (tmVersion < settings.minVersion)
                    {
                        Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: TM version does not support inf service");

                        _state = new InstallState(Components.Allowed);    // old tm not supporting inf design, continue with MSIs
                        break;
                    }

                    var entitled = EntitlementHelper.HasConfigOnlyEntitlements();

                    // A null entitlement result defers to the enroll config. Anything other than
                    // true from EnrollConfigExists falls through to NoOp.
                    if (entitled == null)
                    {
                        if (TMUtils.EnrollConfigExists() == true)
                        {
                            Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Enroll config found. Replace INF with MSI");

                            _state = new InstallState(Components.Allowed);   // tm's enroll config exists but Entitlements dont have entries in it
                            break;
                        }

                        Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: No entitlement was found; skip taking any action");

                        _state = new InstallState(Components.NoOp); // not entitled to take any action
                        break;
                    }

                    // False means the entitlements are not config-only, so MSI installs are
                    // allowed.
                    if (!(bool)entitled)
                    {
                        Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: Atleast one entitlement found to Replace INF with MSI");

                        _state = new InstallState(Components.Allowed);    // at least 1 entitlements is missing, cannot go to INF-only mode
                        break;
                    }

                    // Skipped entirely when checkWU is false.
                    if (settings.checkWU && !WindowsUpdate.ISWUEnabled())
                    {
                        Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: WU found inactive. Replace INF with MSI");

                        _state = new InstallState(Components.Allowed);    // WU is off, cannot go to INF-only mode
                        break;
                    }

                    Log.Info($"::{nameof(InstallState)}.{nameof(CurrentState)}:: No additional entitlement(s) found; No MSI will be installed; continue with INF");

                    _state = new InstallState(Components.Deployer);
                    break;
            }
        }
    }
}
