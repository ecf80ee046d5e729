using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ResSync
{
    /// <summary>
    /// Win32 display wrapper: reads and changes the mode of the target monitor (TargetDevice, ""
    /// = primary), lists monitors and their modes, and toggles the monitor's PnP device.
    /// Called from the detection thread and the UI thread; it keeps no state but TargetDevice.
    /// </summary>
    public static class DisplayApi
    {
        public sealed class MonitorInfo
        {
            public string DeviceName;
            public string Label;
        }

        static volatile string _target = "";
        /// <summary>Chosen monitor device name, such as \\.\DISPLAY2; "" means the primary.</summary>
        public static string TargetDevice
        {
            get { return _target; }
            set { _target = value ?? ""; }
        }

        const int ENUM_CURRENT_SETTINGS = -1;
        const int DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
        const int CDS_UPDATEREGISTRY = 0x01, CDS_TEST = 0x02;
        const int DISP_CHANGE_SUCCESSFUL = 0;
        const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
        static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
        static extern bool EnumDisplayDevices(string device, int devNum, ref DISPLAY_DEVICE displayDevice, int flags);

        [DllImport("shell32.dll")]
        static extern int SHQueryUserNotificationState(out int state);

        static DEVMODE NewDevMode()
        {
            DEVMODE dm = new DEVMODE();
            dm.dmDeviceName = ""; dm.dmFormName = "";
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return dm;
        }

        /// <summary>Adapters attached to the desktop, in Windows' order.</summary>
        static List<DISPLAY_DEVICE> Devices()
        {
            List<DISPLAY_DEVICE> list = new List<DISPLAY_DEVICE>();
            for (int i = 0; i < 16; i++)
            {
                DISPLAY_DEVICE d = new DISPLAY_DEVICE();
                d.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                if (!EnumDisplayDevices(null, i, ref d, 0)) break;
                if ((d.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Normalises a device name so that two spellings compare equal: "" (auto) becomes the
        /// primary's real name. Unknown names are returned trimmed.
        /// </summary>
        public static string ResolveDeviceName(string name)
        {
            string n = (name ?? "").Trim();
            try
            {
                foreach (DISPLAY_DEVICE d in Devices())
                {
                    if (n.Length == 0 && (d.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0) return d.DeviceName;
                    if (string.Equals(d.DeviceName, n, StringComparison.OrdinalIgnoreCase)) return d.DeviceName;
                }
            }
            catch { }
            return n;
        }

        /// <summary>The device the mode calls act on: TargetDevice, or the primary when that is unset.</summary>
        static string Device()
        {
            string t = TargetDevice;
            return t.Length == 0 ? null : t;
        }

        /// <summary>After loading settings: a target monitor that is no longer attached falls back to the primary.</summary>
        public static void EnsureValidTargetDevice()
        {
            string t = TargetDevice;
            if (t.Length == 0) return;
            try
            {
                foreach (DISPLAY_DEVICE d in Devices())
                    if (string.Equals(d.DeviceName, t, StringComparison.OrdinalIgnoreCase)) return;
            }
            catch { return; }
            DiagnosticsLog.Warn("目标显示器已不存在，改用主显示器: " + t);
            TargetDevice = "";
        }

        public static IEnumerable<MonitorInfo> GetMonitors()
        {
            List<MonitorInfo> list = new List<MonitorInfo>();
            int n = 0;
            foreach (DISPLAY_DEVICE d in Devices())
            {
                n++;
                string label = d.DeviceName.Replace("\\\\.\\", "");
                DEVMODE dm = NewDevMode();
                if (EnumDisplaySettings(d.DeviceName, ENUM_CURRENT_SETTINGS, ref dm))
                    label += " (" + dm.dmPelsWidth + "×" + dm.dmPelsHeight + ")";
                if ((d.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0) label += Lang.T(" · 主显示器", " · primary", " · 主顯示器", " · プライマリ", " · 주 모니터", " · principal", " · primär", " · principal", " · основной");
                list.Add(new MonitorInfo { DeviceName = d.DeviceName, Label = label });
            }
            return list;
        }

        /// <summary>Current mode of the target device, or null when it can't be read.</summary>
        public static DisplayMode GetCurrentMode()
        {
            try
            {
                DEVMODE dm = NewDevMode();
                if (!EnumDisplaySettings(Device(), ENUM_CURRENT_SETTINGS, ref dm)) return null;
                return new DisplayMode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight, Frequency = dm.dmDisplayFrequency };
            }
            catch (Exception ex) { DiagnosticsLog.Exception("GetCurrentMode", ex); return null; }
        }

        static List<DisplayMode> Modes(string device)
        {
            List<DisplayMode> list = new List<DisplayMode>();
            DEVMODE dm = NewDevMode();
            for (int i = 0; i < 4096 && EnumDisplaySettings(device, i, ref dm); i++)
                list.Add(new DisplayMode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight, Frequency = dm.dmDisplayFrequency });
            return list;
        }

        public static bool IsResolutionSupported(int w, int h)
        {
            try
            {
                foreach (DisplayMode m in Modes(Device())) if (m.Width == w && m.Height == h) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Refresh rate to use at w×h on the device (null = target): the baseline when the monitor
        /// offers it there, else the highest rate it offers at that size; 0 when none is known.
        /// </summary>
        public static int PickFrequency(string device, int w, int h, int baselineHz)
        {
            int best = 0;
            try
            {
                foreach (DisplayMode m in Modes(device ?? Device()))
                {
                    if (m.Width != w || m.Height != h) continue;
                    if (baselineHz > 1 && m.Frequency == baselineHz) return baselineHz;
                    if (m.Frequency > best) best = m.Frequency;
                }
            }
            catch { }
            return best;
        }

        /// <summary>
        /// Switches the target device to w×h at freq Hz; freq 0 keeps the current rate when the
        /// monitor offers it at the new size and otherwise lets the driver choose. The mode is
        /// tested first, so one the monitor lacks is refused and the desktop stays as it was.
        /// </summary>
        public static bool ChangeResolution(int w, int h, int freq)
        {
            try
            {
                string dev = Device();
                DEVMODE dm = NewDevMode();
                if (!EnumDisplaySettings(dev, ENUM_CURRENT_SETTINGS, ref dm)) return false;
                if (freq <= 0)
                {
                    int keep = dm.dmDisplayFrequency;
                    freq = keep > 1 && PickFrequency(dev, w, h, keep) == keep ? keep : 0;
                }
                dm.dmPelsWidth = w;
                dm.dmPelsHeight = h;
                dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | (dm.dmBitsPerPel > 0 ? DM_BITSPERPEL : 0);
                if (freq > 0) { dm.dmDisplayFrequency = freq; dm.dmFields |= DM_DISPLAYFREQUENCY; }
                int r = ChangeDisplaySettingsEx(dev, ref dm, IntPtr.Zero, CDS_TEST, IntPtr.Zero);
                if (r != DISP_CHANGE_SUCCESSFUL)
                {
                    DiagnosticsLog.Warn("显示模式测试未通过(" + r + "): " + w + "x" + h + "@" + freq);
                    return false;
                }
                r = ChangeDisplaySettingsEx(dev, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
                if (r != DISP_CHANGE_SUCCESSFUL) DiagnosticsLog.Warn("ChangeDisplaySettingsEx 返回 " + r);
                return r == DISP_CHANGE_SUCCESSFUL;
            }
            catch (Exception ex) { DiagnosticsLog.Exception("ChangeResolution", ex); return false; }
        }

        /// <summary>
        /// True when the foreground application runs in exclusive (Direct3D) fullscreen, as the
        /// shell reports it; a borderless window reads as busy, not as D3D fullscreen.
        /// </summary>
        public static bool IsExclusiveFullscreen()
        {
            const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
            try
            {
                int state;
                return SHQueryUserNotificationState(out state) == 0 && state == QUNS_RUNNING_D3D_FULL_SCREEN;
            }
            catch { return false; }
        }

        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ---- Monitor PnP device (SetupAPI / cfgmgr32): disabling it gives a true 4:3 stretch ----
        static Guid GUID_DEVCLASS_MONITOR = new Guid("4d36e96e-e325-11ce-bfc1-08002be10318");
        const int DIGCF_PRESENT = 0x2, DIF_PROPERTYCHANGE = 0x12, DICS_ENABLE = 1, DICS_DISABLE = 2, DICS_FLAG_GLOBAL = 1;
        const int CM_PROB_DISABLED = 22;

        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }

        [StructLayout(LayoutKind.Sequential)]
        struct SP_PROPCHANGE_PARAMS { public int cbSize; public int InstallFunction; public int StateChange; public int Scope; public int HwProfile; }

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwnd, int flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(IntPtr set, ref SP_DEVINFO_DATA data, ref SP_PROPCHANGE_PARAMS p, int size);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiCallClassInstaller(int function, IntPtr set, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll")]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("cfgmgr32.dll")]
        static extern int CM_Get_DevNode_Status(out int status, out int problem, int devInst, int flags);

        /// <summary>
        /// The first monitor device of the system (the one the 4:3 stretch is about). Devices that
        /// are disabled stay listed, so it can be enabled again.
        /// </summary>
        static bool WithMonitorDevice(Func<IntPtr, SP_DEVINFO_DATA, bool> act)
        {
            IntPtr set = SetupDiGetClassDevs(ref GUID_DEVCLASS_MONITOR, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
            if (set == IntPtr.Zero || set == new IntPtr(-1)) return false;
            try
            {
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                return SetupDiEnumDeviceInfo(set, 0, ref data) && act(set, data);
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }

        public static bool SetMonitorDeviceEnabled(bool enable)
        {
            try
            {
                return WithMonitorDevice((set, data) =>
                {
                    SP_PROPCHANGE_PARAMS p = new SP_PROPCHANGE_PARAMS();
                    p.cbSize = 8; // the SP_CLASSINSTALL_HEADER part
                    p.InstallFunction = DIF_PROPERTYCHANGE;
                    p.StateChange = enable ? DICS_ENABLE : DICS_DISABLE;
                    p.Scope = DICS_FLAG_GLOBAL;
                    return SetupDiSetClassInstallParams(set, ref data, ref p, Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS)))
                        && SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref data);
                });
            }
            catch (Exception ex) { DiagnosticsLog.Exception("SetMonitorDeviceEnabled", ex); return false; }
        }

        public static bool IsMonitorDeviceDisabled()
        {
            try
            {
                return WithMonitorDevice((set, data) =>
                {
                    int status, problem;
                    return CM_Get_DevNode_Status(out status, out problem, data.DevInst, 0) == 0 && problem == CM_PROB_DISABLED;
                });
            }
            catch { return false; }
        }
    }
}
