using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace digiSignProcess
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Loaded first so settings are available before registration and logging.
            EnvFile.Load();
            RegisterCustomProtocol();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Detect ontikdigisign:// startup URL.
            string protocolUrl = null;
            if (args.Length > 0 && args[0].StartsWith("ontikdigisign://", StringComparison.OrdinalIgnoreCase))
                protocolUrl = args[0];

            // A second launch exits here rather than competing with the running window, after
            // asking the running instance to show itself; a protocol URL is not handed over.
            if (!SingleInstance.TryAcquire())
            {
                // Launch while already running, plain or from a link: surface the existing window.
                SingleInstance.SignalExistingToShow();
                AppLog.Info("Sellanex DigiSign đã đang chạy — thoát bản mở thêm" + (protocolUrl != null ? " (mở từ trình duyệt)." : "."));
                return;
            }

            try
            {
                var form = new Form1(protocolUrl);
                SingleInstance.ListenForShowRequests(form.ShowFromOtherInstance);
                Application.Run(form);
            }
            finally
            {
                // Release runs even if the form throws, so a crashed run does not block the next
                // launch.
                SingleInstance.Release();
            }
        }

        /// <summary>
        /// Registers the ontikdigisign:// URL protocol for the current per-user registry
        /// hive (HKCU\Software\Classes) so a deep link can launch this app.
        /// Does nothing if already registered; never throws.
        /// </summary>
        private static void RegisterCustomProtocol()
        {
            try
            {
                using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", writable: true))
                {
                    if (classes == null) return; // hive locked down/unsupported — leave it alone
                    using (RegistryKey existing = classes.OpenSubKey(@"ontikdigisign"))
                    {
                        // An existing key is left untouched even if its command points at an older
                        // executable path, so moving the app leaves the link launching the old
                        // location.
                        if (existing != null) return; // already registered, nothing to do
                    }

                    using (RegistryKey proto = classes.CreateSubKey(@"ontikdigisign"))
                    {
                        if (proto == null) return;
                        proto.SetValue("", "URL:Sellanex DigiSign");
                        // The empty "URL Protocol" value is what marks this key as a link scheme
                        // rather than a plain file class.
                        proto.SetValue("URL Protocol", "");
                        using (RegistryKey cmd = proto.CreateSubKey(@"shell\open\command"))
                        {
                            if (cmd == null) return;
                            string exePath = Application.ExecutablePath;
                            // Quoting both the path and %1 keeps paths with spaces and the whole
                            // URL as one argument each, which Main expects in args[0].
                            cmd.SetValue("", $"\"{exePath}\" \"%1\"");
                        }
                    }
                }
            }
            catch (Exception) { /* protocol deep link is a convenience — never crash startup */ }
        }
    }
}
