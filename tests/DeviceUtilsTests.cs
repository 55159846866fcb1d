using HPLogUploadTool.Utils;
using Microsoft.Win32;
using Xunit;

public class DeviceUtilsTests
{
    [Fact]
    public void SerialNumberComesFromThePolicyValue()
    {
        const string policyKey = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
        using (var key = Registry.LocalMachine.CreateSubKey(policyKey))
        {
            key.SetValue("serialNumber", "5CG1234XYZ");
        }
        try
        {
            Assert.Equal("5CG1234XYZ", DeviceUtils.GetDeviceSerialNumber());
        }
        finally
        {
            using (var key = Registry.LocalMachine.OpenSubKey(policyKey, true))
            {
                key.DeleteValue("serialNumber");
            }
        }
    }
}
