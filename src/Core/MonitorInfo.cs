/*
 * Plain data record for one display: its list index, two identifying strings, primary flag,
 * resolution, refresh rate, work-area size and supported modes as strings.
 */
using System.Collections.Generic;

namespace FenraRa.Launcher.Core
{
    public class MonitorInfo
    {
        public int index { get; set; }
        public string name { get; set; }
        public string device { get; set; }
        public bool primary { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public int refresh { get; set; }
        public int workWidth { get; set; }
        public int workHeight { get; set; }
        public List<string> modes { get; set; }
    }
}
