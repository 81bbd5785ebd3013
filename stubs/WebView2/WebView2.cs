// Stand-in for the Microsoft.Web.WebView2 package (the Edge browser control), which cannot run
// off Windows. It renders nothing: the control shows the address it was told to navigate to and
// each message that the shell posts to the page; a line typed into the box at its bottom and sent
// with Enter reaches the shell as a message posted by the page. Only what ShellForm calls is here.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly ListBox _page;

        internal CoreWebView2(ListBox page)
        {
            _page = page;
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _page.Items.Add(webMessageAsJson);
        }

        internal void PostFromPage(string line)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly ListBox _page = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Bottom };
        private readonly Label _address = new Label { Dock = DockStyle.Top };
        private Uri _source;

        public WebView2()
        {
            // The control added first docks last, so the message list fills what is left.
            Controls.Add(_page);
            Controls.Add(_input);
            Controls.Add(_address);
            _input.KeyDown += (sender, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                CoreWebView2.PostFromPage(_input.Text);
                _input.Clear();
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                _address.Text = value.ToString();
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(_page);
            return Task.CompletedTask;
        }
    }
}
