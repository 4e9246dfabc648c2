/*
 * Helpers shared by all test classes: HTTP calls to the local API with the key header, polling,
 * certificate lookup and temporary folders. Two hosts run the program: UiForm runs Form1 in this
 * process on an STA thread, and AppProcess starts the executable under mono with its own data and
 * home folders. The assembly attribute turns off parallel tests, because the tests share ports,
 * the certificate store, the app data folder and environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using digiSignProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared pieces: tests/run.sh sets the store, app folder, API key and stand-in serial.</summary>
static class Support
{
    public const string Key = "test-key";
    public static readonly string Serial = Environment.GetEnvironmentVariable("SELLANEX_TEST_SERIAL");
    public static readonly string PortFile = Path.Combine(AppLog.AppDataDir, "port.txt");
    private static readonly HttpClient Http = new HttpClient();
    private static string _expiredSerial;

    /// <summary>
    /// Call asserts the status before parsing, and every checked response, errors included, must be
    /// a JSON object.
    /// </summary>
    public static JObject Call(int port, string method, string path, object json = null, string key = Key, int status = 200, bool charset = true)
    {
        HttpResponseMessage res = Send(port, method, path, json, key, charset);
        Assert.Equal(status, (int)res.StatusCode);
        return JObject.Parse(res.Content.ReadAsStringAsync().Result);
    }

    public static HttpResponseMessage Send(int port, string method, string path, object json = null, string key = Key, bool charset = true)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + port + path);
        // Passing key as null leaves out the X-Api-Key header entirely, which is different from
        // sending a wrong key.
        if (key != null) req.Headers.Add("X-Api-Key", key);
        if (json != null) req.Content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
        // The body stays UTF-8 bytes; only the charset parameter of Content-Type is removed.
        if (json != null && !charset) req.Content.Headers.ContentType.CharSet = null;
        return Http.SendAsync(req).Result;
    }

    public static bool Answers(int port)
    {
        // A refused connection surfaces from .Result as an AggregateException, which counts here
        // as the port not answering.
        try { return Send(port, "GET", "/health").IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var sw = Stopwatch.StartNew();
        // The condition is checked every 100 ms, and the test fails with "timed out" once the
        // limit, 20 seconds by default, has passed.
        while (!condition())
        {
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out");
            Thread.Sleep(100);
        }
    }

    public static X509Certificate2 StandInCert()
    {
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // The certificate is rebuilt from RawData, so the copy returned holds only the public
        // certificate.
        return new X509Certificate2(store.Certificates.Find(X509FindType.FindBySerialNumber, Serial, false)[0].RawData);
    }

    /// <summary>An expired certificate without a private key, added to the store once.</summary>
    public static string ExpiredSerial()
    {
        // The value is cached, so the certificate is generated and added to the store once per
        // test run.
        if (_expiredSerial != null) return _expiredSerial;
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
        var keys = keyGen.GenerateKeyPair();
        var gen = new X509V3CertificateGenerator();
        var name = new X509Name("CN=Het han");
        gen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(0x5EED));
        gen.SetIssuerDN(name);
        gen.SetSubjectDN(name);
        // The validity window ended a year before now, so the certificate is always expired by the
        // time it is added.
        gen.SetNotBefore(DateTime.UtcNow.AddYears(-2));
        gen.SetNotAfter(DateTime.UtcNow.AddYears(-1));
        gen.SetPublicKey(keys.Public);
        // Only the encoded certificate is loaded, so the store entry has no private key.
        var cert = new X509Certificate2(gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded());
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        store.Close();
        return _expiredSerial = cert.SerialNumber;
    }

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "digisign-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Form1 shown on its own UI thread, as Program.Main runs it.</summary>
sealed class UiForm : IDisposable
{
    public Form1 Form;
    private readonly Thread _thread;

    public UiForm()
    {
        // The constructor blocks until Shown fires, for up to 30 seconds, so Form is assigned and
        // has a handle by the time it returns.
        var shown = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            Form = new Form1();
            Form.Shown += (s, e) => shown.Set();
            Application.Run(Form);
        });
        // WinForms needs a single-threaded apartment on the thread that runs the message loop.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "form not shown");
    }

    public int Port
    {
        get { return ((LocalApiServer)Field("_api")).Port; }
    }

    public object Field(string name)
    {
        return typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
    }

    public T Ui<T>(Func<T> f)
    {
        // Invoke runs the delegate on the form's UI thread and waits for it, which lets tests read
        // and change controls from the test thread.
        return (T)Form.Invoke(f);
    }

    public void Ui(Action a)
    {
        Form.Invoke(a);
    }

    public ToolStripMenuItem TrayItem(string text)
    {
        return ((ContextMenuStrip)Field("contextMenuStrip1")).Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
    }

    /// <summary>Waits for the UI thread to end, clicking "Thoát" first if it still runs.</summary>
    public bool Ended()
    {
        // "Thoát" is clicked only while the thread still runs; the result tells whether the thread
        // ended within 20 seconds.
        if (_thread.IsAlive) Ui(() => TrayItem("Thoát").PerformClick());
        return _thread.Join(TimeSpan.FromSeconds(20));
    }

    public void Dispose()
    {
        Ended();
    }
}

/// <summary>digiSignProcess.exe started as a user starts it, with its own app folder and home.</summary>
sealed class AppProcess : IDisposable
{
    private readonly Process _process;
    private readonly string _data = Support.NewDir();

    public AppProcess(string args, Action<ProcessStartInfo> setup = null, string exeDir = null)
    {
        // exeDir lets a test run a copy of the executable placed beside its own .env file.
        string exe = Path.Combine(exeDir ?? AppDomain.CurrentDomain.BaseDirectory, "digiSignProcess.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        // Pointing XDG_DATA_HOME and HOME at fresh folders gives each process its own settings,
        // port file and Mono registry.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = _data;
        psi.EnvironmentVariables["HOME"] = Support.NewDir();
        if (setup != null) setup(psi);
        _process = Process.Start(psi);
    }

    public int WaitPort()
    {
        string file = Path.Combine(_data, "SellanexDigiSign", "port.txt");
        // Startup under mono can be slow, so this waits up to 60 seconds for a non-empty port.txt.
        Support.WaitFor(() => File.Exists(file) && File.ReadAllText(file).Length > 0, 60);
        return int.Parse(File.ReadAllText(file));
    }

    public void Dispose()
    {
        // Kill throws if the process has already exited, and the empty catch ignores that.
        try { _process.Kill(); } catch { }
        _process.WaitForExit(10000);
    }
}
