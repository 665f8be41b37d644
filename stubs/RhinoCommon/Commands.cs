// Stand-in for RhinoCommon's commands, plug-ins and Rhino.UI (Rhino is a CAD program that can't run
// here): only the members the FenreNo plug-in calls; not the product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>How the host runs a command typed on its command line.</summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino
{
    /// <summary>String settings kept per plug-in.</summary>
    public class PersistentSettings
    {
        internal readonly Dictionary<string, string> Values = new(StringComparer.Ordinal);

        public string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var value) ? value : defaultValue;
        public void SetString(string key, string value) => Values[key] = value;
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }

    public abstract class PlugIn
    {
        private PersistentSettings? _settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        /// <summary>A small file under the user's application data folder, one "key=value" a line.</summary>
        private string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RhinoHost", GetType().Assembly.GetName().Name + ".settings");

        /// <summary>Read back from the settings file on first use, so saved values survive a restart.</summary>
        public PersistentSettings Settings
        {
            get
            {
                if (_settings is not null) return _settings;
                _settings = new PersistentSettings();
                if (File.Exists(SettingsPath))
                    foreach (var pair in File.ReadAllLines(SettingsPath).Select(l => l.Split('=', 2)).Where(p => p.Length == 2))
                        _settings.SetString(pair[0], pair[1]);
                return _settings;
            }
        }

        public void SaveSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllLines(SettingsPath, Settings.Values.Select(entry => entry.Key + "=" + entry.Value));
        }
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>No main window here: dialogs are shown on the console.</summary>
        public static Eto.Forms.Window? MainWindow => null;
    }
}
