/*
 * Runs an uninstall through VersionManager either silently or behind a dialog. SilentUninstall
 * sets _silent and calls the handler directly, so failures propagate to its caller. Uninstall sets
 * the UI culture first and hands the handler to the dialog, so failures there are only logged.
 */
using System;
using System.Globalization;

using TAInstaller.GUI;
using TAInstaller.Internationalization;
using TAInstaller.Telemetry;
using TAInstaller.Util;

namespace TAInstaller.Helpers
{
    public class UninstallHelper
    {
        private readonly string _deployerName;
        private readonly string _forwardArgs;
        private readonly VersionManager _versionManager;
        private readonly bool _infUninstall;
        private bool _silent;

        public UninstallHelper(VersionManager versionManager, string deployerName, string forwardArguments, bool InfUninstall = false)
        {
            _deployerName = deployerName;
            _forwardArgs = forwardArguments;
            _versionManager = versionManager;
            _infUninstall = InfUninstall;
        }

        public void SilentUninstall()
        {
            Log.Info("Uninstalling solution on quiet mode");
            _silent = true;
            UninstallHandler();
        }

        public void Uninstall()
        {
            Log.Info("Uninstalling solution on visible mode");

            //Initialize UI elements.
            TranslationSource.Instance.CurrentCulture = GetCultureToBeUsed();
            // The dialog receives UninstallHandler as a callback, and ShowDialog blocks until it
            // closes.
            new UninstallDialog(UninstallHandler).ShowDialog();
        }

        private CultureInfo GetCultureToBeUsed()
        {
            var currentUICulture = CultureInfo.CurrentUICulture;
            Log.Info("Current Operational System Culture:  [" + currentUICulture.Name + "]");
            Log.Info("UI will be localized using [" + currentUICulture.Name + "] culture");

            return currentUICulture;
        }

        /// <summary>
        /// Failures are logged; in quiet mode they are rethrown so the caller can tell a failed
        /// uninstall from a successful one.
        /// </summary>
        private void UninstallHandler()
        {
            try
            {
                // EventType is set before Uninstall is called so the uninstall sees it.
                _versionManager.EventType = EventType.UNINSTALL;
                _versionManager.Uninstall(_deployerName, _forwardArgs, _infUninstall);

                Log.Info("Uninstall execution finished with success");
            }
            catch (Exception e)
            {
                Log.Error("Problem executing Uninstall.");
                Log.Error(e.Message);
                Log.Error("Uninstall was cancelled.");
                // _silent is only ever set, never cleared, so after a SilentUninstall call every
                // later failure on this instance is rethrown.
                if (_silent)
                {
                    throw;
                }
            }
        }
    }
}
