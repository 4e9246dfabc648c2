using System;
using System.Drawing;
using System.Windows.Forms;

namespace digiSignProcess
{
    public partial class Form1
    {
        private System.ComponentModel.IContainer components = null;
        private NotifyIcon notifyIcon1;
        private System.Windows.Forms.Timer certRefreshTimer;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;

        // ============ BIẾN UI ============
        private Panel pnlHeader, pnlAccent, pnlSidebar, pnlContent;
        private PictureBox picLogo;
        private Label lblAppName, lblAppSub;
        private Button btnMenuCKS, btnMenuAbout;
        private Panel pnlCKS, pnlPickBar, pnlCard;
        private Label lblPickLabel;
        private ComboBox cmbCerts;
        private Button btnRefresh;
        private Label lblCardTitle;
        private TableLayoutPanel tblDetail;
        private Label lblSubjectTitle, lblSubjectVal;
        private Label lblSerialTitle, lblSerialVal;
        private Label lblIssuerTitle, lblIssuerVal;
        private Label lblTaxTitle, lblTaxVal;
        private Label lblFromTitle, lblFromVal;
        private Label lblToTitle, lblToVal;
        private Label lblStatusTitle, lblStatusVal;
        private Label lblTokenTitle, lblTokenVal;
        private Label lblAlgoTitle, lblAlgoVal;
        private Label lblProviderTitle, lblProviderVal;

        private Panel pnlAbout;
        private PictureBox picAboutLogo;
        private Label lblCompanyName, lblCompanyTag;
        private Panel pnlDivider;
        private Label lblAddress, lblEmail, lblWebsite, lblPhone, lblVersion;

        private static readonly System.Drawing.Color StdTextDark  = System.Drawing.Color.FromArgb(18, 38, 74);
        private static readonly System.Drawing.Color StdTextBody  = System.Drawing.Color.FromArgb(50, 60, 80);
        private static readonly System.Drawing.Color StdTextMuted = System.Drawing.Color.FromArgb(110, 120, 140);
        private Button btnMenuStd;
        private Panel pnlStd;
        private RadioButton rdoDsig;
        private RadioButton rdoXades;
        private Label lblStdNote;
        private ToolStripMenuItem mnuStdDsig;
        private ToolStripMenuItem mnuStdXades;
        private bool _syncingStd = false;

        // ============ HELPERS DỰNG UI ============

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.certRefreshTimer = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();

            pnlHeader = new Panel();
            picLogo = new PictureBox();
            lblAppName = new Label();
            lblAppSub = new Label();
            pnlAccent = new Panel();

            pnlSidebar = new Panel();
            pnlContent = new Panel();

            btnMenuCKS = new Button();
            btnMenuAbout = new Button();

            // --- Tab 1: Chứng thư số ---
            pnlCKS = new Panel();
            pnlPickBar = new Panel();
            lblPickLabel = new Label();
            cmbCerts = new ComboBox();
            btnRefresh = new Button();
            pnlCard = new Panel();
            lblCardTitle = new Label();
            tblDetail = new TableLayoutPanel();
            lblSubjectTitle = new Label(); lblSubjectVal = new Label();
            lblSerialTitle = new Label(); lblSerialVal = new Label();
            lblIssuerTitle = new Label(); lblIssuerVal = new Label();
            lblTaxTitle = new Label(); lblTaxVal = new Label();
            lblFromTitle = new Label(); lblFromVal = new Label();
            lblToTitle = new Label(); lblToVal = new Label();
            lblStatusTitle = new Label(); lblStatusVal = new Label();
            lblTokenTitle = new Label(); lblTokenVal = new Label();
            lblAlgoTitle = new Label(); lblAlgoVal = new Label();
            lblProviderTitle = new Label(); lblProviderVal = new Label();

            // --- Tab 2: About ---
            pnlAbout = new Panel();
            picAboutLogo = new PictureBox();
            lblCompanyName = new Label();
            lblCompanyTag = new Label();
            pnlDivider = new Panel();
            lblAddress = new Label();
            lblEmail = new Label();
            lblWebsite = new Label();
            lblPhone = new Label();
            lblVersion = new Label();

            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picAboutLogo)).BeginInit();
            this.pnlHeader.SuspendLayout();
            this.pnlSidebar.SuspendLayout();
            this.pnlContent.SuspendLayout();
            this.pnlCKS.SuspendLayout();
            this.pnlPickBar.SuspendLayout();
            this.pnlCard.SuspendLayout();
            this.pnlAbout.SuspendLayout();
            this.SuspendLayout();

            // ============ NOTIFY ICON & TIMER ============
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;
            notifyIcon1.Text = "Sellanex DigiSign";
            notifyIcon1.Visible = false;
            notifyIcon1.MouseDoubleClick += notifyIcon1_MouseDoubleClick;

            certRefreshTimer.Enabled = true;
            certRefreshTimer.Interval = 2000;
            certRefreshTimer.Tick += new System.EventHandler(this.certRefreshTimer_Tick);

            // ============ CONTEXT MENU ============
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { openToolStripMenuItem, exitToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new System.Drawing.Size(120, 48);

            openToolStripMenuItem.Name = "openToolStripMenuItem";
            openToolStripMenuItem.Text = "Mở";
            openToolStripMenuItem.Click += openToolStripMenuItem_Click;

            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Text = "Thoát";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;

            // ============ HEADER (brand) ============
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 88;
            pnlHeader.BackColor = System.Drawing.Color.FromArgb(18, 38, 74);
            pnlHeader.Padding = new Padding(16, 0, 16, 0);
            pnlHeader.Controls.Add(lblAppSub);
            pnlHeader.Controls.Add(lblAppName);
            pnlHeader.Controls.Add(picLogo);
            pnlHeader.Paint += pnlHeader_Paint;

            picLogo.Size = new System.Drawing.Size(220, 62);
            picLogo.Location = new System.Drawing.Point(18, 12);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BackColor = System.Drawing.Color.Transparent;

            lblAppName.Text = "Sellanex DigiSign";
            lblAppName.Font = new System.Drawing.Font("Segoe UI", 17F, System.Drawing.FontStyle.Bold);
            lblAppName.ForeColor = System.Drawing.Color.White;
            lblAppName.AutoSize = true;
            lblAppName.Location = new System.Drawing.Point(258, 18);
            lblAppName.BackColor = System.Drawing.Color.Transparent;

            lblAppSub.Text = "Phần mềm ký số điện tử SellaNex";
            lblAppSub.Font = new System.Drawing.Font("Segoe UI", 9F);
            lblAppSub.ForeColor = System.Drawing.Color.FromArgb(180, 200, 230);
            lblAppSub.AutoSize = true;
            lblAppSub.Location = new System.Drawing.Point(261, 49);
            lblAppSub.BackColor = System.Drawing.Color.Transparent;

            // thanh màu phía dưới header
            pnlAccent.Dock = DockStyle.Top;
            pnlAccent.Height = 4;
            pnlAccent.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);

            // ============ SIDEBAR ============
            pnlSidebar.Dock = DockStyle.Left;
            pnlSidebar.Width = 200;
            pnlSidebar.BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
            pnlSidebar.Padding = new Padding(0, 12, 0, 0);
            pnlSidebar.Controls.Add(btnMenuAbout);
            pnlSidebar.Controls.Add(btnMenuCKS);
            pnlSidebar.Paint += pnlSidebar_Paint;

            btnMenuCKS.Text = "  📄  Thông tin CKS";
            btnMenuCKS.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            btnMenuCKS.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnMenuCKS.FlatStyle = FlatStyle.Flat;
            btnMenuCKS.FlatAppearance.BorderSize = 0;
            btnMenuCKS.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(220, 232, 248);
            btnMenuCKS.BackColor = System.Drawing.Color.Transparent;
            btnMenuCKS.ForeColor = System.Drawing.Color.FromArgb(50, 60, 80);
            btnMenuCKS.Size = new System.Drawing.Size(200, 44);
            btnMenuCKS.Location = new System.Drawing.Point(0, 12);
            btnMenuCKS.Cursor = Cursors.Hand;
            btnMenuCKS.Click += btnMenuCKS_Click;

            btnMenuAbout.Text = "  ℹ️  Giới thiệu";
            btnMenuAbout.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            btnMenuAbout.Font = new System.Drawing.Font("Segoe UI", 10F);
            btnMenuAbout.FlatStyle = FlatStyle.Flat;
            btnMenuAbout.FlatAppearance.BorderSize = 0;
            btnMenuAbout.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(220, 232, 248);
            btnMenuAbout.BackColor = System.Drawing.Color.Transparent;
            btnMenuAbout.ForeColor = System.Drawing.Color.FromArgb(50, 60, 80);
            btnMenuAbout.Size = new System.Drawing.Size(200, 44);
            btnMenuAbout.Location = new System.Drawing.Point(0, 58);
            btnMenuAbout.Cursor = Cursors.Hand;
            btnMenuAbout.Click += btnMenuAbout_Click;

            // ============ CONTENT ============
            pnlContent.Dock = DockStyle.Fill;
            pnlContent.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            pnlContent.Padding = new Padding(24, 20, 24, 20);
            pnlContent.Controls.Add(pnlAbout);
            pnlContent.Controls.Add(pnlCKS);

            // --- Tab 1 ---
            pnlCKS.Dock = DockStyle.Fill;
            pnlCKS.BackColor = System.Drawing.Color.Transparent;
            pnlCKS.Visible = true;
            pnlCKS.Controls.Add(pnlCard);
            pnlCKS.Controls.Add(pnlPickBar);

            pnlPickBar.Dock = DockStyle.Top;
            pnlPickBar.Height = 56;
            pnlPickBar.BackColor = System.Drawing.Color.White;
            pnlPickBar.Padding = new Padding(16, 12, 16, 12);
            pnlPickBar.Controls.Add(btnRefresh);
            pnlPickBar.Controls.Add(cmbCerts);
            pnlPickBar.Controls.Add(lblPickLabel);
            pnlPickBar.Paint += pnlCard_Paint;

            lblPickLabel.Text = "Chứng thư số:";
            lblPickLabel.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            lblPickLabel.ForeColor = System.Drawing.Color.FromArgb(60, 70, 90);
            lblPickLabel.AutoSize = true;
            lblPickLabel.Location = new System.Drawing.Point(16, 18);

            cmbCerts.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCerts.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            cmbCerts.Location = new System.Drawing.Point(125, 14);
            cmbCerts.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cmbCerts.Size = new System.Drawing.Size(400, 26);
            cmbCerts.SelectedIndexChanged += cmbCerts_SelectedIndexChanged;

            btnRefresh.Text = "↻";
            btnRefresh.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            btnRefresh.Size = new System.Drawing.Size(36, 28);
            btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnRefresh.Location = new System.Drawing.Point(535, 13);
            btnRefresh.FlatStyle = FlatStyle.Flat;
            btnRefresh.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 122, 204);
            btnRefresh.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            btnRefresh.ForeColor = System.Drawing.Color.White;
            btnRefresh.Cursor = Cursors.Hand;
            btnRefresh.Click += btnRefresh_Click;

            pnlCard.Dock = DockStyle.Fill;
            pnlCard.BackColor = System.Drawing.Color.White;
            pnlCard.Padding = new Padding(20, 16, 20, 16);
            pnlCard.Margin = new Padding(0, 12, 0, 0);
            pnlCard.Controls.Add(tblDetail);
            pnlCard.Controls.Add(lblCardTitle);
            pnlCard.Paint += pnlCard_Paint;

            lblCardTitle.Text = "Chi tiết chứng thư số";
            lblCardTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Bold);
            lblCardTitle.ForeColor = System.Drawing.Color.FromArgb(18, 38, 74);
            lblCardTitle.AutoSize = true;
            lblCardTitle.Location = new System.Drawing.Point(20, 16);

            tblDetail.Location = new System.Drawing.Point(20, 48);
            tblDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tblDetail.Size = new System.Drawing.Size(760, 310);
            tblDetail.ColumnCount = 2;
            tblDetail.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
            tblDetail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tblDetail.RowCount = 10;
            for (int i = 0; i < 10; i++) tblDetail.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            tblDetail.BackColor = System.Drawing.Color.White;
            tblDetail.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;

            Action<int, Label, Label, string> AddRow = (row, lblT, lblV, title) =>
            {
                lblT.Text = title;
                lblT.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
                lblT.ForeColor = System.Drawing.Color.FromArgb(100, 110, 130);
                lblT.Dock = DockStyle.Fill;
                lblT.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblT.Padding = new Padding(0, 0, 8, 0);

                lblV.Text = "—";
                lblV.Font = new System.Drawing.Font("Segoe UI", 9F);
                lblV.ForeColor = System.Drawing.Color.FromArgb(25, 35, 55);
                lblV.Dock = DockStyle.Fill;
                lblV.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblV.AutoEllipsis = true;

                tblDetail.Controls.Add(lblT, 0, row);
                tblDetail.Controls.Add(lblV, 1, row);
            };

            AddRow(0, lblSubjectTitle, lblSubjectVal, "Tên chủ thể");
            AddRow(1, lblSerialTitle,  lblSerialVal,  "Số serial");
            AddRow(2, lblIssuerTitle,  lblIssuerVal,  "Nhà cấp (CA)");
            AddRow(3, lblTaxTitle,     lblTaxVal,     "Mã số thuế");
            AddRow(4, lblFromTitle,    lblFromVal,    "Hiệu lực từ");
            AddRow(5, lblToTitle,      lblToVal,      "Hết hạn");
            AddRow(6, lblStatusTitle,  lblStatusVal,  "Trạng thái");
            AddRow(7, lblTokenTitle,   lblTokenVal,   "Loại thiết bị");
            AddRow(8, lblAlgoTitle,    lblAlgoVal,    "Thuật toán");
            AddRow(9, lblProviderTitle,lblProviderVal,"Nhà cung cấp");

            // --- Tab 2: About ---
            pnlAbout.Dock = DockStyle.Fill;
            pnlAbout.BackColor = System.Drawing.Color.Transparent;
            pnlAbout.Visible = false;
            pnlAbout.Controls.Add(lblVersion);
            pnlAbout.Controls.Add(lblPhone);
            pnlAbout.Controls.Add(lblWebsite);
            pnlAbout.Controls.Add(lblEmail);
            pnlAbout.Controls.Add(lblAddress);
            pnlAbout.Controls.Add(pnlDivider);
            pnlAbout.Controls.Add(lblCompanyTag);
            pnlAbout.Controls.Add(lblCompanyName);
            pnlAbout.Controls.Add(picAboutLogo);
            pnlAbout.Paint += pnlAbout_Paint;

            picAboutLogo.Size = new System.Drawing.Size(260, 76);
            picAboutLogo.Location = new System.Drawing.Point(30, 28);
            picAboutLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picAboutLogo.BackColor = System.Drawing.Color.Transparent;

            lblCompanyName.Text = "Công ty Cổ phần Giải pháp Số SellaNex";
            lblCompanyName.Font = new System.Drawing.Font("Segoe UI", 17F, System.Drawing.FontStyle.Bold);
            lblCompanyName.ForeColor = System.Drawing.Color.FromArgb(18, 38, 74);
            lblCompanyName.AutoSize = true;
            lblCompanyName.Location = new System.Drawing.Point(30, 118);

            lblCompanyTag.Text = "Phần mềm ký số điện tử — Sellanex DigiSign";
            lblCompanyTag.Font = new System.Drawing.Font("Segoe UI", 10.5F, System.Drawing.FontStyle.Italic);
            lblCompanyTag.ForeColor = System.Drawing.Color.FromArgb(0, 122, 204);
            lblCompanyTag.AutoSize = true;
            lblCompanyTag.Location = new System.Drawing.Point(33, 151);

            pnlDivider.BackColor = System.Drawing.Color.FromArgb(220, 225, 235);
            pnlDivider.Location = new System.Drawing.Point(30, 188);
            pnlDivider.Size = new System.Drawing.Size(560, 1);

            lblAddress.Text = "Địa chỉ:    Số 1, Đường Mẫu, Quận Mẫu, Thành phố Mẫu";
            lblAddress.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblAddress.ForeColor = System.Drawing.Color.FromArgb(50, 60, 80);
            lblAddress.AutoSize = true;
            lblAddress.Location = new System.Drawing.Point(30, 206);

            lblEmail.Text = "Email:       contact@sellanex.example";
            lblEmail.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblEmail.ForeColor = System.Drawing.Color.FromArgb(50, 60, 80);
            lblEmail.AutoSize = true;
            lblEmail.Location = new System.Drawing.Point(30, 236);

            lblWebsite.Text = "Website:   www.sellanex.example";
            lblWebsite.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblWebsite.ForeColor = System.Drawing.Color.FromArgb(0, 102, 180);
            lblWebsite.AutoSize = true;
            lblWebsite.Location = new System.Drawing.Point(30, 266);
            lblWebsite.Cursor = Cursors.Hand;
            lblWebsite.Click += lblWebsite_Click;

            lblPhone.Text = "Hotline:    000 0000 000";
            lblPhone.Font = new System.Drawing.Font("Segoe UI", 10F);
            lblPhone.ForeColor = System.Drawing.Color.FromArgb(50, 60, 80);
            lblPhone.AutoSize = true;
            lblPhone.Location = new System.Drawing.Point(30, 296);

            lblVersion.Text = "Phiên bản v1.0.0   •   © 2026 Công ty Cổ phần Giải pháp Số SellaNex";
            lblVersion.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Italic);
            lblVersion.ForeColor = System.Drawing.Color.FromArgb(150, 155, 170);
            lblVersion.AutoSize = true;
            lblVersion.Location = new System.Drawing.Point(30, 352);

            // ============ FORM ============
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 560);
            this.MinimumSize = new System.Drawing.Size(800, 520);
            this.Text = "Sellanex DigiSign";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(248, 249, 252);
            this.FormClosing += Form1_FormClosing;
            this.Load += Form1_Load;
            this.Shown += Form1_ShownAsync;

            // Thêm controls (thứ tự Add Left/Fill quyết định dock)
            this.Controls.Add(pnlContent);
            this.Controls.Add(pnlSidebar);
            this.Controls.Add(pnlAccent);
            this.Controls.Add(pnlHeader);

            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picAboutLogo)).EndInit();
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.pnlSidebar.ResumeLayout(false);
            this.pnlContent.ResumeLayout(false);
            this.pnlCKS.ResumeLayout(false);
            this.pnlPickBar.ResumeLayout(false);
            this.pnlPickBar.PerformLayout();
            this.pnlCard.ResumeLayout(false);
            this.pnlCard.PerformLayout();
            this.pnlAbout.ResumeLayout(false);
            this.pnlAbout.PerformLayout();
            this.ResumeLayout(false);
        }

        private void BuildSignStandardUi()
        {
            btnMenuStd = new Button
            {
                Text = "  ⚙  Chuẩn ký XML",
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Segoe UI", 10F),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.Transparent,
                ForeColor = System.Drawing.Color.FromArgb(50, 60, 80),
                Size = new System.Drawing.Size(200, 44),
                Location = new System.Drawing.Point(0, 104),
                Cursor = Cursors.Hand
            };
            btnMenuStd.FlatAppearance.BorderSize = 0;
            btnMenuStd.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(220, 232, 248);
            btnMenuStd.Click += (s, e) => ShowPanel(pnlStd, btnMenuStd);
            pnlSidebar.Controls.Add(btnMenuStd);

            pnlStd = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent, Visible = false };
            var card = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Padding = new Padding(24, 20, 24, 20) };
            card.Paint += pnlCard_Paint;

            var title = MakeLabel("Chuẩn ký XML hóa đơn, chứng từ", 12F, System.Drawing.FontStyle.Bold,
                StdTextDark, new System.Drawing.Point(24, 20));
            var desc = MakeLabel("Áp dụng khi ký từ phần mềm hóa đơn SellaNex (nếu web không chỉ định chuẩn ký).", 9F,
                System.Drawing.FontStyle.Regular, StdTextMuted, new System.Drawing.Point(24, 52));

            rdoDsig = MakeRadio("Ký theo chuẩn cũ (DSig)", new System.Drawing.Point(24, 92));
            var dDsig = MakeLabel("Giữ nguyên cấu trúc chữ ký hiện tại. Cơ quan thuế nhận đến hết ngày 09/04/2027.", 9F,
                System.Drawing.FontStyle.Regular, StdTextBody, new System.Drawing.Point(46, 120));

            rdoXades = MakeRadio("Ký theo QĐ 1233/QĐ-CT (XAdES)", new System.Drawing.Point(24, 158));
            var dXades = MakeLabel("Chuẩn ETSI EN 319 132-1, RSA-SHA256, có thời điểm ký và thông tin chứng thư được bảo vệ. Bắt buộc từ ngày 10/04/2027.", 9F,
                System.Drawing.FontStyle.Regular, StdTextBody, new System.Drawing.Point(46, 186));

            lblStdNote = MakeLabel("", 9.5F, System.Drawing.FontStyle.Italic, System.Drawing.Color.FromArgb(0, 122, 204),
                new System.Drawing.Point(24, 246));

            rdoDsig.CheckedChanged += (s, e) => { if (!_syncingStd && rdoDsig.Checked) SignSettings.XmlStandard = "DSIG"; };
            rdoXades.CheckedChanged += (s, e) => { if (!_syncingStd && rdoXades.Checked) SignSettings.XmlStandard = "XADES"; };

            card.Controls.AddRange(new System.Windows.Forms.Control[] { title, desc, rdoDsig, dDsig, rdoXades, dXades, lblStdNote });
            pnlStd.Controls.Add(card);
            pnlContent.Controls.Add(pnlStd);

            mnuStdDsig = new ToolStripMenuItem("Ký theo chuẩn cũ (DSig)");
            mnuStdXades = new ToolStripMenuItem("Ký theo QĐ 1233 (XAdES)");
            mnuStdDsig.Click += (s, e) => SignSettings.XmlStandard = "DSIG";
            mnuStdXades.Click += (s, e) => SignSettings.XmlStandard = "XADES";
            var parent = new ToolStripMenuItem("Chuẩn ký XML");
            parent.DropDownItems.Add(mnuStdDsig);
            parent.DropDownItems.Add(mnuStdXades);
            contextMenuStrip1.Items.Insert(contextMenuStrip1.Items.IndexOf(exitToolStripMenuItem), parent);

            SignSettings.Changed += () => RunOnUi(SyncSignStandardUi);
            SyncSignStandardUi();
        }

        private void SyncSignStandardUi()
        {
            if (rdoDsig == null) return;
            _syncingStd = true;
            try
            {
                bool allowDsig = SignSettings.IsDsigAllowed;
                bool xades = SignSettings.EffectiveDefault == "XADES";
                rdoDsig.Enabled = allowDsig;
                mnuStdDsig.Enabled = allowDsig;
                rdoDsig.Checked = !xades;
                rdoXades.Checked = xades;
                mnuStdDsig.Checked = !xades;
                mnuStdXades.Checked = xades;
                if (!allowDsig)
                    lblStdNote.Text = "Từ ngày 10/04/2027 cơ quan thuế chỉ nhận chữ ký XAdES, app luôn ký theo QĐ 1233.";
                else if (xades)
                    lblStdNote.Text = "Đang chọn: ký theo QĐ 1233 (XAdES).";
                else
                    lblStdNote.Text = "Đang chọn: ký như cũ (DSig).";
            }
            finally
            {
                _syncingStd = false;
            }
        }

        private static Label MakeLabel(string text, float size, System.Drawing.FontStyle style, System.Drawing.Color color, System.Drawing.Point location)
        {
            return new Label
            {
                Text = text,
                Font = new System.Drawing.Font("Segoe UI", size, style),
                ForeColor = color,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0),
                Location = location,
                BackColor = System.Drawing.Color.Transparent
            };
        }

        private static RadioButton MakeRadio(string text, System.Drawing.Point location)
        {
            return new RadioButton
            {
                Text = text,
                Font = new System.Drawing.Font("Segoe UI", 10.5F, System.Drawing.FontStyle.Bold),
                ForeColor = StdTextDark,
                AutoSize = true,
                Location = location,
                Cursor = Cursors.Hand,
                BackColor = System.Drawing.Color.Transparent
            };
        }
    }
}
