/*
 * Starts Form1 on its own UI thread through UiForm, or the built executable through AppProcess,
 * and drives it the way a user or a web page would. The tests make HTTP calls to the local API,
 * click tray items and buttons found by reflection on private fields, and set environment
 * variables or files that the program reads at start. Tests run one at a time because they share
 * the current user's certificate store, the app data folder with port.txt and settings.json,
 * process-wide environment variables and one named single-instance mutex. Tests that change the
 * update URL or the auto-update switch put them back in a finally block, so later tests see the
 * usual values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using static Support;

/// <summary>The started program: window, tray, local API, deep link, .env, settings, updates.</summary>
public class AppTests
{
    [Fact]
    public void StartedProgramServesApiOnNextFreePortBehindTheKey()
    {
        // Holding 38911 with a listener of its own makes that port busy, so the program must move
        // on; the test expects a port from 38912 to 38950, written as plain digits to port.txt.
        using (var taken = new HttpListener())
        {
            taken.Prefixes.Add("http://127.0.0.1:38911/");
            taken.Start();
            using (var ui = new UiForm())
            {
                int port = ui.Port;
                Assert.InRange(port, 38912, 38950);
                Assert.Equal(port.ToString(), File.ReadAllText(PortFile));
                Assert.Equal("1.0.0", (string)Call(port, "GET", "/health")["version"]);
                Assert.Equal("1.0.0", (string)Call(port, "GET", "/version")["current"]);
                // key: null sends no X-Api-Key header at all, and even /health must then answer
                // 401 with a JSON error body.
                Assert.Equal("UNAUTHORIZED", (string)Call(port, "GET", "/health", key: null, status: 401)["error"]);
                Assert.Equal("UNAUTHORIZED", (string)Call(port, "GET", "/certs", key: "wrong", status: 401)["error"]);
                Assert.Equal("NOT_FOUND", (string)Call(port, "GET", "/nope", status: 404)["error"]);

                // The CORS preflight carries no key, yet it must get 204 with a wildcard origin
                // and X-Api-Key among the allowed headers, so that a browser page may send the key
                // on the real request.
                var preflight = new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:" + port + "/sign/text");
                preflight.Headers.Add("Origin", "https://hoadon.example");
                HttpResponseMessage res = new HttpClient().SendAsync(preflight).Result;
                Assert.Equal(204, (int)res.StatusCode);
                Assert.Equal("*", res.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Contains("X-Api-Key", res.Headers.GetValues("Access-Control-Allow-Headers").Single());
            }
        }
    }

    [Fact]
    public void CertificatesTabListsStandInAfterPlaceholderAndShowsItsDetails()
    {
        using (var ui = new UiForm())
        {
            // Item 0 is the placeholder text. The certificate is found by its serial at some index
            // above zero, and its display text starts with the common name.
            var combo = (ComboBox)ui.Field("cmbCerts");
            string[] items = ui.Ui(() => combo.Items.Cast<object>().Select(o => o.ToString()).ToArray());
            Assert.Equal("-- Chọn chứng thư số --", items[0]);
            int index = Array.FindIndex(items, i => i.Contains(Serial));
            Assert.True(index > 0);
            Assert.StartsWith("Cong ty Thu nghiem", items[index]);

            ui.Ui(() => combo.SelectedIndex = index);
            Func<string, string> text = name => ui.Ui(() => ((Label)ui.Field(name)).Text);
            Assert.Equal(Serial, text("lblSerialVal"));
            Assert.Equal("0101234567", text("lblTaxVal"));
            Assert.Contains("CN=Cong ty Thu nghiem", text("lblSubjectVal"));
            // The expected text is NotAfter as X509Certificate2 reports it, in local time,
            // formatted day/month/year with hours and minutes.
            Assert.Equal(StandInCert().NotAfter.ToString("dd/MM/yyyy HH:mm"), text("lblToVal"));
            Assert.Equal("Còn hiệu lực", text("lblStatusVal"));
            Assert.Equal("RSA 2048", text("lblAlgoVal"));

            // Going back to the placeholder must reset the detail labels to "-".
            ui.Ui(() => combo.SelectedIndex = 0);
            Assert.Equal("-", text("lblSerialVal"));
        }
    }

    [Fact]
    public void WindowHidesToTrayAndTrayShowsAboutAndExits()
    {
        // There is no using block here: the test ends the form itself through Ended and then
        // checks that the port went silent.
        var ui = new UiForm();
        int port = ui.Port;
        // Read off the UI thread: showing from the tray recreates the window handle on Mono, and an
        // Invoke that lands in between fails.
        Func<bool> visible = () => ui.Form.Visible;

        // Closing the window only hides it. The API must still answer afterwards, and the tray
        // item "Mở" brings the window back.
        ui.Ui(() => ui.Form.Close());
        Assert.False(visible());
        Assert.True(Answers(port));
        ui.Ui(() => ui.TrayItem("Mở").PerformClick());
        Assert.True(visible());

        ui.Ui(() => ui.Form.Close());
        // The double-click handler is private, so it is invoked by reflection with a left-button,
        // two-click MouseEventArgs and a null sender.
        ui.Ui(() => typeof(digiSignProcess.Form1).GetMethod("notifyIcon1_MouseDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(ui.Form, new object[] { null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) }));
        Assert.True(visible());

        // A second launch asks the running one to show itself (named handles: one process on Mono).
        ui.Ui(() => ui.Form.Close());
        // UiForm starts Form1 without Program.Main, so nothing holds the mutex yet and TryAcquire
        // succeeds. The test then plays both the running instance, by listening, and the second
        // launch, by signalling.
        Assert.True(SingleInstance.TryAcquire());
        SingleInstance.ListenForShowRequests(ui.Form.ShowFromOtherInstance);
        SingleInstance.SignalExistingToShow();
        WaitFor(visible);

        // So does a second launch from a deep link, run on a thread that does not own the mutex.
        ui.Ui(() => ui.Form.Close());
        // The mutex is read by reflection so that this thread, which acquired it, can release it
        // once the second launch has returned.
        var held = typeof(SingleInstance).GetField("_mutex", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        // Running the entry point on a new thread with a deep-link argument acts as a second
        // launch. Join must succeed within 20 seconds, so that launch returns rather than running
        // a window of its own, and the existing form must become visible.
        var second = new Thread(() => typeof(digiSignProcess.Form1).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "ontikdigisign://open?port=38920" } }));
        second.Start();
        Assert.True(second.Join(TimeSpan.FromSeconds(20)));
        WaitFor(visible);
        ((Mutex)held).ReleaseMutex();

        ui.Ui(() => ((Button)ui.Field("btnMenuAbout")).PerformClick());
        Assert.True(ui.Ui(() => ((Panel)ui.Field("pnlAbout")).Visible));
        Assert.StartsWith("Phiên bản v1.0.0", ui.Ui(() => ((Label)ui.Field("lblVersion")).Text));

        // Ended clicks the tray item "Thoát". The UI thread must end and the port must stop
        // answering, so exit also stops the API.
        Assert.True(ui.Ended());
        Assert.False(Answers(port));
    }

    [Fact]
    public void XmlStandardFollowsPageAndTrayIsSavedAndUsedAsDefault()
    {
        using (var ui = new UiForm())
        {
            var rdoDsig = (RadioButton)ui.Field("rdoDsig");
            var rdoXades = (RadioButton)ui.Field("rdoXades");
            var mnuDsig = (ToolStripMenuItem)ui.Field("mnuStdDsig");
            var mnuXades = (ToolStripMenuItem)ui.Field("mnuStdXades");
            string settings = Path.Combine(AppLog.AppDataDir, "settings.json");

            // The page radio is set to DSIG first, so the XAdES menu click below is a real change.
            ui.Ui(() => rdoDsig.Checked = true);
            ui.Ui(() => mnuXades.PerformClick());
            // The menu click writes the setting at once, both to SignSettings and to
            // settings.json. The radio and menu check marks follow later, hence the WaitFor.
            Assert.Equal("XADES", SignSettings.XmlStandard);
            Assert.Contains("XADES", File.ReadAllText(settings));
            WaitFor(() => ui.Ui(() => rdoXades.Checked && mnuXades.Checked && !mnuDsig.Checked));
            Assert.Equal("XADES", (string)Call(ui.Port, "GET", "/health")["defaultStandard"]);
            // The request names no standard, so it is signed with the saved default;
            // QualifyingProperties in the output shows XAdES was used.
            string xml = Convert.ToBase64String(Encoding.UTF8.GetBytes("<Inv><Data Id=\"D1\">1</Data><Sig/></Inv>"));
            string signed = (string)Call(ui.Port, "POST", "/sign/xml", new { serial = Serial, payloadBase64 = xml, xpathdata = "/Inv/Data", xpathsign = "/Inv/Sig" })["signed"];
            Assert.Contains("QualifyingProperties", Encoding.UTF8.GetString(Convert.FromBase64String(signed)));

            // The page moves the setting back; the menu follows. After the cutoff DSIG stays off.
            ui.Ui(() => rdoDsig.Checked = true);
            Assert.Equal("DSIG", SignSettings.XmlStandard);
            Assert.Contains("DSIG", File.ReadAllText(settings));
            // Whether DSIG stays selected depends on SignSettings.IsDsigAllowed: when it is true
            // the DSIG menu item is checked, otherwise the XAdES item stays checked.
            WaitFor(() => ui.Ui(() => mnuDsig.Checked == SignSettings.IsDsigAllowed && mnuXades.Checked != SignSettings.IsDsigAllowed));
        }
    }

    [Fact]
    public void SavedXmlStandardIsReadBackAtNextStart()
    {
        using (var app = new AppProcess("", psi =>
        {
            // settings.json is written into the program's folder under XDG_DATA_HOME before start,
            // so /health can only report XADES by reading that file.
            string dir = Path.Combine(psi.EnvironmentVariables["XDG_DATA_HOME"], "SellanexDigiSign");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"xmlStandard\":\"XADES\"}");
        }))
            Assert.Equal("XADES", (string)Call(app.WaitPort(), "GET", "/health")["defaultStandard"]);
    }

    [Fact]
    public void DeepLinkSetsPortAndKeyAndRegistersProtocol()
    {
        string classes = null;
        using (var app = new AppProcess("\"ontikdigisign://open?port=38920&apiKey=k1\"", psi =>
        {
            // With the environment key removed, apiKey=k1 from the deep link is the only key the
            // program can know.
            psi.EnvironmentVariables.Remove("SELLANEX_DIGISIGN_API_KEY");
            // A fresh Mono registry has no HKCU\Software\Classes; the program registers only into one.
            classes = Path.Combine(psi.EnvironmentVariables["HOME"], ".mono", "registry", "CurrentUser", "software", "classes");
            Directory.CreateDirectory(classes);
        }))
        {
            Assert.Equal(38920, app.WaitPort());
            Call(38920, "GET", "/health", key: "k1");
            // The protocol registration is read back from Mono's file-based registry. The command
            // value holds the quoted executable path and "%1", with the quotes XML-escaped.
            string command = File.ReadAllText(Path.Combine(classes, "ontikdigisign", "shell", "open", "command", "values.xml"));
            Assert.Contains("digiSignProcess.exe&quot; &quot;%1&quot;", command);
        }
        // This second launch keeps the environment key, Key. That key works and k1 gets 401, so
        // the deep-link key applies only when the environment gives none.
        using (var app = new AppProcess("\"ontikdigisign://open?port=38920&apiKey=k1\""))
        {
            Assert.Equal(38920, app.WaitPort());
            Call(38920, "GET", "/health", key: Key);
            Call(38920, "GET", "/health", key: "k1", status: 401);
        }
    }

    [Fact]
    public void EnvFileBesideExecutableSetsApiKeyUnlessEnvironmentHasIt()
    {
        // The whole build output is copied to a fresh folder, so the .env file sits beside that
        // copy of the executable and nowhere else.
        string dir = NewDir();
        foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        // The .env content holds a comment line, a blank line and spaces around '='; the parser
        // must still find the key, and auto update is switched off.
        File.WriteAllText(Path.Combine(dir, ".env"), "# khóa API\n\nSELLANEX_DIGISIGN_API_KEY = from-file\nSELLANEX_DIGISIGN_AUTO_UPDATE=false\n");
        using (var app = new AppProcess("", psi => psi.EnvironmentVariables.Remove("SELLANEX_DIGISIGN_API_KEY"), dir))
            Call(app.WaitPort(), "GET", "/health", key: "from-file");
        // Here the environment key is inherited, and the file's key is refused with 401, so the
        // environment wins.
        using (var app = new AppProcess("", null, dir))
            Call(app.WaitPort(), "GET", "/health", key: "from-file", status: 401);
    }

    [Fact]
    public void TrayUpdateCheckIgnoresManifestWhoseSignatureDoesNotVerify()
    {
        // The manifest offers version 9.0.0 with a signature the test expects to be rejected; the
        // tray check must report failure instead of offering the update.
        using (var server = ServeManifest("{\"version\":\"9.0.0\",\"url\":\"https://127.0.0.1/s.exe\",\"sha256\":\"ab\",\"signature\":\"" +
            Convert.ToBase64String(new byte[384]) + "\"}"))
        {
            Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_UPDATE_URL", server.Prefixes.Single() + "infor.json");
            try
            {
                using (var ui = new UiForm())
                {
                    var tray = (NotifyIcon)ui.Field("notifyIcon1");
                    // Mono posts await continuations to the process's first UI thread, which an
                    // earlier test may have ended; without a context they run on the pool.
                    ui.Ui(() =>
                    {
                        SynchronizationContext.SetSynchronizationContext(null);
                        ui.TrayItem("Kiểm tra cập nhật").PerformClick();
                    });
                    // BalloonTipText is polled through the UI thread until the failure message
                    // appears, or WaitFor times out after 20 seconds.
                    WaitFor(() => ui.Ui(() => tray.BalloonTipText) == "Không kiểm tra được cập nhật. Vui lòng thử lại sau.");
                }
            }
            finally { Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_UPDATE_URL", null); }
        }
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"version\":\"1.1.0-beta\",\"url\":\"https://x/s.exe\",\"sha256\":\"ab\",\"signature\":\"AA==\"}")]
    [InlineData(null)]
    public void ManualUpdateCheckReportsFailureForBadOrUnreachableManifest(string body)
    {
        // The three cases are a body that is not JSON, a manifest whose version has a prerelease
        // suffix, and null, meaning no server at all on port 38999, so the request itself fails.
        HttpListener server = body == null ? null : ServeManifest(body);
        Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_UPDATE_URL", server == null ? "http://127.0.0.1:38999/none.json" : server.Prefixes.Single() + "m.json");
        try
        {
            string told = null;
            // UpdateService is built directly, without a form; the second delegate supplies the
            // current time.
            var updater = new UpdateService(() => false, () => DateTime.UtcNow);
            updater.Notify += (title, text) => told = text;
            // CheckAsync(true) is the manual check. Every case must end in the same failure
            // message raised through Notify.
            updater.CheckAsync(true).Wait();
            Assert.Equal("Không kiểm tra được cập nhật. Vui lòng thử lại sau.", told);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_UPDATE_URL", null);
            if (server != null) server.Close();
        }
    }

    [Fact]
    public void ReportInstalledClearsStateOnlyWhenRunningVersionIsNotOlder()
    {
        string state = Path.Combine(UpdateService.UpdateDir, "state.json");
        Directory.CreateDirectory(UpdateService.UpdateDir);
        string told = null;
        var updater = new UpdateService(() => false, () => DateTime.UtcNow);
        updater.Notify += (title, text) => told = text;

        // state.json names 9.0.0, newer than the running 1.0.0, so it must stay and nothing is
        // reported.
        File.WriteAllText(state, "{\"version\":\"9.0.0\",\"attempts\":1}");
        updater.ReportInstalled();
        Assert.True(File.Exists(state));
        Assert.Null(told);

        // When the state names the running version, the file is deleted and the user is told about
        // the update.
        File.WriteAllText(state, "{\"version\":\"1.0.0\",\"attempts\":1}");
        updater.ReportInstalled();
        Assert.False(File.Exists(state));
        Assert.Equal("Đã cập nhật lên phiên bản 1.0.0.", told);
    }

    [Fact]
    public void AutoUpdateIsOffForFalseOrZero()
    {
        try
        {
            // Both "false" and "0" turn auto update off, while an unset variable turns it on.
            foreach (string off in new[] { "false", "0" })
            {
                Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_AUTO_UPDATE", off);
                Assert.False(UpdateService.AutoUpdateEnabled);
            }
            Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_AUTO_UPDATE", null);
            Assert.True(UpdateService.AutoUpdateEnabled);
        }
        finally { Environment.SetEnvironmentVariable("SELLANEX_DIGISIGN_AUTO_UPDATE", "false"); }
    }

    /// <summary>
    /// Each ServeManifest call takes the next port from 38960 up, so no listener ever reuses a port
    /// an earlier test closed.
    /// </summary>
    private static int _manifestPort = 38960;

    /// <summary>Serves body on a port of its own: Mono keeps a closed listener's port a while.</summary>
    private static HttpListener ServeManifest(string body)
    {
        var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + _manifestPort++ + "/");
        server.Start();
        // A background thread answers every request with the same body. Closing the listener makes
        // GetContext throw, and the empty catch then ends the thread.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = server.GetContext();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
        return server;
    }
}
