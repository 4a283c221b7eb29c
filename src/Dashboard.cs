/*
 * A Windows Forms console window for a radio host agent. It shows a coloured, auto-scrolling log
 * and a status line that other threads can update. It turns button clicks into callbacks the host
 * subscribes to. It geocodes a typed street address over HTTP and stores the coordinates in
 * NodeConfig, and it launches a bundled USB driver installer with elevation. The controls are
 * built in InitializeComponent, which the constructor runs before anything else.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using System.Diagnostics;
using Dravevel.Radio.Agent.Models;

namespace Dravevel.Radio.Agent
{
    public class Dashboard : Form
    {
        /// <summary>
        /// Hosts assign these delegate fields directly; the click handlers invoke them with
        /// ?.Invoke, so a click with no subscriber only writes the log line.
        /// </summary>
        public Action<bool>? OnRadioToggleRequested;
        public Action? OnRadioStopRequested;
        public Action? OnRadioPauseRequested;

        private System.ComponentModel.IContainer? components = null;
        private System.Windows.Forms.PictureBox pictureBoxEarth = null!;
        private System.Windows.Forms.RichTextBox rtbLogs = null!;
        private System.Windows.Forms.Button btnZadig = null!;
        private System.Windows.Forms.Label lblTitle = null!;
        private System.Windows.Forms.Label lblStatus = null!;
        private System.Windows.Forms.Label lblCopy = null!;
        private System.Windows.Forms.Label lblStreetAddr = null!;
        private System.Windows.Forms.TextBox txtAddress = null!;
        private System.Windows.Forms.Button btnUpdateLoc = null!;
        private System.Windows.Forms.Button btnStop = null!;
        private System.Windows.Forms.Button btnPause = null!;
        private System.Windows.Forms.Button btnQuit = null!;
        private System.Windows.Forms.GroupBox grpTandem = null!;
        private System.Windows.Forms.TextBox txtTandemFreq = null!;
        private System.Windows.Forms.Button btnTandemTune = null!;

        public Dashboard()
        {
            InitializeComponent();
        }

        private void Dashboard_Load(object sender, EventArgs e)
        {
            // The logo is looked up beside the executable, not in the working directory. A missing
            // file is only logged, so the form still opens.
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thrallradio_logo_transparent.png");
            if (File.Exists(logoPath))
            {
                this.pictureBoxEarth.ImageLocation = logoPath;
                this.pictureBoxEarth.SizeMode = PictureBoxSizeMode.Zoom;
            }
            else
            {
                AppendLog("Failed to locate thrallradio_logo_transparent.png branding imagery.", Color.Yellow);
            }

            // Pre-fill the address textbox with the saved StreetAddress from previous sessions
            var config = NodeConfig.Load();
            // The saved address is copied in only when it is non-empty, so an empty config leaves
            // the box blank rather than overwriting it.
            if (!string.IsNullOrEmpty(config.StreetAddress))
            {
                txtAddress.Text = config.StreetAddress;
            }
        }

        private void BtnStop_Click(object? sender, EventArgs e)
        {
            AppendLog("User requested HARD STOP. Halting Baseband Audio streams...", Color.Orange);
            OnRadioStopRequested?.Invoke();
        }

        private void BtnPause_Click(object? sender, EventArgs e)
        {
            AppendLog("User requested PAUSE. Muting TX SignalR Telemetry pipeline...", Color.Yellow);
            OnRadioPauseRequested?.Invoke();
        }

        private void BtnQuit_Click(object? sender, EventArgs e)
        {
            AppendLog("SHUTDOWN SEQUENCE INITIATED BY USER. Executing Graceful Exit...", Color.Red);
            Application.Exit();
        }

        private void BtnTandemTune_Click(object? sender, EventArgs e)
        {
            string freq = txtTandemFreq.Text;
            // Whitespace-only input counts as empty. Otherwise the text is echoed into the log
            // unparsed, with no numeric check.
            if (string.IsNullOrWhiteSpace(freq))
            {
                AppendLog("Dual SDR Mode: Please enter a target frequency.", Color.Orange);
                return;
            }
            AppendLog($"Dual SDR Mode: Requesting secondary tuner lock onto {freq} MHz...", Color.Cyan);
        }

        private async void BtnUpdateLoc_Click(object? sender, EventArgs e)
        {
            // The button stays disabled across the await so a second click cannot start an
            // overlapping lookup. The empty-input return re-enables it itself because it exits
            // before the finally block.
            btnUpdateLoc.Enabled = false;
            string address = txtAddress.Text.Trim();
            if (string.IsNullOrWhiteSpace(address))
            {
                MessageBox.Show("Please enter a valid street address.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                btnUpdateLoc.Enabled = true;
                return;
            }

            try
            {
                AppendLog("Querying Google Maps Geocoding API...", Color.Cyan);
                // Either environment variable, when set, replaces the built-in default. Only the
                // address is URL-escaped, so "1 Main St" becomes "1%20Main%20St" while the key is
                // inserted as is.
                string apiKey = Environment.GetEnvironmentVariable("GOOGLE_MAPS_API_KEY") ?? "YOUR_GOOGLE_MAPS_API_KEY";
                string geocodingUrl = Environment.GetEnvironmentVariable("GEOCODING_API_URL") ?? "https://maps.googleapis.com/maps/api/geocode/json";
                string url = $"{geocodingUrl}?address={Uri.EscapeDataString(address)}&key={apiKey}";
                using HttpClient client = new();
                string response = await client.GetStringAsync(url);
                using JsonDocument doc = JsonDocument.Parse(response);
                
                // Any status other than "OK" takes the else branch. An "OK" reply with an empty
                // results array throws on [0] and lands in the catch instead.
                string? status = doc.RootElement.GetProperty("status").GetString();
                if (status == "OK")
                {
                    double lat = doc.RootElement.GetProperty("results")[0].GetProperty("geometry").GetProperty("location").GetProperty("lat").GetDouble();
                    double lon = doc.RootElement.GetProperty("results")[0].GetProperty("geometry").GetProperty("location").GetProperty("lng").GetDouble();

                    // The config is loaded again here, not reused from Dashboard_Load. The three
                    // fields are then set on it and saved together.
                    var config = NodeConfig.Load();
                    config.Latitude = lat;
                    config.Longitude = lon;
                    config.StreetAddress = address;
                    config.Save();

                    AppendLog($"Successfully mapped to {lat}, {lon}", Color.Lime);
                    MessageBox.Show("Location saved successfully! The agent will use this precise location.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    AppendLog($"Geocoding failed. Status: {status}", Color.Red);
                    MessageBox.Show("Could not find coordinates for that address.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Network, HTTP and JSON errors end up here and are only logged. Unlike the else
                // branch, no message box is shown.
                AppendLog($"Error fetching geolocation: {ex.Message}", Color.Red);
            }
            finally
            {
                btnUpdateLoc.Enabled = true;
            }
        }

        private void BtnZadig_Click(object? sender, EventArgs e)
        {
            // The installer must sit in the application's base directory under this exact file
            // name.
            string zadigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zadig-2.9.exe");
            if (File.Exists(zadigPath))
            {
                try
                {
                    AppendLog("Launching Zadig RTL-SDR Driver installer...", Color.Cyan);
                    // The "runas" verb only works with UseShellExecute true. If the user declines
                    // the elevation prompt, Process.Start throws and the catch reports it.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = zadigPath,
                        UseShellExecute = true,
                        Verb = "runas" // Request administrator elevation to install drivers
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to launch Zadig: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show("Zadig driver installer not found in the application directory.", "Missing Dependency", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public void AppendLog(string message, Color color)
        {
            // Callers on background threads are marshalled to the UI thread with a synchronous
            // Invoke, so the call returns only after the text is appended.
            if (InvokeRequired)
            {
                Invoke(new Action(() => AppendLog(message, color)));
                return;
            }
            
            // Moving the caret to the end with zero length makes SelectionColor apply to the
            // appended text alone. Resetting it to ForeColor keeps the next line from inheriting
            // the colour.
            rtbLogs.SelectionStart = rtbLogs.TextLength;
            rtbLogs.SelectionLength = 0;
            rtbLogs.SelectionColor = color;
            rtbLogs.AppendText(message + Environment.NewLine);
            rtbLogs.SelectionColor = rtbLogs.ForeColor;
            rtbLogs.SelectionStart = rtbLogs.Text.Length;
            rtbLogs.ScrollToCaret();
        }
        
        public void UpdateStatus(string status)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateStatus(status)));
                return;
            }
            // This overwrites the initial label text from InitializeComponent with a fixed prefix,
            // so "Connected" shows as "SignalR Hub: Connected".
            lblStatus.Text = $"SignalR Hub: {status}";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control, sets its position, size and style, and wires the Click and Load
        /// handlers. Layout is suspended until all controls are added. Controls created after the
        /// first block, such as the stop, pause, quit and tandem controls, are still assigned
        /// before any handler can run.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Dashboard));
            this.pictureBoxEarth = new PictureBox();
            this.rtbLogs = new RichTextBox();
            this.btnZadig = new Button();
            this.lblTitle = new Label();
            this.lblStatus = new Label();
            this.lblCopy = new Label();
            this.lblStreetAddr = new Label();
            this.txtAddress = new TextBox();
            this.btnUpdateLoc = new Button();
            ((System.ComponentModel.ISupportInitialize)(pictureBoxEarth)).BeginInit();
            this.SuspendLayout();
            
            // 
            // pictureBoxEarth
            // 
            this.pictureBoxEarth.Location = new Point(12, 12);
            this.pictureBoxEarth.Name = "pictureBoxEarth";
            this.pictureBoxEarth.Size = new Size(200, 200);
            // Note: Image is loaded dynamically from the file directory at runtime.
            this.pictureBoxEarth.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBoxEarth.TabIndex = 0;
            this.pictureBoxEarth.TabStop = false;

            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 15.75F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblTitle.Location = new Point(230, 12);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(395, 30);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "DravevelNumbersStation Edge Console";

            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblStatus.ForeColor = Color.DarkCyan;
            this.lblStatus.Location = new Point(232, 50);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(161, 17);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = "DravevelRadio CORE Connection Status: Initializing";

            // 
            // lblCopy
            // 
            this.lblCopy.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.lblCopy.Location = new Point(233, 85);
            this.lblCopy.Name = "lblCopy";
            this.lblCopy.Size = new Size(359, 84);
            this.lblCopy.TabIndex = 5;
            this.lblCopy.Text = "This Host device automatically detects and utilizes your attached DravevelNumbersStation USB device(s) and streams radio telemetry to the DravevelRadio CORE.\r\n\r\nIf this is your first time hosting a DravevelNumbersStation Host, you must install the proper USB drivers below. Call 555-0100 for support and live help";

            // 
            // btnZadig
            // 
            this.btnZadig.BackColor = Color.MediumSeaGreen;
            this.btnZadig.FlatStyle = FlatStyle.Flat;
            this.btnZadig.Font = new Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.btnZadig.ForeColor = Color.White;
            this.btnZadig.Location = new System.Drawing.Point(236, 172);
            this.btnZadig.Name = "btnZadig";
            this.btnZadig.Size = new System.Drawing.Size(248, 40);
            this.btnZadig.TabIndex = 3;
            this.btnZadig.Text = "Install USB Software (DravevelRadio Tools)";
            this.btnZadig.UseVisualStyleBackColor = false;
            this.btnZadig.Click += new EventHandler(this.BtnZadig_Click);

            // 
            // rtbLogs
            // 
            this.rtbLogs.BackColor = Color.FromArgb(10, 15, 30); // Midnight deep blue console
            this.rtbLogs.BorderStyle = BorderStyle.None;
            this.rtbLogs.Font = new Font("Consolas", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            this.rtbLogs.ForeColor = Color.LightGray;
            this.rtbLogs.Location = new Point(12, 230);
            this.rtbLogs.Name = "rtbLogs";
            this.rtbLogs.ReadOnly = true;
            this.rtbLogs.Size = new Size(760, 319);
            this.rtbLogs.TabIndex = 4;
            this.rtbLogs.Text = "";

            // 
            // lblStreetAddr
            // 
            this.lblStreetAddr.AutoSize = true;
            this.lblStreetAddr.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblStreetAddr.Location = new Point(500, 140);
            this.lblStreetAddr.Name = "lblStreetAddr";
            this.lblStreetAddr.Size = new Size(155, 15);
            this.lblStreetAddr.TabIndex = 6;
            this.lblStreetAddr.Text = "Physical Node Address:";

            // 
            // txtAddress
            // 
            this.txtAddress.Location = new Point(500, 160);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new Size(200, 23);
            this.txtAddress.TabIndex = 7;

            // 
            // btnUpdateLoc
            // 
            this.btnUpdateLoc.BackColor = Color.MediumPurple;
            this.btnUpdateLoc.FlatStyle = FlatStyle.Flat;
            this.btnUpdateLoc.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnUpdateLoc.ForeColor = Color.White;
            this.btnUpdateLoc.Location = new Point(710, 159);
            this.btnUpdateLoc.Name = "btnUpdateLoc";
            this.btnUpdateLoc.Size = new Size(60, 25);
            this.btnUpdateLoc.TabIndex = 8;
            this.btnUpdateLoc.Text = "Save";
            this.btnUpdateLoc.UseVisualStyleBackColor = false;
            this.btnUpdateLoc.Click += new EventHandler(this.BtnUpdateLoc_Click);

            // 
            // btnStop
            // 
            this.btnStop = new System.Windows.Forms.Button();
            this.btnStop.BackColor = Color.DarkRed;
            this.btnStop.FlatStyle = FlatStyle.Flat;
            this.btnStop.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnStop.ForeColor = Color.White;
            this.btnStop.Location = new Point(500, 192);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new Size(85, 30);
            this.btnStop.TabIndex = 9;
            this.btnStop.Text = "STOP SDR";
            this.btnStop.UseVisualStyleBackColor = false;
            this.btnStop.Click += new EventHandler(this.BtnStop_Click);

            // 
            // btnPause
            // 
            this.btnPause = new System.Windows.Forms.Button();
            this.btnPause.BackColor = Color.DarkOrange;
            this.btnPause.FlatStyle = FlatStyle.Flat;
            this.btnPause.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnPause.ForeColor = Color.White;
            this.btnPause.Location = new System.Drawing.Point(595, 192);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new Size(85, 30);
            this.btnPause.TabIndex = 10;
            this.btnPause.Text = "PAUSE";
            this.btnPause.UseVisualStyleBackColor = false;
            this.btnPause.Click += new EventHandler(this.BtnPause_Click);

            // 
            // btnQuit
            // 
            this.btnQuit = new System.Windows.Forms.Button();
            this.btnQuit.BackColor = Color.DimGray;
            this.btnQuit.FlatStyle = FlatStyle.Flat;
            this.btnQuit.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            this.btnQuit.ForeColor = Color.White;
            this.btnQuit.Location = new Point(690, 192);
            this.btnQuit.Name = "btnQuit";
            this.btnQuit.Size = new Size(85, 30);
            this.btnQuit.TabIndex = 11;
            this.btnQuit.Text = "QUIT";
            this.btnQuit.UseVisualStyleBackColor = false;
            this.btnQuit.Click += new EventHandler(this.BtnQuit_Click);

            // 
            // grpTandem
            // 
            this.grpTandem = new System.Windows.Forms.GroupBox();
            this.txtTandemFreq = new System.Windows.Forms.TextBox();
            this.btnTandemTune = new System.Windows.Forms.Button();
            this.grpTandem.SuspendLayout();
            
            this.grpTandem.Controls.Add(this.btnTandemTune);
            this.grpTandem.Controls.Add(this.txtTandemFreq);
            this.grpTandem.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.grpTandem.Location = new System.Drawing.Point(12, 560);
            this.grpTandem.Name = "grpTandem";
            this.grpTandem.Size = new System.Drawing.Size(760, 60);
            this.grpTandem.TabIndex = 12;
            this.grpTandem.TabStop = false;
            this.grpTandem.Text = "Tandem Local Tuner (Requires Secondary SDR #1 Hardware)";
            // 
            // txtTandemFreq
            // 
            this.txtTandemFreq.Location = new System.Drawing.Point(15, 25);
            this.txtTandemFreq.Name = "txtTandemFreq";
            this.txtTandemFreq.Size = new System.Drawing.Size(150, 23);
            this.txtTandemFreq.TabIndex = 0;
            // 
            // btnTandemTune
            // 
            this.btnTandemTune.BackColor = System.Drawing.Color.SteelBlue;
            this.btnTandemTune.ForeColor = System.Drawing.Color.White;
            this.btnTandemTune.Location = new System.Drawing.Point(175, 23);
            this.btnTandemTune.Name = "btnTandemTune";
            this.btnTandemTune.Size = new System.Drawing.Size(75, 27);
            this.btnTandemTune.TabIndex = 1;
            this.btnTandemTune.Text = "TUNE";
            this.btnTandemTune.UseVisualStyleBackColor = false;
            this.btnTandemTune.Click += new EventHandler(this.BtnTandemTune_Click);
            
            // Dashboard
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = Color.White;
            this.ClientSize = new Size(784, 561);
            this.Controls.Add(this.grpTandem);
            this.Controls.Add(this.btnQuit);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnUpdateLoc);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.lblStreetAddr);
            this.Controls.Add(this.lblCopy);
            this.Controls.Add(this.rtbLogs);
            this.Controls.Add(this.btnZadig);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pictureBoxEarth);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.Name = "Dashboard";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DravevelNumbersStation";
            this.Load += new EventHandler(this.Dashboard_Load);
            this.grpTandem.ResumeLayout(false);
            this.grpTandem.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBoxEarth)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
