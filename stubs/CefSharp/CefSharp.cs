// Stand-in for CefSharp (a Chromium browser, not served here): Cef's start and stop, its
// settings, and a ChromiumWebBrowser control that shows the address it was given.
using System;
using System.Windows.Forms;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string CachePath { get; set; }
        public bool CommandLineArgsDisabled { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public LogSeverity LogSeverity { get; set; }
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }
        public static CefSettings Settings { get; private set; }

        public static bool Initialize(CefSettings settings, bool performDependencyCheck = true, object browserProcessHandler = null)
        {
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Label
    {
        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Text = address;
        }

        public string Address { get; }

        /// <summary>Shows the window's title and the address on the console, where the stand-in of AutoCAD runs.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Console.WriteLine($"\n🌐 {FindForm()?.Text}: {Address}");
        }
    }
}
