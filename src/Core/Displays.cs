/*
 * Builds one MonitorInfo per screen from the Windows Forms bounds and working area, then asks
 * user32 EnumDisplaySettings for the current refresh rate and every supported resolution.
 * Resolutions are kept as distinct "WxH" strings in the order the driver lists them. If the query
 * throws or lists nothing, the screen's current size becomes the only mode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenraRa.Launcher.Core
{
    public static class Displays
    {
        /// <summary>One entry per screen, in Screen.AllScreens order.</summary>
        public static List<MonitorInfo> GetMonitors()
        {
            var list = new List<MonitorInfo>();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                Screen s = screens[i];
                var info = new MonitorInfo
                {
                    index = i, name = "Monitor " + (i + 1) + (s.Primary ? " (principal)" : ""), device = s.DeviceName,
                    primary = s.Primary, width = s.Bounds.Width, height = s.Bounds.Height,
                    workWidth = s.WorkingArea.Width, workHeight = s.WorkingArea.Height, modes = new List<string>()
                };
                try
                {
                    // dmSize must hold the struct size (220) before the call, so the API knows
                    // which DEVMODE layout it may fill.
                    var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                    if (EnumDisplaySettings(s.DeviceName, ENUM_CURRENT_SETTINGS, ref mode)) { info.refresh = mode.dmDisplayFrequency; }
                    // Mode numbers count up from 0 until the call returns false. The same width
                    // and height repeat for each colour depth and frequency, so only the first of
                    // each size is kept.
                    for (int n = 0; EnumDisplaySettings(s.DeviceName, n, ref mode); n++)
                    {
                        string size = mode.dmPelsWidth + "x" + mode.dmPelsHeight;
                        if (!info.modes.Contains(size)) { info.modes.Add(size); }
                    }
                }
                catch (Exception ex) { Logger.Warn("Modos de video indisponiveis (" + s.DeviceName + "): " + ex.Message); }
                // Reached when the enumeration threw or returned no mode; a 1920x1080 screen then
                // lists just "1920x1080".
                if (info.modes.Count == 0) { info.modes.Add(info.width + "x" + info.height); }
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Passed as modeNum to read the mode in use instead of an indexed one.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>DEVMODEW (220 bytes), only the fields read here.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 220)]
        private struct DEVMODE
        {
            [FieldOffset(68)] public short dmSize;
            [FieldOffset(172)] public int dmPelsWidth;
            [FieldOffset(176)] public int dmPelsHeight;
            [FieldOffset(184)] public int dmDisplayFrequency;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);
    }
}
