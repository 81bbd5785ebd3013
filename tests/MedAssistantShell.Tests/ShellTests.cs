using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace MedAssistantShell.Tests
{
    // The tests share shell.config.json beside the test assembly, so they stay in one class, which
    // xunit runs one test after another.
    public class ShellTests : IDisposable
    {
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string ConfigPath = Path.Combine(Base, "shell.config.json");
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(Base, "../../../../../stubs/tools"));
        private readonly string _temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ShellTests()
        {
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            File.Delete(ConfigPath);
            Directory.Delete(_temp, true);
            if (Directory.Exists(Path.Combine(Base, "tools"))) Directory.Delete(Path.Combine(Base, "tools"), true);
        }

        private static void Config(string json)
        {
            File.WriteAllText(ConfigPath, json);
        }

        private static void Call(Control control, string method, EventArgs args)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args });
        }

        // Types a line into the stand-in browser's box, as the page would post it, and returns the
        // shell's last reply to the page.
        private static Dictionary<string, object> Post(ShellForm shell, string json)
        {
            WebView2 web = shell.Controls.OfType<WebView2>().Single();
            TextBox input = web.Controls.OfType<TextBox>().Single();
            ListBox page = web.Controls.OfType<ListBox>().Single();
            input.Text = json;
            Call(input, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)page.Items[page.Items.Count - 1]);
        }

        // Runs the page's request with the shell shown as Main shows it, and hands the picker, once
        // it is open, to drive.
        private static Dictionary<string, object> Request(string json, Action<SelectionForm> drive = null)
        {
            using (var shell = new ShellForm())
            using (var timer = new Timer { Interval = 50 })
            {
                shell.Show();
                timer.Tick += (sender, e) =>
                {
                    SelectionForm picker = Application.OpenForms.OfType<SelectionForm>().FirstOrDefault();
                    if (picker == null) return;
                    timer.Stop();
                    drive(picker);
                    // A picker that the drive left open would hang the test; closing it cancels.
                    picker.Close();
                };
                if (drive != null) timer.Start();
                return Post(shell, json);
            }
        }

        private static void Drag(SelectionForm picker, int x1, int y1, int x2, int y2)
        {
            Call(picker, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            Call(picker, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
            Call(picker, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
        }

        [Fact]
        public void ShellNavigatesToConfiguredServer()
        {
            Config("{ \"server\": \"https://assistant.test/app\" }");
            using (var shell = new ShellForm())
            {
                shell.Show();
                Assert.Equal("https://assistant.test/app", shell.Controls.OfType<WebView2>().Single().Source.ToString());
                Assert.Contains(ShellConfig.ShellVersion, shell.Text);
            }
            Assert.Contains(ShellConfig.ShellVersion + "，地址 https://assistant.test/app", File.ReadAllText(ShellConfig.LogFile()));
        }

        [Fact]
        public void SelectionRepliesWithTheDraggedBoxRead()
        {
            Config("{ \"cruiseToolsDir\": \"" + Path.Combine(Stubs, "his-cruise") + "\", \"pythonExe\": \"python3\" }");
            bool keptOpen = false;
            var reply = Request("{\"type\":\"selection\"}", picker =>
            {
                Drag(picker, 100, 80, 104, 120);
                keptOpen = picker.Visible && !picker.Confirmed;
                Drag(picker, 100, 80, 40, 120);
            });
            Assert.True(keptOpen);
            Assert.Equal(true, reply["ok"]);
            Assert.StartsWith("60 × 40 像素", (string)reply["output"]);
        }

        [Fact]
        public void EscOnThePickerRepliesCancelled()
        {
            var reply = Request("{\"type\":\"selection\"}", picker => Call(picker, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
            Assert.Equal("selection", reply["type"]);
            Assert.Equal(false, reply["ok"]);
            Assert.Equal("已取消框选", reply["output"]);
        }

        [Fact]
        public void SendToHisDeliversTheText()
        {
            File.Copy(Path.Combine(Stubs, "his-decoder", "send_to_his.py"), Path.Combine(_temp, "send_to_his.py"));
            Config("{ \"hisDecoderDir\": \"" + _temp + "\", \"pythonExe\": \"python3\" }");
            var reply = Request("{\"type\":\"sendToHis\",\"text\":\"主诉：头痛三天\"}");
            Assert.Equal(true, reply["ok"]);
            Assert.Equal("主诉：头痛三天\n", File.ReadAllText(Path.Combine(_temp, "his-inbox.txt")));
        }

        [Fact]
        public void ToolFailuresReplyNotOkAndAreLogged()
        {
            Config("{ \"hisDecoderDir\": \"" + _temp + "\", \"pythonExe\": \"python3\" }");
            var reply = Request("{\"type\":\"sendToHis\",\"text\":\"x\"}");
            Assert.Equal(false, reply["ok"]);
            Assert.Equal("未找到工具 send_to_his.py", reply["output"]);
            Assert.EndsWith("未找到工具 send_to_his.py\r\n", File.ReadAllText(ShellConfig.LogFile()));

            File.WriteAllText(Path.Combine(_temp, "send_to_his.py"), "import sys\nsys.exit('HIS 不可用')\n");
            reply = Request("{\"type\":\"sendToHis\",\"text\":\"x\"}");
            Assert.Equal(false, reply["ok"]);
            Assert.Equal("HIS 不可用\n", reply["output"]);
        }

        [Fact]
        public void LoadServerUrlWritesDefaultOnlyWhenMissingAndFallsBack()
        {
            string fallback = ShellConfig.LoadServerUrl();
            Assert.Contains("\"server\": \"" + fallback + "\"", File.ReadAllText(ConfigPath));
            Assert.Equal("https://assistant-server.example", fallback);

            foreach (string json in new[] { "{ \"server\": \" \" }", "{ \"pythonExe\": \"python3\" }" })
            {
                Config(json);
                Assert.Equal(fallback, ShellConfig.LoadServerUrl());
                Assert.Equal(json, File.ReadAllText(ConfigPath));
            }
        }

        [Fact]
        public void ToolFolderCountsOnlyWithItsMarkerScriptConfiguredFirst()
        {
            string bundled = Path.Combine(Base, "tools", "his-cruise");
            Config("{ \"cruiseToolsDir\": \"" + _temp + "\" }");
            Assert.Null(ShellConfig.CruiseToolsDir());

            Directory.CreateDirectory(bundled);
            File.WriteAllText(Path.Combine(bundled, "run_selection.py"), "");
            Assert.Equal(bundled, ShellConfig.CruiseToolsDir());

            File.WriteAllText(Path.Combine(_temp, "run_selection.py"), "");
            Assert.Equal(_temp, ShellConfig.CruiseToolsDir());
        }
    }
}
