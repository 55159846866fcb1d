/*
 * Numeric codes grouped by SMBIOS table: SMBIOSRawTable names the tables, and the enums named
 * after those tables give a number to each field name.
 */
namespace TAInstaller.Model
{
    public enum SMBIOSRawTable
    {
        /// <summary>
        /// Provides BIOS information including information about:
        /// </summary>
        BIOS,
        SystemInformation = 0x0001,
        Processor = 0x0004,
        BIOSLanguageinformation = 0x000D,
    }

    public enum Processor
    {
        SocketDesignation = 0x04,
        Type = 0x05,
        Family = 0x06,
        Voltage = 0x11,
        Upgrade = 0x19
    }

    public enum BIOS
    {
        Vendor = 0x04,
        BIOSVersion = 0x05,
        BIOSReleasedate = 0x08
    }

    public enum SystemInformation
    {
        Manufacturer = 0x04,
        ProductName = 0x05,
        Version = 0x06,
        /// <summary>
        /// Follows Version at 6, so SerialNumber is 7 and UUID is 8.
        /// </summary>
        SerialNumber,
        UUID,
        WakeUptype = 0x18,
        /// <summary>
        /// Follows WakeUptype, so SKUNumber is 0x19 and Family is 0x1A.
        /// </summary>
        SKUNumber,
        Family
    }

    public enum BIOSLanguageinformation
    {
        AvailableLanguages = 0x04,
        /// <summary>
        /// Follows AvailableLanguages, so it is 5.
        /// </summary>
        LanguageFormat,
        CurrentLanguage = 0x15
    }
}
