/*
 * Decides whether the user is busy by combining several Windows signals: a WNF state query through
 * ntdll, the shell's user notification state, camera and microphone consent-store entries that
 * show an unfinished use, and the global toast setting. Each boolean check swallows its exceptions
 * and answers false on any failure. IsUserBusy evaluates the checks with short-circuit OR in a
 * fixed order and stops at the first true.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace TordeTec
{
    internal static class Busy
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct WNF_STATE_NAME
        {
            // Our actual state name:
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public UInt32[] Data;

            /// <summary>
            /// Packs the two 32-bit halves into the two-element array that the ByValArray
            /// marshalling (SizeConst = 2) lays out inline.
            /// </summary>
            public WNF_STATE_NAME(UInt32 Data1, UInt32 Data2)
            {
                this = new WNF_STATE_NAME();
                Data = new UInt32[] { Data1, Data2 };
            }
        }

        public enum FocusAssistState
        {
            NOT_SUPPORTED = -2,
            FAILED = -1,
            OFF,
            PRIORITY_ONLY,
            ALARMS_ONLY
        }

        public enum QUERY_USER_NOTIFICATION_STATE
        {
            QUNS_NOT_PRESENT = 1,
            QUNS_BUSY,
            QUNS_RUNNING_D3D_FULL_SCREEN,
            QUNS_PRESENTATION_MODE,
            QUNS_ACCEPTS_NOTIFICATIONS,
            QUNS_QUIET_TIME
        }

        public struct WNF_TYPE_ID
        {
            public Guid TypeId;
        }

        public const int S_OK = 0;

        [DllImport("NtDll.dll", SetLastError = true)]
        static extern UInt32 NtQueryWnfStateData(
            IntPtr pStateName,
            IntPtr pTypeId,
            IntPtr pExplicitScope,
            out UInt32 nChangeStamp,
            out IntPtr pBuffer,
            ref UInt32 nBufferSize
        );

        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE pquns);

        public static FocusAssistState GetFocusAssistState()
        {
            var wnfStateName = new WNF_STATE_NAME(0xA3BF1C75, 0xD83063E);
            // The state data is written straight into pBuffer, so the buffer size passed is one
            // pointer wide.
            UInt32 bufferSize = (UInt32)Marshal.SizeOf(typeof(IntPtr));

            IntPtr stateNamePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WNF_STATE_NAME)));

            Marshal.StructureToPtr(wnfStateName, stateNamePtr, false);

            UInt32 SQSResult = NtQueryWnfStateData(stateNamePtr, IntPtr.Zero, IntPtr.Zero, out UInt32 nChangeStamp, out IntPtr pBuffer, ref bufferSize);

            // The unmanaged copy is freed before the status is inspected, so both return paths
            // release it.
            Marshal.FreeHGlobal(stateNamePtr);

            // Zero is NTSTATUS success. The pointer-sized result is narrowed to int and cast to
            // the enum without a range check, so 1 becomes PRIORITY_ONLY.
            if (SQSResult == 0)
            {
                return (FocusAssistState)(int)pBuffer;
            }

            return FocusAssistState.FAILED;
        }

        public static Boolean IsAssistInUse()
        {
            try
            {
                var FocusAssistState = GetFocusAssistState();
                // Only the two active modes count; OFF, FAILED or any other value falls through to
                // false.
                if (FocusAssistState == FocusAssistState.PRIORITY_ONLY || FocusAssistState == FocusAssistState.ALARMS_ONLY)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static Boolean IsFocusInUse()
        {
            try
            {
                // A failed HRESULT skips the state comparison and yields false.
                if (Busy.SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE userNotificationState) == Busy.S_OK)
                {
                    // Every listed state except QUNS_ACCEPTS_NOTIFICATIONS counts as busy; values
                    // outside the enum do not.
                    if (userNotificationState == QUERY_USER_NOTIFICATION_STATE.QUNS_NOT_PRESENT ||
                        userNotificationState == QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY ||
                        userNotificationState == QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN ||
                        userNotificationState == QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE ||
                        userNotificationState == QUERY_USER_NOTIFICATION_STATE.QUNS_QUIET_TIME)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }


        private static Boolean IsDeviceInUse(String deviceKey)
        {
            try
            {
                // A missing key leaves consentKey null, so the GetSubKeyNames call throws and the
                // catch returns false.
                using (var consentKey = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\{deviceKey}"))
                {
                    foreach (var identifier in consentKey.GetSubKeyNames())
                    {
                        using (var identifierKey = consentKey.OpenSubKey(identifier))
                        {
                            if (identifierKey.GetValueNames().Contains("LastUsedTimeStop"))
                            {
                                // A non-Int64 value reads as -1, so both 0 and an unreadable value
                                // count as in use, while a positive stop time is skipped.
                                if ((identifierKey.GetValue("LastUsedTimeStop") is Int64 LastUsedTimeStop ? (Int64)identifierKey.GetValue("LastUsedTimeStop") : -1) <= 0)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        private static Boolean IsQuietInUse()
        {
            try
            {
                using (var notificationKey = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Notifications\Settings"))
                {
                    if (notificationKey != null)
                    {
                        // Busy only when the value is an Int32 equal to 0; a missing or
                        // differently typed value becomes -1 and yields false.
                        return (notificationKey.GetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED") is Int32 toastsEnableState ? (Int32)notificationKey.GetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED") : -1)  == 0;
                    }
                }
            }
            catch { }
            return false;
        }

        public static Boolean IsUserBusy()
        {
            // The WNF and shell checks run first, and the registry is read only when both are
            // false.
            return IsAssistInUse() || IsFocusInUse() || IsDeviceInUse("microphone") || IsDeviceInUse(@"microphone\NonPackaged") || IsDeviceInUse("webcam") || IsDeviceInUse(@"webcam\NonPackaged") || IsQuietInUse();
        }
    }
}
