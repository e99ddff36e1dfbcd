using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace FenraRa.Launcher.Core
{
    /// <summary>
    /// Display choices, in the game folder where the game reads them. Property names are lowercase
    /// because the serializer writes them unchanged for the page and the game.
    /// </summary>
    public class GameSettings
    {
        private static readonly string FilePath = Path.Combine(LauncherConfig.GameDir, "settings.json");

        public int monitor { get; set; }
        /// <summary>"WxH"; empty means the monitor's current size.</summary>
        public string resolution { get; set; } = "";
        public bool fullscreen { get; set; } = true;

        public static GameSettings Load()
        {
            try
            {
                if (File.Exists(FilePath)) { return new JavaScriptSerializer().Deserialize<GameSettings>(File.ReadAllText(FilePath)) ?? new GameSettings(); }
            }
            catch (Exception ex) { Logger.Warn("Configuracoes ilegiveis, usando o padrao: " + ex.Message); }
            return new GameSettings();
        }

        /// <summary>Fixes what the monitors can't take, then writes the file.</summary>
        public void Save(List<MonitorInfo> monitors)
        {
            MonitorInfo m = monitors.FirstOrDefault(x => x.index == monitor)
                ?? monitors.FirstOrDefault(x => x.primary) ?? monitors.FirstOrDefault();
            if (m != null)
            {
                monitor = m.index;
                if (m.modes == null || !m.modes.Contains(resolution)) { resolution = m.width + "x" + m.height; }
            }
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
            Logger.Info("Configuracoes salvas: monitor " + monitor + ", " + resolution + (fullscreen ? ", tela cheia" : ", janela"));
        }
    }
}
