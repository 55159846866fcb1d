/*
 * Two delegates: one passes an ApplicationInstallResult as sender, the other an IAppEventManager
 * with any number of EventArgs.
 */
using System;
using TAInstaller.Interfaces;
using TAInstaller.Ring;

namespace TAInstaller
{
    internal delegate void UpdateAppInstallResult(ApplicationInstallResult sender, EventArgs args);

    public delegate void UpdatePropertyEventHandler(IAppEventManager sender, params EventArgs[] values);
}
