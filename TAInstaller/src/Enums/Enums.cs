/*
 * Shared enums for install and uninstall results, policy reporting, telemetry tags and component
 * flags. Description attributes attach display text to values such as ErrorCodes and
 * ValidationStrategy. EnumMember attributes set the string that a serializer honoring them writes
 * for each value, which may differ from the member name; for example, ProxyStatic is written as
 * Proxy-Static. Members without explicit numbers count up from the previous member, so inserting
 * or reordering members shifts every later value, and enums marked [Flags] are meant to be
 * combined with bitwise OR.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace TAInstaller.Enums
{
    /// <summary>
    /// Critical file location strings to search assemblies
    /// </summary>
    internal enum CriticalFileLocation
    {
        Tools, // location of tools folder
        Agent, // location of agent folder
        Provider, // location of provider folder
        TAInstaller // location of the TA-Installer folder
    }

    /// <summary>
    /// validation strategies to process in a sequential way for signed files
    /// TAInstaller shows wrong way of validating files (signed files such as exe, dll, etc.)
    /// recommended way will do validation using usual pubkeys and then chainvalidation
    /// is performed
    /// </summary>
    internal enum ValidationStrategy
    {
        /// <summary>
        /// Unnumbered, so ValidateCertData is 0, ValidatePubKey 1 and ValidateThumbprint 2; the
        /// ValidatePubKey Description ends with a space, so any text compared against it must end
        /// with one too.
        /// </summary>
        [Description("validation by matching certificate data")]
        ValidateCertData,
        [Description("validation by matching public key ")]
        ValidatePubKey,
        [Description("validation by matching certificate thumbprint")]
        ValidateThumbprint
    }

    /// <summary>
    /// status of the install/update process being executed
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>
        /// Numbering starts at 1 and each later member adds one, so default(ErrorCodes) is 0 and
        /// matches no member; for example, DeserialzeFailedforVersionCatalog is 3.
        /// </summary>
        [Description("Install Failure")]
        InstallFailure = 1,
        [Description("Problem assigning Manifest")]
        ManifestAssigningFail,
        [Description("Deserialization failed for versioncatalog")]
        DeserialzeFailedforVersionCatalog,
        [Description("Problem generating Manifest from VersionCatalog")]
        ManifestFromVersionCatalog,
        [Description("Version Catalog Without Signature")]
        VersionCatalogWithoutSignature,

        /// <summary>
        /// CatalogCreationFailure is 6; this group runs through CopyInstallertoProgramFilesfolder
        /// at 15.
        /// </summary>
        [Description("No download of TM since catalog creation failed")]
        CatalogCreationFailure,
        [Description("Download files Error")]
        DownloadFailure,
        [Description("Files copying error")]
        FilesCopyingError,
        [Description("Executing preparation steps failure")]
        ExecutingPreStepsFailure,
        [Description("Assigning Catalog Error")]
        AssigningCatalogError,
        [Description("Updating HPSA and legacy ActiveHealth")]
        UpdateHPSAandLegacyActiveHealth,
        [Description("Creating registry entry Failure")]
        RegistryEntryCreateFailure,
        [Description("Updating current version Error")]
        UpdateCurrentVersionError,
        [Description("Client Install Executing fail")]
        ClientInstallExecuteFail,
        [Description("Copying installer to Program Files folder")]
        CopyInstallertoProgramFilesfolder,

        /// <summary>
        /// UninstallFailure is 16, and this group runs through DeletingTAInstallerError at 28.
        /// </summary>
        [Description("Uninstall Failure")]
        UninstallFailure,
        [Description("Removing from Windows Registry")]
        RemovingFromWindowsRegistry,
        [Description("Application uninstall command Failure")]
        ApplicationUninstallCommandFailure,
        [Description("Deleting ProgramFiles in InstallLocation Error")]
        DeleteProgramFilesinInstallLocationError,
        [Description("Deleting ProgramData Folder Error")]
        DeleteProgramDataFolderError,
        [Description("Remove service Failure")]
        RemoveServiceFailure,
        [Description("Entropy Registry backup Failure")]
        EntropyRegistryBackupFailure,
        [Description("Catalog files hash Error")]
        CatalogFilesHashError,
        [Description("Looking New Changed files from catalog")]
        NewChangedFilesfromCatalog,
        [Description("CriticalDependency files from catalog")]
        CriticalDependencyFilesfromCatalog,
        [Description("Deleting temporary files Failure")]
        DeletingTemporaryfilesFailure,
        [Description("Deleting Ghost Files ")]
        DeletingGhostFiles,
        [Description("Error deleting TA-Installer")]
        DeletingTAInstallerError,

        /// <summary>
        /// RunningPrepareforUpdate is 29; the group ends with UninstallSuccess at 38, a success
        /// outcome kept in this enum.
        /// </summary>
        [Description("Running prepare for update")]
        RunningPrepareforUpdate,
        [Description("Error running Finalize Update")]
        RunningFinalizeUpdate,
        [Description("Running Application Error")]
        RunningApplicationError,
        [Description("Verifying TAClient Signature")]
        VerifyingTAClientSignature,
        [Description("CASL Install or Update")]
        CASLInstallorUpdate,
        [Description("Uninstalling CASL Dependency")]
        UninstallingCASLDependency,
        [Description("Update TAInstaller Failure")]
        UpdateTAInstallerFailure,
        [Description("Install or Update process canceled")]
        InstallorUpdateProcessCancelled,
        [Description("Problem listing deployers")]
        ListingDeployers,
        [Description("Uninstalled Successfully")]
        UninstallSuccess,

        /// <summary>
        /// WebException is 39.
        /// </summary>
        [Description("Web Exception")]
        WebException,

        /// <summary>
        /// The three version outcomes take 40, 41 and 42 in the order listed.
        /// </summary>
        [Description("Invalid version found in ring. After grace period will move to latest or latest - 1")]
        InvalidVersion,
        [Description("Version found in Ring has expired or a higher version is found in Ring than installed. After grace period will move to latest or latest - 1")]
        ExpiredVersion,
        [Description("Version found in Ring has expired or a higher version is found in Ring than installed. Next day will move to latest or latest - 1")]
        GraceExpiredVersion,
        [Description("Unable to load local TAI-Config")]
        UnableToLoadLocalTaiConfig,
        [Description("Unable to download TAI-Config")]
        UnableToDownloadTaiConfig,
        [Description("Version set in policy is empty")]
        EmptyRegVersion,
        [Description("Fusion Device Found...")]
        FusionDevice,
        [Description("Decompress Content Error")]
        DecompressContentError,
        [Description("Entitlement(s) are set to continue with Fusion")]
        AllowFusionClient,
        [Description("Operation is not allowed")]
        NoOperationAllowed,
        [Description("Null driver install failed")]
        NullDriverInstallFailed,
        /// <summary>
        /// Last member, 51; a code appended after it takes 52 without shifting any existing value.
        /// </summary>
        [Description("Null driver uninstall failed")]
        NullDriverUninstallFailed
    }

    /// <summary>
    /// No explicit numbers: Version is 0, so default(PolicyEnum) is Version, not None, which is 4;
    /// Nullpolicy is 7.
    /// </summary>
    public enum PolicyEnum
    {
        [EnumMember(Value = "Version")]
        Version,

        [EnumMember(Value = "Proxy-Static")]
        ProxyStatic,

        [EnumMember(Value = "Proxy-Dynamic")]
        ProxyDynamic,

        [EnumMember(Value = "Proxy")]
        Proxy,

        [EnumMember(Value = "None")]
        None,

        [EnumMember(Value = "Version-non-ring")]
        VersionNonRing,

        [EnumMember(Value = "Unknown")]
        Unknown,

        [EnumMember(Value = "Nullpolicy")]
        Nullpolicy
    }

    /// <summary>
    /// Starts at 1, so PolicyRemoved is 3 and a zero value names no member.
    /// </summary>
    public enum EventOperation
    {
        [EnumMember(Value = "PolicyAdded")]
        PolicyAdded = 1,

        [EnumMember(Value = "PolicyUpdated")]
        PolicyUpdated,

        [EnumMember(Value = "PolicyRemoved")]
        PolicyRemoved
    }

    /// <summary>
    /// Runs from Missing at 1 to Updated at 4, so zero names no member.
    /// </summary>
    public enum Operation
    {
        [EnumMember(Value = "Missing")]
        Missing = 1,

        [EnumMember(Value = "Added")]
        Added,


        [EnumMember(Value = "Removed")]
        Removed,

        [EnumMember(Value = "Updated")]
        Updated
    }

    /// <summary>
    /// Runs from Inactive at 1 to NA at 6; PreExpiry and GraceExpired serialize as Pre-Expiry and
    /// Grace Expired, one with a hyphen and one with a space.
    /// </summary>
    public enum PolicyStatus
    {
        [EnumMember(Value = "Inactive")]
        Inactive = 1,

        [EnumMember(Value = "Active")]
        Active,


        [EnumMember(Value = "Pre-Expiry")]
        PreExpiry,

        [EnumMember(Value = "Expired")]
        Expired,

        [EnumMember(Value = "Grace Expired")]
        GraceExpired,

        [EnumMember(Value = "NA")]
        NA
    }

    /// <summary>
    /// None is 0 and so the default; Unknown is 4 and IE is 5.
    /// </summary>
    public enum MethodEnum
    {
        [EnumMember(Value = "None")]
        None,

        [EnumMember(Value = "Registry")]
        Registry,

        [EnumMember(Value = "GPO")]
        GPO,

        [EnumMember(Value = "Batch")]
        Batch,

        [EnumMember(Value = "Unknown")]
        Unknown,

        [EnumMember(Value = "IE")]
        IE 

    }

    public enum ActionEnum
    {
        [EnumMember(Value = "Initiated")]
        Initiated,

        [EnumMember(Value = "Completed")]
        Completed
    }

    /// <summary>
    /// Failure is 0, so an ActionStatusEnum left unset reads as Failure, not Success.
    /// </summary>
    public enum ActionStatusEnum
    {
        [EnumMember(Value = "Failure")]
        Failure,

        [EnumMember(Value = "Success")]
        Success
    }

    /// <summary>
    /// A plain sequence from CollectLogs at 0 to RenameFolder at 7, with no attributes.
    /// </summary>
    public enum RepairTaskType
    {
        CollectLogs,
        RemoveRegistryValue,
        RemoveRegistrySubkey,
        CreateOrUpdateRegistry,
        DeleteFile,
        RenameFile,
        DeleteFolder,
        RenameFolder
    }

    /// <summary>
    /// Byte-sized flags, so EnableLog | LogFailures is 5; Clear takes the top bit, 0x80, and no
    /// member uses 0x10 to 0x40.
    /// </summary>
    [Flags]
    internal enum FusionLogFlags : byte
    {
        None = 0,
        EnableLog = 1,
        ForceLog = 2,
        LogFailures = 4,
        LogResourceBinds = 8,
        Clear = 0x80,
    }

    /// <summary>
    /// The low bits 1, 2, 4 and 8 each mark one component, and Allowed and NonFusion both equal
    /// 0xf, all four combined. Blocked equals None at 0, so HasFlag(Blocked) is true for every
    /// value; NoOp and Stall share 0x1000000, so neither parsing nor formatting tells them apart.
    /// RestrictedSSOnly is TAMSI | SSOnly, and SSOnly is Deployer, which gives 1 | 4 = 5; an enum
    /// member may refer to one declared after it.
    /// </summary>
    [Flags]
    public enum Components
    {
        None = 0,
        TAMSI = 1,
        NullInf = 2,
        Deployer = 4,
        CASL = 8,
        NoOp = 0x1000000,
        Disabled = 0x2000000,
        Stall = 0x1000000,

        Blocked = 0,
        Allowed = 0xf,
        NonFusion = 0xf,
        RestrictedSSOnly = TAMSI | SSOnly,
        SSOnly = Deployer
    }

    internal enum InfLogicFlow
    {
        Compute,
        Blocked,
        Allowed,
        Stalled,
        Disabled
    }

    /// <summary>
    /// The values are distinct bits, 1, 2, 4 and 8, but the enum lacks [Flags], so a combined value
    /// such as Msi | Inf = 6 formats as the number 6 rather than as names.
    /// </summary>
    internal enum InstallerType : uint
    {
        None = 0,
        NonMsi = 1,
        Msi = 2,
        Inf = 4,
        NullInf = 8
    }

    /// <summary>
    /// Each source is its own bit, so TAService | TMService is 3 and all four sources together make
    /// 0xF.
    /// </summary>
    [Flags]
    public enum MFDSource {
        None = 0,
        /// <summary>
        /// Uses  <see cref="TAInstaller.TAServiceService"/> to do <see cref="MFD"/> like 
        /// install, uninstall and update of service
        /// </summary>
        TAService = 0x1,
        /// <summary>
        /// Allows to install, uninstall or update tm services <see cref="TMServiceService"/> using
        /// <see cref="ISCCommand.CreateService(string, System.Collections.Generic.KeyValuePair{string, string}[])"/>
        /// </summary>
        TMService = 0x2,
        WatchdogService = 0x4,

        PluginPkgInstaller = 0x8
    }

    /// <summary>
    /// client type will be used to process catalogs with json difference process
    /// </summary>
    public enum ClientType
    {
        /// <summary>
        /// None to indicate catalog and stuff not processed
        /// </summary>
        None,
        /// <summary>
        /// tachealthclient used client to assign different packages to client
        /// </summary>
        TAClient,
        /// <summary>
        /// Thin-Management client or Catalog manager to lock down certain resources
        /// </summary>
        TMClient,

        /// <summary>
        /// PluginPkgClient is 3, after None at 0, TAClient at 1 and TMClient at 2.
        /// </summary>
        PluginPkgClient

    }

    /// <summary>
    /// Marked [Flags], but Win10 is 3, the OR of Win7 and Win81, and Unknown is -1 with every bit
    /// set, so HasFlag(Win7) is true for both Win10 and Unknown; compare with == instead.
    /// </summary>
    [Flags]
    public enum OSTypeEnum
    {
        /// <summary>
        /// Unknown OS found by <see cref="OSVersion.WhichOSType(out System.Version)"/>
        /// </summary>
        Unknown = -1,
        Win7 = 1,
        Win81 = 2,
        Win10 = 3
    }

    /// <summary>
    /// Use this Enum for ETL Collection for different set type
    /// </summary>
    internal enum CollectionSet
    {
        [Description("Root Pinset")]
        RootPinset,
        [Description("Leaf Pinset")]
        LeafPinset,
        /// <summary>
        /// Shares the Root Pinset text with RootPinset, so the Description alone does not tell the
        /// two apart.
        /// </summary>
        [Description("Root Pinset")]
        RootPinsetEmbedded,
        [Description("TAIConfig.json Headers")]
        TAIConfigHeaderPinset
    }

    /// <summary>
    /// This enum to diffrentiate Http and Embedded Pinset process
    /// </summary>
    internal enum PinsetProcessType
    {
        Http,
        Embedded
    }
    /// <summary>
    /// Explicit 0 and 1, so TacClient is the default value.
    /// </summary>
    public enum MsiAppType
    {
        TacClient = 0,
        TmClient = 1,
    }
}
