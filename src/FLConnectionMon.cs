namespace FLConnectionMon
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Xml;

	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ColumnHeader colIP;
		private System.Windows.Forms.ColumnHeader colFile;
		private System.Windows.Forms.ColumnHeader colName;
		private System.Windows.Forms.ListView lvConnections;
		private System.Windows.Forms.CheckBox chkAccountsXML;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.Button btnStop;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtServerPort;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtServerIP;
		private string IPString;
		private RawSocket myRawSock;
		private System.Windows.Forms.GroupBox gbOptions;
		private XmlDocument xdChars = new XmlDocument();
		private string sFileName = String.Empty;
		private string sCharName = String.Empty;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.StatusBar sbStatus;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// With no resolver, loading accounts.xml does not fetch external DTDs or entities.
			xdChars.XmlResolver = null;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
            this.lvConnections = new System.Windows.Forms.ListView();
            this.colIP = new System.Windows.Forms.ColumnHeader();
            this.colFile = new System.Windows.Forms.ColumnHeader();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.gbOptions = new System.Windows.Forms.GroupBox();
            this.chkAccountsXML = new System.Windows.Forms.CheckBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.txtServerPort = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.txtServerIP = new System.Windows.Forms.TextBox();
            this.sbStatus = new System.Windows.Forms.StatusBar();
            this.gbOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvConnections
            // 
            this.lvConnections.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colIP,
            this.colFile,
            this.colName});
            this.lvConnections.Location = new System.Drawing.Point(8, 16);
            this.lvConnections.Name = "lvConnections";
            this.lvConnections.Size = new System.Drawing.Size(336, 97);
            this.lvConnections.TabIndex = 0;
            this.lvConnections.View = System.Windows.Forms.View.Details;
            // 
            // colIP
            // 
            this.colIP.Text = "IP";
            this.colIP.Width = 90;
            // 
            // colFile
            // 
            this.colFile.Text = "File";
            this.colFile.Width = 90;
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 145;
            // 
            // gbOptions
            // 
            this.gbOptions.Controls.Add(this.chkAccountsXML);
            this.gbOptions.Location = new System.Drawing.Point(8, 184);
            this.gbOptions.Name = "gbOptions";
            this.gbOptions.Size = new System.Drawing.Size(336, 48);
            this.gbOptions.TabIndex = 1;
            this.gbOptions.TabStop = false;
            this.gbOptions.Text = "Options";
            // 
            // chkAccountsXML
            // 
            this.chkAccountsXML.Location = new System.Drawing.Point(16, 16);
            this.chkAccountsXML.Name = "chkAccountsXML";
            this.chkAccountsXML.Size = new System.Drawing.Size(312, 24);
            this.chkAccountsXML.TabIndex = 2;
            this.chkAccountsXML.Text = "Resolve names using accounts.xml";
            this.chkAccountsXML.CheckedChanged += new System.EventHandler(this.chkAccountsXML_CheckedChanged);
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(192, 240);
            this.btnStart.Name = "btnStart";
            this.btnStart.TabIndex = 2;
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Location = new System.Drawing.Point(272, 240);
            this.btnStop.Name = "btnStop";
            this.btnStop.TabIndex = 3;
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 152);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(112, 16);
            this.label2.TabIndex = 15;
            this.label2.Text = "Server Port (optional)";
            // 
            // txtServerPort
            // 
            this.txtServerPort.Location = new System.Drawing.Point(144, 152);
            this.txtServerPort.Name = "txtServerPort";
            this.txtServerPort.Size = new System.Drawing.Size(192, 20);
            this.txtServerPort.TabIndex = 14;
            this.txtServerPort.Text = "2302";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 128);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 16);
            this.label1.TabIndex = 13;
            this.label1.Text = "Server IP";
            // 
            // txtServerIP
            // 
            this.txtServerIP.Location = new System.Drawing.Point(144, 128);
            this.txtServerIP.Name = "txtServerIP";
            this.txtServerIP.Size = new System.Drawing.Size(192, 20);
            this.txtServerIP.TabIndex = 12;
            this.txtServerIP.Text = "";
            // 
            // sbStatus
            // 
            this.sbStatus.Location = new System.Drawing.Point(0, 276);
            this.sbStatus.Name = "sbStatus";
            this.sbStatus.Size = new System.Drawing.Size(354, 22);
            this.sbStatus.SizingGrip = false;
            this.sbStatus.TabIndex = 16;
            this.sbStatus.Text = "Stopped";
            this.sbStatus.PanelClick += new System.Windows.Forms.StatusBarPanelClickEventHandler(this.sbStatus_PanelClick);
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(354, 298);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.sbStatus,
            this.label2,
            this.txtServerPort,
            this.label1,
            this.txtServerIP,
            this.btnStop,
            this.btnStart,
            this.gbOptions,
            this.lvConnections});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "FL Connection Monitor 1.0";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.gbOptions.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Thread.CurrentThread.Priority = ThreadPriority.Lowest;
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e) {
            IPHostEntry IPHost;
            IPHost = Dns.Resolve(Dns.GetHostName());
            if (IPHost.AddressList.Length > 0) {
                // Only the last address in the host's list remains as the default server IP.
                foreach (IPAddress ip in IPHost.AddressList) {
                    IPString = ip.ToString();
                }
            }
            txtServerIP.Text = IPString;
			Thread.CurrentThread.Priority = ThreadPriority.Lowest;
		}

		private void btnStart_Click(object sender, System.EventArgs e) {
			try {
				// DataArrival compares each packet's destination against IPString, so this must
				// hold the address the socket is bound to.
				IPString = txtServerIP.Text;

				myRawSock = new RawSocket(); 
				myRawSock.CreateAndBindSocket(IPString);

				// DataArrival handles the incoming packet events
				myRawSock.PacketArrival += new RawSocket.PacketArrivedEventHandler(DataArrival);
			
				// And finally begin monitoring
				myRawSock.KeepRunning = true;
				myRawSock.Run();

				// Disable input controls while monitoring
				txtServerIP.Enabled = false;
				txtServerPort.Enabled = false;
				btnStart.Enabled = false;
				btnStop.Enabled = true;
				gbOptions.Enabled = false;
				sbStatus.Text = "Running...";
			}
			catch (Exception ex) {
				MessageBox.Show("Error starting monitor.  Validate that IP and Port are correct and retry.\n(" + ex.Message + ")","Error starting",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void btnStop_Click(object sender, System.EventArgs e) {
			// Revert input controls to active
			txtServerIP.Enabled = true;
			txtServerPort.Enabled = true;
			btnStart.Enabled = true;
			btnStop.Enabled = false;
			gbOptions.Enabled = true;

			// Tell our packet sniffer to stop
			if (myRawSock != null)
				myRawSock.KeepRunning = false;
			sbStatus.Text = "Stopped";
		}

		/// <summary>
		/// XPath 1.0 string literals have no escape character. A value with no single quote is
		/// wrapped in single quotes, and one with no double quote is wrapped in double quotes. A
		/// value with both is split into a concat() call, so a'b"c becomes concat('a',"'",'b"c').
		/// </summary>
		private static string XPathLiteral(string value) {
			if (value.IndexOf('\'') < 0) return "'" + value + "'";
			if (value.IndexOf('"') < 0) return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		private void DataArrival(object sender, RawSocket.PacketArrivedEventArgs e) {
			sFileName = String.Empty;
			sCharName = String.Empty;

			if (txtServerPort.Text.Length > 0) {
				if (e.DestinationAddress == IPString && e.Protocol == "UDP:" && e.DestinationPort == txtServerPort.Text && e.MessageLength == 30) {
					if (e.ReceiveBuffer[32] == 6 && e.ReceiveBuffer[33] == 3 && e.ReceiveBuffer[34] == 14) {
						byte[] newBuffer = new byte[14];
						int i = 0;
						// Copies bytes 36 to 49 and drops every zero byte, packing the rest to the
						// front. Only the kept bytes are decoded, so "ab\0cd" becomes "abcd".
						for (int x = 36; x < 50; x++) {
							if (e.ReceiveBuffer[x] != 0) {
								newBuffer[i] = e.ReceiveBuffer[x];
								i++;
							}
						}
						sFileName = System.Text.Encoding.ASCII.GetString(newBuffer, 0, i);
						// Check for duplicates
						foreach (ListViewItem li in lvConnections.Items) {
							// A duplicate must match the decoded file name exactly, together with
							// the source address. On a match the method returns before any
							// accounts.xml lookup.
							if (li.SubItems[1].Text == sFileName && li.SubItems[0].Text == e.OriginationAddress) { return; }
						}
						if (chkAccountsXML.Checked == true) {
							// Attempt to find character name
							try {
								// The file is reloaded for every new entry, so edits made while
								// monitoring show up in later lookups.
								xdChars.Load("accounts.xml");
								XmlNodeList nl = xdChars.SelectNodes("/Characters/Character[@FileName=" + XPathLiteral(sFileName) + "]");
								// Several characters with the same file name are all listed, each
								// followed by a comma, including the last.
								if (nl.Count > 1) {
									for (int i2 = 0; i2 < nl.Count; i2++ )
										sCharName = sCharName + nl[i2].Attributes.GetNamedItem("Name").InnerXml + ",";
								}
								else if (nl.Count == 1) {
									sCharName = nl[0].Attributes.GetNamedItem("Name").InnerXml;
								}
							}
							catch(Exception ex) {sCharName = ex.Message;}
						}

						// Build new entry
						String[] list = {e.OriginationAddress,sFileName,sCharName};
						ListViewItem lvi = new ListViewItem(list);

						// Add it to the listbox
						lvConnections.Items.Add(lvi);
					}
				}
			}
				else if (e.DestinationAddress == IPString && e.Protocol == "UDP:" && e.MessageLength == 30) {
					if (e.ReceiveBuffer[32] == 6 && e.ReceiveBuffer[33] == 3 && e.ReceiveBuffer[34] == 14) {
						byte[] newBuffer = new byte[14];
						int i = 0;
						for (int x = 36; x < 50; x++) {
							if (e.ReceiveBuffer[x] != 0) {
								newBuffer[i] = e.ReceiveBuffer[x];
								i++;
							}
						}
						sFileName = System.Text.Encoding.ASCII.GetString(newBuffer, 0, i);
						// Check for duplicates
						foreach (ListViewItem li in lvConnections.Items) {
							if (li.SubItems[1].Text == sFileName && li.SubItems[0].Text == e.OriginationAddress) { return; }
						}
						if (chkAccountsXML.Checked == true) {
							// Attempt to find character name
							try {
								xdChars.Load("accounts.xml");
								XmlNodeList nl = xdChars.SelectNodes("/Characters/Character[@FileName=" + XPathLiteral(sFileName) + "]");
								if (nl.Count > 1) {
									for (int i2 = 0; i2 < nl.Count; i2++ )
										sCharName = sCharName + nl[i2].Attributes.GetNamedItem("Name").InnerXml + ",";
								}
								else if (nl.Count == 1) {
									sCharName = nl[0].Attributes.GetNamedItem("Name").InnerXml;
								}
							}
							catch(Exception ex) {sCharName = ex.Message;}
						}
						
						// Build new entry
						String[] list = {e.OriginationAddress,sFileName,sCharName};
						ListViewItem lvi = new ListViewItem(list);

						// Add it to the listbox
						lvConnections.Items.Add(lvi);
					}
				}
		}

		private void sbStatus_PanelClick(object sender, System.Windows.Forms.StatusBarPanelClickEventArgs e)
		{
			
		}

		private void chkAccountsXML_CheckedChanged(object sender, System.EventArgs e) {
			if (chkAccountsXML.Checked == true && !System.IO.File.Exists("accounts.xml")) {
				MessageBox.Show("In order to use this feature, you must be running FLAccountBrowser and FLConnectionMon from the same directory.","FLAccountBrowser Required",MessageBoxButtons.OK,MessageBoxIcon.Information);
				// Clearing the box raises CheckedChanged again, but the unchecked state fails the
				// condition, so this does not loop.
				chkAccountsXML.Checked = false;
			}
		}
	}
	// Note the LayoutKind.Explicit attribute so as to structure the code in memory 
	// exactly as the IP header structure has been defined
	[StructLayout(LayoutKind.Explicit)]
	public struct IPHeader {
		[FieldOffset(0)] public byte ip_verlen; 
		[FieldOffset(1)] public byte ip_tos;
		[FieldOffset(2)] public ushort ip_totallength;
		[FieldOffset(4)] public ushort ip_id;
		[FieldOffset(6)] public ushort ip_offset;
		[FieldOffset(8)] public byte ip_ttl;
		[FieldOffset(9)] public byte ip_protocol;
		[FieldOffset(10)] public ushort ip_checksum;
		[FieldOffset(12)] public uint ip_srcaddr;
		[FieldOffset(16)] public uint ip_destaddr;
	}
}
