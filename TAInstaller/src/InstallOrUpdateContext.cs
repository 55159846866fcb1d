/*
 * Inputs that each install-or-update strategy checks in CanHandle.
 */
using System;
using TAInstaller.Enums;

public class InstallOrUpdateContext
{
    public bool UpdateCriteria { get; set; }
    public Version InstalledVersion { get; set; }
    public MFDSource Source { get; set; }
}
