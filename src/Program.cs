/*
 * Starts a Windows Forms shell hosting ShellForm after opting the process into DPI awareness, and
 * supplies the ShellConfig helpers the rest of the program shares. ShellConfig keeps per-user
 * state under the roaming application-data folder: a browser profile directory and an append-only
 * log. It reads settings from shell.config.json beside the executable with a plain string scan
 * rather than a JSON parser. Tool directories are found by probing a configured path, then a
 * bundled one, then a fixed development path, each accepted only if its marker script exists.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MedAssistantShell
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [STAThread]
        static void Main()
        {
            // The catch covers the case where the newer per-context entry point cannot be called,
            // falling back to the legacy system-wide DPI call; any failure there is ignored and
            // the app runs DPI-unaware.
            try
            {
                if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                {
                    SetProcessDPIAware();
                }
            }
            catch
            {
                try
                {
                    SetProcessDPIAware();
                }
                catch
                {
                }
            }

            // DPI awareness is set above, before this point, because it must be in place before
            // any window exists; SetCompatibleTextRenderingDefault likewise must run before any
            // control is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ShellForm());
        }
    }

    internal static class ShellConfig
    {
        /// <summary>
        /// Returned whenever the config file is missing, lacks a usable server value, or cannot be
        /// read.
        /// </summary>
        private const string FallbackServer = "https://assistant-server.example";
        public const string ShellVersion = "20261112-desktop";

        /// <summary>
        /// Creates the folder on every call; CreateDirectory does nothing if it already exists, so
        /// callers can rely on the path being present.
        /// </summary>
        public static string RootDir()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MedAssistantShell");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string BrowserDir()
        {
            string dir = Path.Combine(RootDir(), "browser");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string LogFile()
        {
            return Path.Combine(RootDir(), "shell.log");
        }

        /// <summary>
        /// Any write failure is swallowed, so logging can never throw into a caller.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                File.AppendAllText(LogFile(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static string LoadServerUrl()
        {
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shell.config.json");
                if (!File.Exists(configPath))
                {
                    // The first run writes a default file holding the fallback, so later runs read
                    // the same value back from disk.
                    File.WriteAllText(configPath, "{\r\n  \"server\": \"" + FallbackServer + "\"\r\n}\r\n", Encoding.UTF8);
                    return FallbackServer;
                }

                string json = File.ReadAllText(configPath, Encoding.UTF8);
                int keyIdx = json.IndexOf("\"server\"", StringComparison.OrdinalIgnoreCase);
                if (keyIdx < 0) return FallbackServer;
                int colon = json.IndexOf(':', keyIdx);
                if (colon < 0) return FallbackServer;
                int q1 = json.IndexOf('"', colon + 1);
                int q2 = q1 < 0 ? -1 : json.IndexOf('"', q1 + 1);
                if (q1 < 0 || q2 <= q1) return FallbackServer;
                string value = json.Substring(q1 + 1, q2 - q1 - 1).Trim();
                return value.Length > 0 ? value : FallbackServer;
            }
            catch (Exception err)
            {
                Log("读取配置失败: " + err.Message);
                return FallbackServer;
            }
        }

        /// <summary>
        /// Uses the same scan as LoadServerUrl but never creates the file, and returns the given
        /// fallback, which may be null, on any failure without logging.
        /// </summary>
        public static string ConfigString(string key, string fallback)
        {
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shell.config.json");
                if (!File.Exists(configPath)) return fallback;
                string json = File.ReadAllText(configPath, Encoding.UTF8);
                // Matching the key with its quotes keeps "server" from matching a longer key such
                // as "serverUrl".
                int keyIdx = json.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
                if (keyIdx < 0) return fallback;
                int colon = json.IndexOf(':', keyIdx);
                if (colon < 0) return fallback;
                int q1 = json.IndexOf('"', colon + 1);
                int q2 = q1 < 0 ? -1 : json.IndexOf('"', q1 + 1);
                if (q1 < 0 || q2 <= q1) return fallback;
                string value = json.Substring(q1 + 1, q2 - q1 - 1).Trim();
                return value.Length > 0 ? value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns null when no candidate holds run_selection.py, so callers must handle a missing
        /// tool directory.
        /// </summary>
        public static string CruiseToolsDir()
        {
            string configured = ConfigString("cruiseToolsDir", null);
            if (!string.IsNullOrEmpty(configured) && File.Exists(Path.Combine(configured, "run_selection.py")))
                return configured;
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "his-cruise");
            if (File.Exists(Path.Combine(bundled, "run_selection.py"))) return bundled;
            string devPath = @"D:\ai-medical-assistant\tools\his-cruise";
            if (File.Exists(Path.Combine(devPath, "run_selection.py"))) return devPath;
            return null;
        }

        public static string HisDecoderDir()
        {
            string configured = ConfigString("hisDecoderDir", null);
            if (!string.IsNullOrEmpty(configured) && File.Exists(Path.Combine(configured, "send_to_his.py")))
                return configured;
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "his-decoder");
            if (File.Exists(Path.Combine(bundled, "send_to_his.py"))) return bundled;
            string devPath = @"D:\ai-medical-assistant\tools\his-decoder";
            if (File.Exists(Path.Combine(devPath, "send_to_his.py"))) return devPath;
            return null;
        }

        public static string PythonExe()
        {
            // The default "python" is a bare name, so it must be findable on PATH when launched.
            return ConfigString("pythonExe", "python");
        }
    }
}
