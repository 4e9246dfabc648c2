/*
 * Runs the main window of a signing app that lives in the system tray. The constructor loads icons
 * and logos and builds the XML-standard panel. On Load the certificate picker is filled. On Shown
 * a local HTTP API is started on the first free port in a range, and then the update service
 * starts. A two-second timer re-reads the certificate store and rebuilds the picker only when the
 * serial/thumbprint fingerprint changes, keeping the chosen certificate by serial. A user close
 * only hides the window; real exit goes through ReleaseResources, which sets _exiting so later
 * RunOnUi callbacks are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Windows.Forms;

namespace digiSignProcess
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Certificates in picker order. Combo item i+1 maps to _certList[i] because item 0 is the
        /// placeholder prompt, so every index lookup subtracts one. RefreshCertList replaces the
        /// whole list.
        /// </summary>
        private List<CertificateHelper.CertInfo> _certList = new List<CertificateHelper.CertInfo>();
        /// <summary>
        /// Set once shutdown begins. FormClosing, RunOnUi and RunInstallerAndExit check it, so
        /// nothing re-hides the form or runs queued work during exit.
        /// </summary>
        private bool _exiting = false;
        /// <summary>
        /// Null until Form1_ShownAsync binds a port, and it stays null if startup fails. The
        /// updater's busy and last-activity probes treat null as idle.
        /// </summary>
        private LocalApiServer _api;
        private UpdateService _updater;
        /// <summary>
        /// Port that was actually bound, kept as text; the same value is written to port.txt under
        /// AppLog.AppDataDir.
        /// </summary>
        private string apiPort;
        readonly string _launchUri = null;
        private readonly Signer _signer = new Signer();
        private string _selectedCertSerial;
        /// <summary>
        /// Fingerprint of the list last shown in the picker; TryAutoRefreshCertList compares fresh
        /// store reads against it.
        /// </summary>
        private string _lastCertFingerprint;
        private Icon _formIcon;
        private Icon _trayIcon;

        public Form1(string launchUri = null)
        {
            _launchUri = launchUri;
            InitializeComponent();
            ApplyBranding();
            lblVersion.Text = "Phiên bản v" + AppInfo.VersionString + "   •   © 2026 Công ty Cổ phần Giải pháp Số SellaNex";
            var checkUpdateItem = new ToolStripMenuItem("Kiểm tra cập nhật");
            checkUpdateItem.Click += checkUpdateToolStripMenuItem_Click;
            // Inserting at the Exit item's index puts this entry just above Exit.
            // BuildSignStandardUi then inserts its submenu the same way, so the menu reads Open,
            // check update, XML standard, Exit.
            contextMenuStrip1.Items.Insert(contextMenuStrip1.Items.IndexOf(exitToolStripMenuItem), checkUpdateItem);
            BuildSignStandardUi();
        }

        private void ApplyBranding()
        {
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath) ?? "";
            string webLogoPath = Path.Combine(exeDir, "app.ico");
            string branding32 = Path.Combine(exeDir, "Branding", "sellanex-logo-on-32.png");
            string branding256 = Path.Combine(exeDir, "Branding", "sellanex-logo-on-256.png");
            string logoHeaderPath = Path.Combine(exeDir, "Branding", "sellanex-logo-header.png");

            // Each helper returns null for a missing or unreadable file, so the chain falls
            // through. It tries the 32 px PNG, then the 256 px PNG scaled down, first at 32 and
            // then at 16 pixels, and finally app.ico.
            _trayIcon = CreateIconFromPng(branding32, 32)
                ?? CreateIconFromPng(branding256, 32)
                ?? CreateIconFromPng(branding32, 16)
                ?? CreateIconFromPng(branding256, 16)
                ?? TryLoadIconFile(webLogoPath, 32)
                ?? TryLoadIconFile(webLogoPath, 16);

            _formIcon = CreateIconFromPng(branding32, 32)
                ?? CreateIconFromPng(branding256, 32)
                ?? TryLoadIconFile(webLogoPath, 32);

            // With no branding files, the icon embedded in the executable is used. Each owner gets
            // its own clone, so disposing exeIcon here and the fields in ReleaseResources never
            // frees an icon that is still shown.
            if (_formIcon == null)
            {
                var exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (exeIcon != null)
                {
                    _formIcon = (Icon)exeIcon.Clone();
                    if (_trayIcon == null)
                        _trayIcon = (Icon)exeIcon.Clone();
                    exeIcon.Dispose();
                }
            }

            if (_formIcon != null)
                Icon = _formIcon;

            if (_trayIcon != null)
            {
                notifyIcon1.Visible = false;
                notifyIcon1.Icon = _trayIcon;
                notifyIcon1.Text = "Sellanex DigiSign";
                notifyIcon1.Visible = true;
            }

            // Logo chính header
            Image logoImage = TryLoadImage(logoHeaderPath);
            if (logoImage != null)
            {
                picLogo.Image = logoImage;
                // The about page gets a clone so the two PictureBoxes never share one Image
                // instance.
                picAboutLogo.Image = (Image)logoImage.Clone();
            }
            else
            {
                Image fallback = TryLoadImage(branding256) ?? TryLoadImage(branding32);
                if (fallback != null)
                {
                    picLogo.Image = fallback;
                    picAboutLogo.Image = (Image)fallback.Clone();
                }
            }

            notifyIcon1.BalloonTipTitle = "Sellanex DigiSign";
            notifyIcon1.BalloonTipText = "Ứng dụng ký số đang chạy ngầm";
        }

        /// <summary>
        /// Returns null rather than throwing when the file is absent or cannot be read at the
        /// requested size.
        /// </summary>
        private static Icon TryLoadIconFile(string path, int size)
        {
            if (!File.Exists(path)) return null;
            try { return new Icon(path, size, size); }
            catch { return null; }
        }

        /// <summary>Dựng icon một kích thước từ PNG (một layer 32 bit).</summary>
        private static Icon CreateIconFromPng(string pngPath, int iconSize)
        {
            // Scales the PNG into a transparent square bitmap, re-encodes it as PNG, and wraps
            // those bytes in a one-entry ICO stream that the Icon constructor can read. Returns
            // null on any failure, which lets ApplyBranding's fallback chain continue.
            if (!File.Exists(pngPath)) return null;
            try
            {
                using (Bitmap source = new Bitmap(pngPath))
                using (Bitmap bitmap = new Bitmap(iconSize, iconSize, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(System.Drawing.Color.Transparent);
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.CompositingMode = CompositingMode.SourceOver;

                        // Dựng để logo fill gần hết ô icon (nét to, rõ trên thu nhỏ / Alt+Tab).
                        float inset = iconSize * 0.08f;
                        // Worked example at iconSize 32: inset is 2.56 and drawW is 26.88. A
                        // 256x128 source gets scale min(0.105, 0.21) = 0.105, so it is drawn
                        // 26.88x13.44 at (2.56, 9.28), centred with its aspect ratio kept.
                        float drawW = iconSize - inset * 2f;
                        float scale = Math.Min(drawW / source.Width, drawW / source.Height);
                        float w = source.Width * scale;
                        float h = source.Height * scale;
                        float x = (iconSize - w) / 2f;
                        float y = (iconSize - h) / 2f;
                        g.DrawImage(source, x, y, w, h);
                    }

                    using (MemoryStream pngStream = new MemoryStream())
                    {
                        bitmap.Save(pngStream, ImageFormat.Png);
                        byte[] pngBytes = pngStream.ToArray();

                        using (MemoryStream iconStream = new MemoryStream())
                        using (BinaryWriter writer = new BinaryWriter(iconStream))
                        {
                            // ICO header: reserved 0, image type 1 for icon, and one image in the
                            // file.
                            writer.Write((ushort)0);
                            writer.Write((ushort)1);
                            writer.Write((ushort)1);
                            // The directory entry's width and height are single bytes, and 0
                            // encodes 256, so a 256 px icon writes 0 here.
                            writer.Write((byte)(iconSize >= 256 ? 0 : iconSize));
                            writer.Write((byte)(iconSize >= 256 ? 0 : iconSize));
                            writer.Write((byte)0);
                            writer.Write((byte)0);
                            // Colour planes 1 and 32 bits per pixel, followed by the byte length
                            // of the embedded PNG data.
                            writer.Write((ushort)1);
                            writer.Write((ushort)32);
                            writer.Write(pngBytes.Length);
                            // The image data starts at offset 22: the 6-byte header plus one
                            // 16-byte directory entry.
                            writer.Write(22);
                            writer.Write(pngBytes);
                            writer.Flush();

                            iconStream.Position = 0;
                            // The icon read from the stream is cloned, and the original is
                            // disposed as the using blocks close.
                            using (Icon imported = new Icon(iconStream))
                                return (Icon)imported.Clone();
                        }
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The file is copied into a new Bitmap so the returned image outlives the stream closed
        /// here. FileShare.ReadWrite lets the file open even while another process has it open for
        /// writing.
        /// </summary>
        private Image TryLoadImage(string path)
        {
            if (!File.Exists(path)) return null;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var img = Image.FromStream(fs))
            {
                return new Bitmap(img);
            }
        }

        private void ShowTrayBalloon(string title, string text, ToolTipIcon tipIcon, int timeoutMs)
        {
            // Does nothing when ApplyBranding found no icon, since the tray icon is then never
            // shown.
            if (notifyIcon1.Icon == null) return;
            notifyIcon1.BalloonTipTitle = title;
            notifyIcon1.BalloonTipText = text;
            notifyIcon1.ShowBalloonTip(timeoutMs, title, text, tipIcon);
        }

        /// <summary>
        /// Worked example: preferred 38911 with range 38911..38950 tries 38911 and then
        /// 38912..38950, each once. A preferred port of 0 or less scans only the range. A preferred
        /// port outside the range is tried first, followed by the whole range. The first server
        /// that starts is returned.
        /// </summary>
        private LocalApiServer StartApiWithAutoPort(int preferredPort, int fromPort, int toPort, Signer signer, string apiKey)
        {
            var ports = new List<int>();
            if (preferredPort > 0) ports.Add(preferredPort);
            for (int p = fromPort; p <= toPort; p++)
            {
                if (p != preferredPort) ports.Add(p);
            }

            Exception lastError = null;
            foreach (int p in ports)
            {
                // Declared outside the try so the catch blocks can stop a server that was built
                // but failed partway.
                LocalApiServer s = null;
                try
                {
                    s = new LocalApiServer(p, signer, apiKey, null);
                    s.Start();

                    string dir = AppLog.AppDataDir;
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "port.txt"), s.Port.ToString());
                    apiPort = s.Port.ToString();
                    AppLog.Info("Local API started at 127.0.0.1:" + s.Port);
                    return s;
                }
                catch (HttpListenerException ex)
                {
                    lastError = ex;
                    // Access denied ends the scan at once and propagates the HttpListenerException
                    // to Form1_ShownAsync instead of trying further ports.
                    if (ex.ErrorCode == 5)
                    {
                        AppLog.Error("Start Local API failed due to access denied on port " + p + ".", ex);
                        // Access denied is environment-related; surface the top-level reason clearly.
                        throw;
                    }

                    AppLog.Error("Start Local API failed on port " + p + ".", ex);
                    try { s?.Stop(); } catch { }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    AppLog.Error("Unexpected error while starting Local API on port " + p + ".", ex);
                    try { s?.Stop(); } catch { }
                }
            }

            // Reached only when every candidate port failed; the last failure becomes the inner
            // exception.
            throw new Exception("Không tìm được port trống để start Local API.", lastError);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The tray icon is shown only if ApplyBranding found one.
            notifyIcon1.Visible = notifyIcon1.Icon != null;
            // Nothing is selected at first load, so there is no selection to keep.
            RefreshCertList(false);
            ShowPanel(pnlCKS, btnMenuCKS);
            ShowTrayBalloon("Sellanex DigiSign", "Ứng dụng ký số đang chạy ngầm", ToolTipIcon.None, 1500);
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // ================= UI PAINTERS =================

        private void pnlHeader_Paint(object sender, PaintEventArgs e)
        {
            Rectangle r = pnlHeader.ClientRectangle;
            using (var br = new LinearGradientBrush(r,
                System.Drawing.Color.FromArgb(22, 46, 90),
                System.Drawing.Color.FromArgb(12, 28, 58),
                LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(br, r);
            }
        }

        private void pnlSidebar_Paint(object sender, PaintEventArgs e)
        {
            int x = pnlSidebar.Width - 1;
            using (var p = new Pen(System.Drawing.Color.FromArgb(210, 215, 225)))
            {
                e.Graphics.DrawLine(p, x, 0, x, pnlSidebar.Height);
            }
        }

        private void pnlCard_Paint(object sender, PaintEventArgs e)
        {
            Panel p = sender as Panel;
            if (p == null) return;
            Rectangle r = p.ClientRectangle;
            using (var pen = new Pen(System.Drawing.Color.FromArgb(220, 225, 235)))
            {
                e.Graphics.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            }
        }

        private void pnlAbout_Paint(object sender, PaintEventArgs e)
        {
        }

        // ================= PANEL SWITCH =================

        // Shared by the menu buttons, so switching panels creates no new fonts.
        private readonly Font _menuFont = new Font("Segoe UI", 10f, FontStyle.Regular);
        private readonly Font _menuFontBold = new Font("Segoe UI", 10f, FontStyle.Bold);

        private void ShowPanel(Panel target, Button activeBtn)
        {
            pnlCKS.Visible = false;
            pnlAbout.Visible = false;
            if (pnlStd != null) pnlStd.Visible = false;
            target.Visible = true;

            System.Drawing.Color inactive = System.Drawing.Color.Transparent;
            System.Drawing.Color inactiveText = System.Drawing.Color.FromArgb(60, 70, 90);
            System.Drawing.Color activeBg = System.Drawing.Color.FromArgb(225, 235, 252);
            System.Drawing.Color activeText = System.Drawing.Color.FromArgb(0, 90, 180);

            foreach (Control c in pnlSidebar.Controls)
            {
                Button b = c as Button;
                if (b == null) continue;
                b.BackColor = inactive;
                b.ForeColor = inactiveText;
                b.Font = _menuFont;
            }

            activeBtn.BackColor = activeBg;
            activeBtn.ForeColor = activeText;
            activeBtn.Font = _menuFontBold;
        }

        private void btnMenuCKS_Click(object sender, EventArgs e)
        {
            ShowPanel(pnlCKS, btnMenuCKS);
        }

        private void btnMenuAbout_Click(object sender, EventArgs e)
        {
            ShowPanel(pnlAbout, btnMenuAbout);
        }

        // ============ TAB: CHỨNG THƯ SỐ ============

        /// <summary>Nạp ds cert, giữ CTS đang chọn nếu còn trong ds.</summary>
        private void RefreshCertList(bool preserveSelection)
        {
            try
            {
                // The serial is read before Items.Clear, because clearing the combo resets its
                // selection.
                string previousSelectedSerial = preserveSelection ? GetSelectedCertSerial() : null;

                // Force refresh cert store lists to avoid stale token/device snapshots.
                CertificateHelper.ClearCertCache();

                _certList = CertificateHelper.GetCertInfos();
                // Stored together with the list so the timer can tell whether the store changed
                // since this rebuild.
                _lastCertFingerprint = BuildCertFingerprint(_certList);

                cmbCerts.Items.Clear();
                cmbCerts.Items.Add("-- Chọn chứng thư số --");
                foreach (var c in _certList)
                {
                    // The label prefers commonName, then taxCode, then subject. The serial is
                    // appended after a dash when present, so a certificate with no common name
                    // shows its tax code and serial.
                    string name = !string.IsNullOrEmpty(c.commonName) ? c.commonName
                                : !string.IsNullOrEmpty(c.taxCode)   ? c.taxCode
                                : c.subject;
                    string label = string.IsNullOrEmpty(c.serial) ? name : name + " — " + c.serial;
                    cmbCerts.Items.Add(label);
                }

                int indexToSelect = 0;
                if (!string.IsNullOrWhiteSpace(previousSelectedSerial))
                {
                    // Serials match case-insensitively. The +1 skips the placeholder; a serial no
                    // longer present leaves index 0.
                    int found = _certList.FindIndex(c => string.Equals(c.serial, previousSelectedSerial, StringComparison.OrdinalIgnoreCase));
                    if (found >= 0) indexToSelect = found + 1;
                }

                // Setting SelectedIndex raises cmbCerts_SelectedIndexChanged, which fills the
                // detail labels. The placeholder case is cleared explicitly below as well.
                cmbCerts.SelectedIndex = indexToSelect;
                if (indexToSelect == 0)
                {
                    _selectedCertSerial = null;
                    ClearCertDetail();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message.
                AppLog.Error("RefreshCertList failed.", ex);
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RefreshCertList(true);
        }

        private void certRefreshTimer_Tick(object sender, EventArgs e)
        {
            TryAutoRefreshCertList();
        }

        private void TryAutoRefreshCertList()
        {
            try
            {
                // Reads the store without rebuilding the combo. For example, unplugging a token
                // drops its serial#thumbprint pair, the fingerprint changes, and
                // RefreshCertList(true) runs, keeping the selection if that certificate remains.
                var latestCerts = CertificateHelper.GetCertInfos();
                string fingerprint = BuildCertFingerprint(latestCerts);

                if (string.Equals(fingerprint, _lastCertFingerprint, StringComparison.Ordinal))
                    return;

                RefreshCertList(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("TryAutoRefreshCertList failed.", ex);
            }
        }

        private string BuildCertFingerprint(List<CertificateHelper.CertInfo> certs)
        {
            // A null and an empty list both give the empty string, so going from none to none
            // never triggers a rebuild.
            if (certs == null || certs.Count == 0) return string.Empty;
            // The entries are sorted so a change in the store's enumeration order alone never
            // counts as a change. Two certificates give "serialA#thumbA|serialB#thumbB".
            return string.Join(
                "|",
                certs.Select(c => (c.serial ?? string.Empty) + "#" + (c.thumbprint ?? string.Empty))
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        }

        private string GetSelectedCertSerial()
        {
            // Item 0 is the placeholder, so index 0 and -1 both map to no certificate.
            int idx = cmbCerts.SelectedIndex - 1;
            if (idx < 0 || idx >= _certList.Count) return null;
            return _certList[idx].serial;
        }

        private void cmbCerts_SelectedIndexChanged(object sender, EventArgs e)
        {
            int idx = cmbCerts.SelectedIndex - 1;
            if (idx < 0 || idx >= _certList.Count)
            {
                _selectedCertSerial = null;
                ClearCertDetail();
                return;
            }

            var c = _certList[idx];
            _selectedCertSerial = c.serial;

            lblSubjectVal.Text = c.subject ?? "-";
            lblSerialVal.Text = c.serial ?? "-";
            lblIssuerVal.Text = c.issuer ?? "-";
            lblTaxVal.Text = c.taxCode ?? "-";
            lblFromVal.Text = c.notBefore.ToString("dd/MM/yyyy HH:mm");
            lblToVal.Text = c.notAfter.ToString("dd/MM/yyyy HH:mm");

            if (c.isExpired)
            {
                lblStatusVal.Text = "Hết hạn";
                lblStatusVal.ForeColor = System.Drawing.Color.FromArgb(180, 30, 30);
            }
            else
            {
                // TotalDays is truncated toward zero. With 30.9 days left it shows orange with
                // "30"; with 31.2 days it shows plain green.
                int daysLeft = (int)(c.notAfter - DateTime.Now).TotalDays;
                lblStatusVal.Text = daysLeft <= 30
                    ? string.Format("Còn hiệu lực (còn {0} ngày)", daysLeft)
                    : "Còn hiệu lực";
                lblStatusVal.ForeColor = daysLeft <= 30
                    ? System.Drawing.Color.FromArgb(200, 120, 0)
                    : System.Drawing.Color.FromArgb(0, 140, 0);
            }

            lblTokenVal.Text = c.isUsbToken ? "USB Token / Smart Card" : "Phần mềm (Software)";
            lblAlgoVal.Text = c.keyAlgorithm ?? "-";
            lblProviderVal.Text = c.providerName ?? "-";
        }

        private void ClearCertDetail()
        {
            // A chained assignment resets all ten value labels to "-" at once.
            lblSubjectVal.Text = lblSerialVal.Text = lblIssuerVal.Text = lblTaxVal.Text =
                lblFromVal.Text = lblToVal.Text = lblStatusVal.Text = lblTokenVal.Text =
                lblAlgoVal.Text = lblProviderVal.Text = "-";
            lblStatusVal.ForeColor = System.Drawing.Color.FromArgb(30, 30, 30);
        }

        /// <summary>
        /// Any failure to open the browser is swallowed, so a click never raises an error dialog.
        /// </summary>
        private void lblWebsite_Click(object sender, EventArgs e)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "https://sellanex.example",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Goes through RunOnUi, so it may be called from any thread. It is ignored while the form
        /// is exiting or before its handle exists.
        /// </summary>
        public void ShowFromOtherInstance()
        {
            RunOnUi(() =>
            {
                openToolStripMenuItem_Click(this, EventArgs.Empty);
            });
        }
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExitApp();
        }

        /// <summary>
        /// ReleaseResources sets _exiting before Application.Exit closes the form, so
        /// Form1_FormClosing returns at once instead of cancelling the close and hiding.
        /// </summary>
        private void ExitApp()
        {
            ReleaseResources();
            Application.Exit();
        }

        /// <summary>
        /// Each step is guarded or null-checked so one failure does not skip the rest. The tray
        /// icon is hidden and disposed before the Icon objects it displays.
        /// </summary>
        private void ReleaseResources()
        {
            _exiting = true;
            try { if (_updater != null) _updater.Dispose(); } catch { }
            try { if (_api != null) _api.Stop(); } catch { }
            CertificateHelper.ClearCertCache();
            notifyIcon1.Visible = false;
            notifyIcon1.Dispose();
            if (_trayIcon != null) { _trayIcon.Dispose(); _trayIcon = null; }
            if (_formIcon != null) { _formIcon.Dispose(); _formIcon = null; }
        }

        private void StartUpdater()
        {
            // The updater gets two probes: whether the API is signing, and when it last signed,
            // with DateTime.MinValue when no API is running.
            _updater = new UpdateService(
                () => _api != null && _api.IsBusy,
                () => _api != null ? _api.LastSignActivityUtc : DateTime.MinValue);
            // Updater events are marshalled with RunOnUi, so balloons and the installer launch run
            // on the UI thread.
            _updater.Notify += (title, text) => RunOnUi(() =>
            {
                ShowTrayBalloon(title, text, ToolTipIcon.Info, 5000);
            });
            _updater.InstallReady += (setupPath, version) => RunOnUi(() =>
            {
                RunInstallerAndExit(setupPath, version);
            });

            _updater.ReportInstalled();
            _updater.Start();
        }

        private void RunOnUi(Action action)
        {
            try
            {
                // BeginInvoke needs a window handle, and after shutdown the form must not be
                // touched. In both cases the action is dropped without error; otherwise it is
                // queued and this returns without waiting.
                if (_exiting || IsDisposed || !IsHandleCreated) return;
                BeginInvoke(action);
            }
            catch (Exception ex)
            {
                AppLog.Error("RunOnUi failed.", ex);
            }
        }

        private void checkUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (_updater == null) return;
            _updater.CheckAsync(true);
        }

        private void RunInstallerAndExit(string setupPath, string version)
        {
            if (_exiting) return;
            // A signing call in progress postpones the update. This method only logs and returns;
            // any later attempt has to come from the updater raising InstallReady again.
            if (_api != null && _api.IsBusy)
            {
                AppLog.Info("Update " + version + " postponed: signing in progress.");
                return;
            }

            try
            {
                // The silent installer writes its log next to the downloaded update in
                // UpdateService.UpdateDir.
                string log = Path.Combine(UpdateService.UpdateDir, "install.log");
                var psi = new ProcessStartInfo
                {
                    FileName = setupPath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /CLOSEAPPLICATIONS " +
                                "/LOG=\"" + log + "\"",
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                AppLog.Error("Start update installer failed: " + setupPath, ex);
                return;
            }
            // Exit happens only after the installer process was started. If the start fails, the
            // app keeps running.
            ExitApp();
        }

        private async void Form1_ShownAsync(object sender, EventArgs e)
        {
            AppLog.Info("Application started.");
            // The launch URI's port query overrides this default. A missing or unparsable value
            // leaves 38911. With ?port=38920, that port is tried first, then 38911..38950 skipping
            // 38920.
            int port = 38911;
            if (!string.IsNullOrEmpty(_launchUri))
            {
                try
                {
                    var u = new Uri(_launchUri);
                    var q = HttpUtility.ParseQueryString(u.Query);
                    string p = q["port"];
                    if (!string.IsNullOrEmpty(p)) port = Int32.Parse(p);
                }
                catch { }
            }

            try
            {
                // Any failure, including access denied from StartApiWithAutoPort, is reported by
                // an error balloon. _api stays null, and the updater still starts below.
                _api = StartApiWithAutoPort(port, 38911, 38950, _signer, ResolveApiKey());
                notifyIcon1.Text = "Sellanex DigiSign";
                if (!string.IsNullOrEmpty(_launchUri))
                {
                    AppLog.Info("Launched from browser.");
                    ShowTrayBalloon("Sellanex DigiSign",
                        "Đã kích hoạt từ trình duyệt.\nỨng dụng sẵn sàng ký số.",
                        ToolTipIcon.None, 3000);
                }
                else
                {
                    ShowTrayBalloon("Sellanex DigiSign", "Ứng dụng sẵn sàng ký số.", ToolTipIcon.None, 1500);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Application startup failed.", ex);
                ShowTrayBalloon("Sellanex DigiSign",
                    "Không thể khởi động ứng dụng ký số. Vui lòng kiểm tra file log.",
                    ToolTipIcon.Error, 3000);
            }

            StartUpdater();
        }

        /// <summary>
        /// Không xuất key ra log: ưu tiên biến môi trường SELLANEX_DIGISIGN_API_KEY, sau đó mới đến query apiKey từ URL.
        /// </summary>
        private string ResolveApiKey()
        {
            // The environment variable wins over the URI query. Both values are trimmed, and
            // whitespace-only values are skipped.
            string fromEnv = Environment.GetEnvironmentVariable("SELLANEX_DIGISIGN_API_KEY");
            if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv.Trim();
            if (!string.IsNullOrEmpty(_launchUri))
            {
                try
                {
                    var u = new Uri(_launchUri);
                    var q = HttpUtility.ParseQueryString(u.Query);
                    string fromQuery = q["apiKey"];
                    if (!string.IsNullOrWhiteSpace(fromQuery)) return fromQuery.Trim();
                }
                catch { }
            }
            return "YOUR_LOCAL_API_KEY";
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // During exit the close proceeds untouched; ReleaseResources has already run.
            if (_exiting) return;
            // Closes not started by the user, such as a system shutdown, release resources and let
            // the form close. A user close is cancelled and the window only hides to the tray.
            if (e.CloseReason != CloseReason.UserClosing)
            {
                ReleaseResources();
                return;
            }
            else
            {
                e.Cancel = true;
                ShowInTaskbar = false;
                this.Hide();
                ShowTrayBalloon("Sellanex DigiSign", "Đã thu nhỏ xuống khay hệ thống",
                    ToolTipIcon.None, 1000);
            }
        }

        /// <summary>
        /// Disposes only the designer container. The tray and form icons are disposed in
        /// ReleaseResources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
