#pragma warning disable 1591
#pragma warning disable 1587

namespace torralia.core
{
    partial class frmSettingsEx
    {
        private void InitializeComponentPart4()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSettingsEx));

            cbAutoCalendarSync.ForeColor = System.Drawing.SystemColors.ControlText;
            cbAutoCalendarSync.Location = new System.Drawing.Point(147, 57);
            cbAutoCalendarSync.Name = "cbAutoCalendarSync";
            cbAutoCalendarSync.Size = new System.Drawing.Size(74, 17);
            cbAutoCalendarSync.TabIndex = 1;
            cbAutoCalendarSync.Text = "Calendars";
            cbAutoCalendarSync.UseVisualStyleBackColor = true;

            cbAutoContactSync.AutoSize = true;
            cbAutoContactSync.ForeColor = System.Drawing.SystemColors.ControlText;
            cbAutoContactSync.Location = new System.Drawing.Point(225, 57);
            cbAutoContactSync.Name = "cbAutoContactSync";
            cbAutoContactSync.Size = new System.Drawing.Size(69, 17);
            cbAutoContactSync.TabIndex = 2;
            cbAutoContactSync.Text = "Contacts";
            cbAutoContactSync.UseVisualStyleBackColor = true;

            cbMinProgBox.AutoSize = true;
            cbMinProgBox.BackColor = System.Drawing.Color.Transparent;
            cbMinProgBox.Font = new System.Drawing.Font("Tahoma", 8.25F);
            cbMinProgBox.ForeColor = System.Drawing.SystemColors.ControlText;
            cbMinProgBox.Location = new System.Drawing.Point(17, 293);
            cbMinProgBox.Name = "cbMinProgBox";
            cbMinProgBox.Size = new System.Drawing.Size(253, 17);
            cbMinProgBox.TabIndex = 16;
            cbMinProgBox.Text = "Minimize sync status dialog while synchronizing.";
            cbMinProgBox.UseVisualStyleBackColor = false;

            label27.AutoSize = true;
            label27.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label27.ForeColor = System.Drawing.SystemColors.ControlText;
            label27.Location = new System.Drawing.Point(14, 362);
            label27.Name = "label27";
            label27.Size = new System.Drawing.Size(61, 13);
            label27.TabIndex = 55;
            label27.Text = "Last Sync";

            label20.AutoSize = true;
            label20.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label20.ForeColor = System.Drawing.SystemColors.ControlText;
            label20.Location = new System.Drawing.Point(14, 9);
            label20.Name = "label20";
            label20.Size = new System.Drawing.Size(80, 13);
            label20.TabIndex = 46;
            label20.Text = "Sync Options";

            cbsShowStatus.AutoSize = true;
            cbsShowStatus.BackColor = System.Drawing.Color.Transparent;
            cbsShowStatus.Font = new System.Drawing.Font("Tahoma", 8.25F);
            cbsShowStatus.ForeColor = System.Drawing.SystemColors.ControlText;
            cbsShowStatus.Location = new System.Drawing.Point(17, 271);
            cbsShowStatus.Name = "cbsShowStatus";
            cbsShowStatus.Size = new System.Drawing.Size(267, 17);
            cbsShowStatus.TabIndex = 15;
            cbsShowStatus.Text = "Display the sync status dialog while synchronizing.";
            cbsShowStatus.UseVisualStyleBackColor = false;

            cbAutoSync.BackColor = System.Drawing.Color.Transparent;
            cbAutoSync.Font = new System.Drawing.Font("Tahoma", 8.25F);
            cbAutoSync.ForeColor = System.Drawing.SystemColors.ControlText;
            cbAutoSync.Location = new System.Drawing.Point(17, 34);
            cbAutoSync.Name = "cbAutoSync";
            cbAutoSync.Size = new System.Drawing.Size(302, 19);
            cbAutoSync.TabIndex = 0;
            cbAutoSync.Text = "Enable automatic synchronization.";
            cbAutoSync.UseVisualStyleBackColor = false;
            cbAutoSync.CheckedChanged += new System.EventHandler(this.OnCheckAutoSync);

            cbSyncInterval.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cbSyncInterval.Font = new System.Drawing.Font("Tahoma", 8.25F);
            cbSyncInterval.Items.AddRange(new object[] {
            "5",
            "10",
            "15",
            "20",
            "25",
            "30",
            "35",
            "40",
            "45",
            "50",
            "55",
            "60",
            "120",
            "180",
            "240",
            "300",
            "360",
            "420",
            "480",
            "540",
            "600",
            "660",
            "720",
            "780",
            "840",
            "900",
            "",
            ""});
            cbSyncInterval.Location = new System.Drawing.Point(147, 80);
            cbSyncInterval.Name = "cbSyncInterval";
            cbSyncInterval.Size = new System.Drawing.Size(88, 21);
            cbSyncInterval.TabIndex = 5;
            cbSyncInterval.SelectedIndexChanged += new System.EventHandler(this.OnCheckAutoSync);

            label5.AutoSize = true;
            label5.BackColor = System.Drawing.Color.Transparent;
            label5.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label5.ForeColor = System.Drawing.SystemColors.ControlText;
            label5.Location = new System.Drawing.Point(43, 83);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(100, 13);
            label5.TabIndex = 35;
            label5.Text = "Synchronize every:";

            // wizardPage3

            wizardPage3.Controls.Add(this.cbUseUnsafeHeaderParsing);
            wizardPage3.Controls.Add(this.button89);
            wizardPage3.Controls.Add(this.txtTestConnectionURI);
            wizardPage3.Controls.Add(this.cbTestConnection);
            wizardPage3.Controls.Add(this.label6);
            wizardPage3.Controls.Add(this.cbVerifyProxySettings);
            wizardPage3.Controls.Add(this.rbNotProxy);
            wizardPage3.Controls.Add(this.cbxUseProxy);
            wizardPage3.Controls.Add(this.cbxProxyAutoDetect);
            wizardPage3.Controls.Add(this.button9);
            wizardPage3.Controls.Add(this.txtProxyDomain);
            wizardPage3.Controls.Add(this.label31);
            wizardPage3.Controls.Add(this.txtProxyPort);
            wizardPage3.Controls.Add(this.label21);
            wizardPage3.Controls.Add(this.txtProxyPassword);
            wizardPage3.Controls.Add(this.txtProxyUsername);
            wizardPage3.Controls.Add(this.label9);
            wizardPage3.Controls.Add(this.txtProxyHost);
            wizardPage3.Controls.Add(this.label8);
            wizardPage3.Controls.Add(this.label3);
            wizardPage3.Controls.Add(this.label4);
            wizardPage3.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage3.Location = new System.Drawing.Point(0, 0);
            wizardPage3.Name = "wizardPage3";
            wizardPage3.Size = new System.Drawing.Size(587, 443);
            wizardPage3.TabIndex = 3;

            cbUseUnsafeHeaderParsing.AutoSize = true;
            cbUseUnsafeHeaderParsing.ForeColor = System.Drawing.SystemColors.ControlText;
            cbUseUnsafeHeaderParsing.Location = new System.Drawing.Point(18, 305);
            cbUseUnsafeHeaderParsing.Name = "cbUseUnsafeHeaderParsing";
            cbUseUnsafeHeaderParsing.Size = new System.Drawing.Size(459, 17);
            cbUseUnsafeHeaderParsing.TabIndex = 10;
            cbUseUnsafeHeaderParsing.Text = "Ignore protocol violation errors when parsing HTTP responses (UseUnsafeHeaderParsing" + ").";
            cbUseUnsafeHeaderParsing.UseVisualStyleBackColor = true;

            button89.FlatStyle = System.Windows.Forms.FlatStyle.System;
            button89.Location = new System.Drawing.Point(18, 380);
            button89.Name = "button89";
            button89.Size = new System.Drawing.Size(118, 23);
            button89.TabIndex = 13;
            button89.Text = "Internet Options";
            button89.UseVisualStyleBackColor = true;
            button89.Click += new System.EventHandler(this.OnInternetOptions);

            txtTestConnectionURI.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            txtTestConnectionURI.ForeColor = System.Drawing.SystemColors.ControlText;
            txtTestConnectionURI.Location = new System.Drawing.Point(38, 349);
            txtTestConnectionURI.MaxLength = 50;
            txtTestConnectionURI.Name = "txtTestConnectionURI";
            txtTestConnectionURI.Size = new System.Drawing.Size(446, 21);
            txtTestConnectionURI.TabIndex = 12;

            cbTestConnection.AutoSize = true;
            cbTestConnection.ForeColor = System.Drawing.SystemColors.ControlText;
            cbTestConnection.Location = new System.Drawing.Point(18, 328);
            cbTestConnection.Name = "cbTestConnection";
            cbTestConnection.Size = new System.Drawing.Size(457, 17);
            cbTestConnection.TabIndex = 11;
            cbTestConnection.Text = "Test connection before syncing. Use the following URI to validate internet connect" +
    "ivity ...";
            cbTestConnection.UseVisualStyleBackColor = true;

            label6.AutoSize = true;
            label6.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label6.ForeColor = System.Drawing.SystemColors.ControlText;
            label6.Location = new System.Drawing.Point(15, 281);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(120, 13);
            label6.TabIndex = 53;
            label6.Text = "Connection Settings";

            cbVerifyProxySettings.AutoSize = true;
            cbVerifyProxySettings.ForeColor = System.Drawing.SystemColors.ControlText;
            cbVerifyProxySettings.Location = new System.Drawing.Point(18, 251);
            cbVerifyProxySettings.Name = "cbVerifyProxySettings";
            cbVerifyProxySettings.Size = new System.Drawing.Size(461, 17);
            cbVerifyProxySettings.TabIndex = 9;
            cbVerifyProxySettings.Text = "Verify proxy connection settings at startup (disables proxy settings if proxy not" +
    " available).";
            cbVerifyProxySettings.UseVisualStyleBackColor = true;

            rbNotProxy.AutoSize = true;
            rbNotProxy.ForeColor = System.Drawing.SystemColors.ControlText;
            rbNotProxy.Location = new System.Drawing.Point(18, 33);
            rbNotProxy.Name = "rbNotProxy";
            rbNotProxy.Size = new System.Drawing.Size(174, 17);
            rbNotProxy.TabIndex = 0;
            rbNotProxy.Text = "Do not use any proxy settings.";
            rbNotProxy.UseVisualStyleBackColor = true;

            cbxUseProxy.AutoSize = true;
            cbxUseProxy.ForeColor = System.Drawing.SystemColors.ControlText;
            cbxUseProxy.Location = new System.Drawing.Point(18, 79);
            cbxUseProxy.Name = "cbxUseProxy";
            cbxUseProxy.Size = new System.Drawing.Size(186, 17);
            cbxUseProxy.TabIndex = 2;
            cbxUseProxy.Text = "Use custom proxy server settings";
            cbxUseProxy.UseVisualStyleBackColor = true;
            cbxUseProxy.CheckedChanged += new System.EventHandler(this.OnCheckProxy);

            cbxProxyAutoDetect.AutoSize = true;
            cbxProxyAutoDetect.ForeColor = System.Drawing.SystemColors.ControlText;
            cbxProxyAutoDetect.Location = new System.Drawing.Point(18, 56);
            cbxProxyAutoDetect.Name = "cbxProxyAutoDetect";
            cbxProxyAutoDetect.Size = new System.Drawing.Size(195, 17);
            cbxProxyAutoDetect.TabIndex = 1;
            cbxProxyAutoDetect.Text = "Automatically detect proxy settings";
            cbxProxyAutoDetect.UseVisualStyleBackColor = true;
            cbxProxyAutoDetect.CheckedChanged += new System.EventHandler(this.OnCheckProxy);

            button9.FlatStyle = System.Windows.Forms.FlatStyle.System;
            button9.ForeColor = System.Drawing.SystemColors.ControlText;
            button9.Location = new System.Drawing.Point(104, 220);
            button9.Name = "button9";
            button9.Size = new System.Drawing.Size(118, 23);
            button9.TabIndex = 8;
            button9.Text = "Verify Settings";
            button9.UseVisualStyleBackColor = true;
            button9.Click += new System.EventHandler(this.OnVerifyProxySettings);

            txtProxyDomain.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            txtProxyDomain.ForeColor = System.Drawing.SystemColors.ControlText;
            txtProxyDomain.Location = new System.Drawing.Point(105, 134);
            txtProxyDomain.MaxLength = 50;
            txtProxyDomain.Name = "txtProxyDomain";
            txtProxyDomain.Size = new System.Drawing.Size(246, 21);
            txtProxyDomain.TabIndex = 5;

            label31.AutoSize = true;
            label31.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label31.ForeColor = System.Drawing.SystemColors.ControlText;
            label31.Location = new System.Drawing.Point(35, 137);
            label31.Name = "label31";
            label31.Size = new System.Drawing.Size(46, 13);
            label31.TabIndex = 51;
            label31.Text = "Domain:";

            txtProxyPort.Location = new System.Drawing.Point(389, 106);
            txtProxyPort.Maximum = new decimal(new int[] {
            99000,
            0,
            0,
            0});
            txtProxyPort.Name = "txtProxyPort";
            txtProxyPort.Size = new System.Drawing.Size(56, 21);
            txtProxyPort.TabIndex = 4;
            txtProxyPort.Value = new decimal(new int[] {
            8080,
            0,
            0,
            0});

            label21.AutoSize = true;
            label21.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label21.ForeColor = System.Drawing.SystemColors.ControlText;
            label21.Location = new System.Drawing.Point(15, 9);
            label21.Name = "label21";
            label21.Size = new System.Drawing.Size(156, 13);
            label21.TabIndex = 47;
            label21.Text = "Proxy Connection Settings";

            txtProxyPassword.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            txtProxyPassword.ForeColor = System.Drawing.SystemColors.ControlText;
            txtProxyPassword.Location = new System.Drawing.Point(105, 193);
            txtProxyPassword.MaxLength = 50;
            txtProxyPassword.Name = "txtProxyPassword";
            txtProxyPassword.PasswordChar = '*';
            txtProxyPassword.Size = new System.Drawing.Size(246, 21);
            txtProxyPassword.TabIndex = 7;
            txtProxyPassword.UseSystemPasswordChar = true;

            txtProxyUsername.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            txtProxyUsername.ForeColor = System.Drawing.SystemColors.ControlText;
            txtProxyUsername.Location = new System.Drawing.Point(105, 164);
            txtProxyUsername.MaxLength = 50;
            txtProxyUsername.Name = "txtProxyUsername";
            txtProxyUsername.Size = new System.Drawing.Size(246, 21);
            txtProxyUsername.TabIndex = 6;

            label9.AutoSize = true;
            label9.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label9.ForeColor = System.Drawing.SystemColors.ControlText;
            label9.Location = new System.Drawing.Point(35, 196);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(57, 13);
            label9.TabIndex = 15;
            label9.Text = "Password:";

            txtProxyHost.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            txtProxyHost.ForeColor = System.Drawing.SystemColors.ControlText;
            txtProxyHost.Location = new System.Drawing.Point(105, 106);
            txtProxyHost.MaxLength = 300;
            txtProxyHost.Name = "txtProxyHost";
            txtProxyHost.Size = new System.Drawing.Size(246, 21);
            txtProxyHost.TabIndex = 3;

            label8.AutoSize = true;
            label8.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label8.ForeColor = System.Drawing.SystemColors.ControlText;
            label8.Location = new System.Drawing.Point(35, 167);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(59, 13);
            label8.TabIndex = 14;
            label8.Text = "Username:";

            label3.AutoSize = true;
            label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label3.ForeColor = System.Drawing.SystemColors.ControlText;
            label3.Location = new System.Drawing.Point(35, 109);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(61, 13);
            label3.TabIndex = 9;
            label3.Text = "HTTP Host:";

            label4.AutoSize = true;
            label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label4.ForeColor = System.Drawing.SystemColors.ControlText;
            label4.Location = new System.Drawing.Point(358, 108);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(31, 13);
            label4.TabIndex = 11;
            label4.Text = "Port:";

            // wizardPage24

            wizardPage24.Controls.Add(this.label50);
            wizardPage24.Controls.Add(this.rbDateRange);
            wizardPage24.Controls.Add(this.rbFixedSync);
            wizardPage24.Controls.Add(this.rbSyncAll);
            wizardPage24.Controls.Add(this.label11);
            wizardPage24.Controls.Add(this.panel3);
            wizardPage24.Controls.Add(this.label19);
            wizardPage24.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage24.Location = new System.Drawing.Point(0, 0);
            wizardPage24.Name = "wizardPage24";
            wizardPage24.Size = new System.Drawing.Size(587, 443);
            wizardPage24.TabIndex = 0;

            label50.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            label50.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label50.ForeColor = System.Drawing.Color.Red;
            label50.Location = new System.Drawing.Point(14, 406);
            label50.Name = "label50";
            label50.Size = new System.Drawing.Size(558, 36);
            label50.TabIndex = 80;
            label50.Text = "* Syncing \"All Appointments\" is not recommended due to slow sync performance. Please consider syncing by day range with a days back value no greater than 30 days. ";

            rbDateRange.AutoSize = true;
            rbDateRange.ForeColor = System.Drawing.SystemColors.ControlText;
            rbDateRange.Location = new System.Drawing.Point(331, 29);
            rbDateRange.Name = "rbDateRange";
            rbDateRange.Size = new System.Drawing.Size(159, 17);
            rbDateRange.TabIndex = 2;
            rbDateRange.TabStop = true;
            rbDateRange.Text = "Day Range (Recommended)";
            rbDateRange.UseVisualStyleBackColor = true;
            rbDateRange.CheckedChanged += new System.EventHandler(this.OnSyncStateChanged);

            rbFixedSync.AutoSize = true;
            rbFixedSync.ForeColor = System.Drawing.SystemColors.ControlText;
            rbFixedSync.Location = new System.Drawing.Point(208, 29);
            rbFixedSync.Name = "rbFixedSync";
            rbFixedSync.Size = new System.Drawing.Size(111, 17);
            rbFixedSync.TabIndex = 1;
            rbFixedSync.TabStop = true;
            rbFixedSync.Text = "Fixed Date Range";
            rbFixedSync.UseVisualStyleBackColor = true;
            rbFixedSync.CheckedChanged += new System.EventHandler(this.OnSyncStateChanged);

            rbSyncAll.AutoSize = true;
            rbSyncAll.ForeColor = System.Drawing.SystemColors.ControlText;
            rbSyncAll.Location = new System.Drawing.Point(91, 29);
            rbSyncAll.Name = "rbSyncAll";
            rbSyncAll.Size = new System.Drawing.Size(111, 17);
            rbSyncAll.TabIndex = 0;
            rbSyncAll.TabStop = true;
            rbSyncAll.Text = "All Appointments*";
            rbSyncAll.UseVisualStyleBackColor = true;
            rbSyncAll.CheckedChanged += new System.EventHandler(this.OnSyncStateChanged);

            label11.AutoSize = true;
            label11.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label11.ForeColor = System.Drawing.SystemColors.ControlText;
            label11.Location = new System.Drawing.Point(14, 9);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(259, 13);
            label11.TabIndex = 79;
            label11.Text = "Default (Google) Calendar Feed Sync Options";

            panel3.Controls.Add(this.panel2);
            panel3.Controls.Add(this.panel1);
            panel3.ForeColor = System.Drawing.SystemColors.ControlText;
            panel3.Location = new System.Drawing.Point(17, 52);
            panel3.Name = "panel3";
            panel3.Size = new System.Drawing.Size(494, 190);
            panel3.TabIndex = 76;

            panel2.Controls.Add(this.cbAllowDayRangeDeletes);
            panel2.Controls.Add(this.label15);
            panel2.Controls.Add(this.label16);
            panel2.Controls.Add(this.byDayStart);
            panel2.Controls.Add(this.byDayEnd);
            panel2.Controls.Add(this.label17);
            panel2.Controls.Add(this.label18);
            panel2.Dock = System.Windows.Forms.DockStyle.Top;
            panel2.Location = new System.Drawing.Point(0, 62);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(494, 102);
            panel2.TabIndex = 32;

            cbAllowDayRangeDeletes.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            cbAllowDayRangeDeletes.Location = new System.Drawing.Point(0, 57);
            cbAllowDayRangeDeletes.Name = "cbAllowDayRangeDeletes";
            cbAllowDayRangeDeletes.Size = new System.Drawing.Size(494, 22);
            cbAllowDayRangeDeletes.TabIndex = 2;
            cbAllowDayRangeDeletes.Text = "Allow previously synced events that occur outside of this day range to be deleted" +
    ".";

            label15.AutoSize = true;
            label15.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label15.Location = new System.Drawing.Point(-2, 32);
            label15.Name = "label15";
            label15.Size = new System.Drawing.Size(49, 13);
            label15.TabIndex = 23;
            label15.Text = "Sync To:";

            label16.AutoSize = true;
            label16.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label16.Location = new System.Drawing.Point(-2, 8);
            label16.Name = "label16";
            label16.Size = new System.Drawing.Size(61, 13);
            label16.TabIndex = 22;
            label16.Text = "Sync From:";

            byDayStart.Location = new System.Drawing.Point(107, 4);
            byDayStart.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            byDayStart.Name = "byDayStart";
            byDayStart.Size = new System.Drawing.Size(100, 21);
            byDayStart.TabIndex = 0;
            byDayStart.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            byDayStart.Value = new decimal(new int[] {
            365,
            0,
            0,
            0});

            byDayEnd.Location = new System.Drawing.Point(107, 30);
            byDayEnd.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            byDayEnd.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            byDayEnd.Name = "byDayEnd";
            byDayEnd.Size = new System.Drawing.Size(100, 21);
            byDayEnd.TabIndex = 1;
            byDayEnd.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            byDayEnd.Value = new decimal(new int[] {
            365,
            0,
            0,
            0});

            label17.AutoSize = true;
            label17.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label17.Location = new System.Drawing.Point(213, 8);
            label17.Name = "label17";
            label17.Size = new System.Drawing.Size(144, 13);
            label17.TabIndex = 26;
            label17.Text = "Days back from current date";

            label18.AutoSize = true;
            label18.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label18.Location = new System.Drawing.Point(213, 32);
            label18.Name = "label18";
            label18.Size = new System.Drawing.Size(152, 13);
            label18.TabIndex = 27;
            label18.Text = "Days ahead from current date";

            panel1.Controls.Add(this.label1);
            panel1.Controls.Add(this.startDate);
            panel1.Controls.Add(this.endDate);
            panel1.Controls.Add(this.label10);
            panel1.Dock = System.Windows.Forms.DockStyle.Top;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(494, 62);
            panel1.TabIndex = 31;

            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label1.Location = new System.Drawing.Point(-2, 8);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(61, 13);
            label1.TabIndex = 16;
            label1.Text = "Sync From:";

            startDate.CustomFormat = "";
            startDate.Font = new System.Drawing.Font("Tahoma", 8.25F);
            startDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            startDate.Location = new System.Drawing.Point(107, 4);
            startDate.Name = "startDate";
            startDate.Size = new System.Drawing.Size(100, 21);
            startDate.TabIndex = 0;

            endDate.Font = new System.Drawing.Font("Tahoma", 8.25F);
            endDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            endDate.Location = new System.Drawing.Point(107, 30);
            endDate.Name = "endDate";
            endDate.Size = new System.Drawing.Size(100, 21);
            endDate.TabIndex = 1;

            label10.AutoSize = true;
            label10.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label10.Location = new System.Drawing.Point(-2, 32);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(49, 13);
            label10.TabIndex = 17;
            label10.Text = "Sync To:";

            label19.AutoSize = true;
            label19.Font = new System.Drawing.Font("Tahoma", 8.25F);
            label19.ForeColor = System.Drawing.SystemColors.ControlText;
            label19.Location = new System.Drawing.Point(15, 31);
            label19.Name = "label19";
            label19.Size = new System.Drawing.Size(68, 13);
            label19.TabIndex = 1;
            label19.Text = "Sync Range:";

            // wizardPage8

            wizardPage8.Controls.Add(this.wizardPage18);
            wizardPage8.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage8.Location = new System.Drawing.Point(0, 0);
            wizardPage8.Name = "wizardPage8";
            wizardPage8.Size = new System.Drawing.Size(587, 443);
            wizardPage8.TabIndex = 33;

            // wizardPage18

            wizardPage18.Controls.Add(this.pictureBox6);
            wizardPage18.Controls.Add(this.button50);
            wizardPage18.Controls.Add(this.button51);
            wizardPage18.Controls.Add(this.label57);
            wizardPage18.Controls.Add(this.label58);
            wizardPage18.Controls.Add(this.button52);
            wizardPage18.Controls.Add(this.button53);
            wizardPage18.Controls.Add(this.button54);
            wizardPage18.Controls.Add(this.notesFeedListSimplenote);
            wizardPage18.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage18.Location = new System.Drawing.Point(0, 0);
            wizardPage18.Name = "wizardPage18";
            wizardPage18.Size = new System.Drawing.Size(587, 443);
            wizardPage18.TabIndex = 17;

            pictureBox6.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            pictureBox6.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox6.Image")));
            pictureBox6.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox6.InitialImage")));
            pictureBox6.Location = new System.Drawing.Point(467, 9);
            pictureBox6.Name = "pictureBox6";
            pictureBox6.Size = new System.Drawing.Size(100, 26);
            pictureBox6.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            pictureBox6.TabIndex = 77;
            pictureBox6.TabStop = false;

            button50.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button50.ForeColor = System.Drawing.SystemColors.ControlText;
            button50.ImageIndex = 0;
            button50.ImageList = this.imageList2;
            button50.Location = new System.Drawing.Point(114, 408);
            button50.Name = "button50";
            button50.Size = new System.Drawing.Size(90, 23);
            button50.TabIndex = 76;
            button50.Text = "Move Down";
            button50.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button50.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button50.UseVisualStyleBackColor = true;
            button50.Click += new System.EventHandler(this.OnMoveItemDown);

            button51.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button51.ForeColor = System.Drawing.SystemColors.ControlText;
            button51.ImageIndex = 1;
            button51.ImageList = this.imageList2;
            button51.Location = new System.Drawing.Point(18, 408);
            button51.Name = "button51";
            button51.Size = new System.Drawing.Size(90, 23);
            button51.TabIndex = 75;
            button51.Text = "Move Up";
            button51.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button51.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button51.UseVisualStyleBackColor = true;
            button51.Click += new System.EventHandler(this.OnMoveItemUp);

            label57.AutoSize = true;
            label57.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label57.ForeColor = System.Drawing.SystemColors.ControlText;
            label57.Location = new System.Drawing.Point(15, 9);
            label57.Name = "label57";
            label57.Size = new System.Drawing.Size(148, 13);
            label57.TabIndex = 74;
            label57.Text = "Notes Sync Configuration";

            label58.AutoSize = true;
            label58.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label58.ForeColor = System.Drawing.SystemColors.ControlText;
            label58.Location = new System.Drawing.Point(15, 31);
            label58.Name = "label58";
            label58.Size = new System.Drawing.Size(398, 13);
            label58.TabIndex = 73;
            label58.Text = "Below is a list of mappings that link your Simplenote and Outlook notes together." +
    "  ";

            button52.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button52.ForeColor = System.Drawing.SystemColors.ControlText;
            button52.ImageIndex = 4;
            button52.ImageList = this.imageList2;
            button52.Location = new System.Drawing.Point(339, 408);
            button52.Name = "button52";
            button52.Size = new System.Drawing.Size(72, 23);
            button52.TabIndex = 72;
            button52.Text = "New";
            button52.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button52.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button52.UseVisualStyleBackColor = true;
            button52.Click += new System.EventHandler(this.OnNewFeed);

            button53.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button53.ForeColor = System.Drawing.SystemColors.ControlText;
            button53.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            button53.ImageIndex = 3;
            button53.ImageList = this.imageList2;
            button53.Location = new System.Drawing.Point(417, 408);
            button53.Name = "button53";
            button53.Size = new System.Drawing.Size(72, 23);
            button53.TabIndex = 71;
            button53.Text = "Edit";
            button53.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button53.UseVisualStyleBackColor = true;
            button53.Click += new System.EventHandler(this.OnEditFeed);

            button54.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button54.ForeColor = System.Drawing.SystemColors.ControlText;
            button54.ImageIndex = 2;
            button54.ImageList = this.imageList2;
            button54.Location = new System.Drawing.Point(495, 408);
            button54.Name = "button54";
            button54.Size = new System.Drawing.Size(72, 23);
            button54.TabIndex = 70;
            button54.Text = "Remove";
            button54.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button54.UseVisualStyleBackColor = true;
            button54.Click += new System.EventHandler(this.OnRemoveFeed);

            notesFeedListSimplenote.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            notesFeedListSimplenote.CheckBoxes = true;
            notesFeedListSimplenote.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader35,
            this.columnHeader36,
            this.columnHeader37,
            this.columnHeader38});
            notesFeedListSimplenote.FullRowSelect = true;
            notesFeedListSimplenote.HideSelection = false;
            notesFeedListSimplenote.Location = new System.Drawing.Point(18, 55);
            notesFeedListSimplenote.MultiSelect = false;
            notesFeedListSimplenote.Name = "notesFeedListSimplenote";
            notesFeedListSimplenote.Size = new System.Drawing.Size(549, 347);
            notesFeedListSimplenote.TabIndex = 69;
            notesFeedListSimplenote.UseCompatibleStateImageBehavior = false;
            notesFeedListSimplenote.View = System.Windows.Forms.View.Details;
            notesFeedListSimplenote.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnListItemChecked);

            this.columnHeader35.Text = "Use";
            this.columnHeader35.Width = 63;

            this.columnHeader36.Text = "Outlook Folder";
            this.columnHeader36.Width = 170;

            this.columnHeader37.Text = "Simplenote (Item Tag)";
            this.columnHeader37.Width = 275;

            this.columnHeader38.Text = "Mapping Description";
            this.columnHeader38.Width = 300;

            // wizardPage38

            wizardPage38.Controls.Add(this.wizardPage39);
            wizardPage38.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage38.Location = new System.Drawing.Point(0, 0);
            wizardPage38.Name = "wizardPage38";
            wizardPage38.Size = new System.Drawing.Size(566, 409);
            wizardPage38.TabIndex = 31;

            // wizardPage39

            wizardPage39.BackColor = System.Drawing.Color.Transparent;
            wizardPage39.Controls.Add(this.label88);
            wizardPage39.Controls.Add(this.pictureBox22);
            wizardPage39.Controls.Add(this.button123);
            wizardPage39.Controls.Add(this.button124);
            wizardPage39.Controls.Add(this.label86);
            wizardPage39.Controls.Add(this.label87);
            wizardPage39.Controls.Add(this.button125);
            wizardPage39.Controls.Add(this.button126);
            wizardPage39.Controls.Add(this.button127);
            wizardPage39.Controls.Add(this.notesFeedListGoogleKeep);
            wizardPage39.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage39.Location = new System.Drawing.Point(0, 0);
            wizardPage39.Name = "wizardPage39";
            wizardPage39.Size = new System.Drawing.Size(566, 409);
            wizardPage39.TabIndex = 12;

            label88.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            label88.AutoSize = true;
            label88.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label88.ForeColor = System.Drawing.Color.Red;
            label88.Location = new System.Drawing.Point(15, 351);
            label88.Name = "label88";
            label88.Size = new System.Drawing.Size(388, 13);
            label88.TabIndex = 66;
            label88.Text = "This feature is experimental and subject to changes/removal in future releases.";

            pictureBox22.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            pictureBox22.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox22.Image")));
            pictureBox22.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox22.InitialImage")));
            pictureBox22.Location = new System.Drawing.Point(467, 9);
            pictureBox22.Name = "pictureBox22";
            pictureBox22.Size = new System.Drawing.Size(79, 28);
            pictureBox22.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            pictureBox22.TabIndex = 60;
            pictureBox22.TabStop = false;

            button123.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button123.ForeColor = System.Drawing.SystemColors.ControlText;
            button123.ImageIndex = 0;
            button123.ImageList = this.imageList2;
            button123.Location = new System.Drawing.Point(114, 374);
            button123.Name = "button123";
            button123.Size = new System.Drawing.Size(90, 23);
            button123.TabIndex = 2;
            button123.Text = "Move Down";
            button123.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button123.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button123.UseVisualStyleBackColor = true;
            button123.Click += new System.EventHandler(this.OnMoveItemDown);

            button124.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button124.ForeColor = System.Drawing.SystemColors.ControlText;
            button124.ImageIndex = 1;
            button124.ImageList = this.imageList2;
            button124.Location = new System.Drawing.Point(18, 374);
            button124.Name = "button124";
            button124.Size = new System.Drawing.Size(90, 23);
            button124.TabIndex = 1;
            button124.Text = "Move Up";
            button124.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button124.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button124.UseVisualStyleBackColor = true;
            button124.Click += new System.EventHandler(this.OnMoveItemUp);

            label86.AutoSize = true;
            label86.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label86.ForeColor = System.Drawing.SystemColors.ControlText;
            label86.Location = new System.Drawing.Point(15, 9);
            label86.Name = "label86";
            label86.Size = new System.Drawing.Size(190, 13);
            label86.TabIndex = 63;
            label86.Text = "Googke Keep Sync Configuration";

            label87.AutoSize = true;
            label87.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label87.ForeColor = System.Drawing.SystemColors.ControlText;
            label87.Location = new System.Drawing.Point(15, 31);
            label87.Name = "label87";
            label87.Size = new System.Drawing.Size(418, 13);
            label87.TabIndex = 62;
            label87.Text = "Below is a list of mappings that link your Googke Keep notes Outlook notes togeth" +
    "er.  ";

            button125.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button125.ForeColor = System.Drawing.SystemColors.ControlText;
            button125.ImageIndex = 4;
            button125.ImageList = this.imageList2;
            button125.Location = new System.Drawing.Point(319, 374);
            button125.Name = "button125";
            button125.Size = new System.Drawing.Size(72, 23);
            button125.TabIndex = 3;
            button125.Text = "New";
            button125.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button125.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button125.UseVisualStyleBackColor = true;
            button125.Click += new System.EventHandler(this.OnNewFeed);

            button126.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button126.ForeColor = System.Drawing.SystemColors.ControlText;
            button126.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            button126.ImageIndex = 3;
            button126.ImageList = this.imageList2;
            button126.Location = new System.Drawing.Point(397, 374);
            button126.Name = "button126";
            button126.Size = new System.Drawing.Size(72, 23);
            button126.TabIndex = 4;
            button126.Text = "Edit";
            button126.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button126.UseVisualStyleBackColor = true;
            button126.Click += new System.EventHandler(this.OnEditFeed);

            button127.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button127.ForeColor = System.Drawing.SystemColors.ControlText;
            button127.ImageIndex = 2;
            button127.ImageList = this.imageList2;
            button127.Location = new System.Drawing.Point(475, 374);
            button127.Name = "button127";
            button127.Size = new System.Drawing.Size(72, 23);
            button127.TabIndex = 5;
            button127.Text = "Remove";
            button127.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button127.UseVisualStyleBackColor = true;
            button127.Click += new System.EventHandler(this.OnRemoveFeed);

            notesFeedListGoogleKeep.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            notesFeedListGoogleKeep.CheckBoxes = true;
            notesFeedListGoogleKeep.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader91,
            this.columnHeader92,
            this.columnHeader93,
            this.columnHeader94});
            notesFeedListGoogleKeep.FullRowSelect = true;
            notesFeedListGoogleKeep.HideSelection = false;
            notesFeedListGoogleKeep.Location = new System.Drawing.Point(18, 55);
            notesFeedListGoogleKeep.MultiSelect = false;
            notesFeedListGoogleKeep.Name = "notesFeedListGoogleKeep";
            notesFeedListGoogleKeep.Size = new System.Drawing.Size(528, 292);
            notesFeedListGoogleKeep.TabIndex = 0;
            notesFeedListGoogleKeep.UseCompatibleStateImageBehavior = false;
            notesFeedListGoogleKeep.View = System.Windows.Forms.View.Details;
            notesFeedListGoogleKeep.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnListItemChecked);

            this.columnHeader91.Text = "Use";
            this.columnHeader91.Width = 61;

            this.columnHeader92.Text = "Outlook Folder";
            this.columnHeader92.Width = 207;

            this.columnHeader93.Text = "Google Keep Account";
            this.columnHeader93.Width = 275;

            this.columnHeader94.Text = "Mapping Description";
            this.columnHeader94.Width = 300;

            // wizardPage36

            wizardPage36.Controls.Add(this.wizardPage37);
            wizardPage36.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage36.Location = new System.Drawing.Point(0, 0);
            wizardPage36.Name = "wizardPage36";
            wizardPage36.Size = new System.Drawing.Size(566, 409);
            wizardPage36.TabIndex = 30;

            // wizardPage37

            wizardPage37.Controls.Add(this.pictureBox21);
            wizardPage37.Controls.Add(this.button118);
            wizardPage37.Controls.Add(this.button119);
            wizardPage37.Controls.Add(this.label84);
            wizardPage37.Controls.Add(this.label85);
            wizardPage37.Controls.Add(this.button120);
            wizardPage37.Controls.Add(this.button121);
            wizardPage37.Controls.Add(this.button122);
            wizardPage37.Controls.Add(this.taskFeedListTodoist);
            wizardPage37.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage37.Location = new System.Drawing.Point(0, 0);
            wizardPage37.Name = "wizardPage37";
            wizardPage37.Size = new System.Drawing.Size(566, 409);
            wizardPage37.TabIndex = 0;

            pictureBox21.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            pictureBox21.ErrorImage = ((System.Drawing.Image)(resources.GetObject("pictureBox21.ErrorImage")));
            pictureBox21.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox21.Image")));
            pictureBox21.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox21.InitialImage")));
            pictureBox21.Location = new System.Drawing.Point(450, 9);
            pictureBox21.Name = "pictureBox21";
            pictureBox21.Size = new System.Drawing.Size(96, 27);
            pictureBox21.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            pictureBox21.TabIndex = 59;
            pictureBox21.TabStop = false;

            button118.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button118.ForeColor = System.Drawing.SystemColors.ControlText;
            button118.ImageIndex = 0;
            button118.ImageList = this.imageList2;
            button118.Location = new System.Drawing.Point(114, 373);
            button118.Name = "button118";
            button118.Size = new System.Drawing.Size(90, 23);
            button118.TabIndex = 2;
            button118.Text = "Move Down";
            button118.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button118.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button118.UseVisualStyleBackColor = true;
            button118.Click += new System.EventHandler(this.OnMoveItemDown);

            button119.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button119.ForeColor = System.Drawing.SystemColors.ControlText;
            button119.ImageIndex = 1;
            button119.ImageList = this.imageList2;
            button119.Location = new System.Drawing.Point(18, 373);
            button119.Name = "button119";
            button119.Size = new System.Drawing.Size(90, 23);
            button119.TabIndex = 1;
            button119.Text = "Move Up";
            button119.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button119.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button119.UseVisualStyleBackColor = true;
            button119.Click += new System.EventHandler(this.OnMoveItemUp);

            label84.AutoSize = true;
            label84.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label84.ForeColor = System.Drawing.SystemColors.ControlText;
            label84.Location = new System.Drawing.Point(15, 9);
            label84.Name = "label84";
            label84.Size = new System.Drawing.Size(188, 13);
            label84.TabIndex = 55;
            label84.Text = "Todoist Task Sync Configuration";

            label85.AutoSize = true;
            label85.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label85.ForeColor = System.Drawing.SystemColors.ControlText;
            label85.Location = new System.Drawing.Point(15, 31);
            label85.Name = "label85";
            label85.Size = new System.Drawing.Size(379, 13);
            label85.TabIndex = 54;
            label85.Text = "Below is a list of mappings that link your Todoist and Outlook tasks together.  ";

            button120.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button120.ForeColor = System.Drawing.SystemColors.ControlText;
            button120.ImageIndex = 4;
            button120.ImageList = this.imageList2;
            button120.Location = new System.Drawing.Point(319, 373);
            button120.Name = "button120";
            button120.Size = new System.Drawing.Size(72, 23);
            button120.TabIndex = 3;
            button120.Text = "New";
            button120.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button120.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button120.UseVisualStyleBackColor = true;
            button120.Click += new System.EventHandler(this.OnNewFeed);

            button121.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button121.ForeColor = System.Drawing.SystemColors.ControlText;
            button121.ImageIndex = 3;
            button121.ImageList = this.imageList2;
            button121.Location = new System.Drawing.Point(397, 373);
            button121.Name = "button121";
            button121.Size = new System.Drawing.Size(72, 23);
            button121.TabIndex = 5;
            button121.Text = "Edit";
            button121.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button121.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button121.UseVisualStyleBackColor = true;
            button121.Click += new System.EventHandler(this.OnEditFeed);

            button122.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button122.ForeColor = System.Drawing.SystemColors.ControlText;
            button122.ImageIndex = 2;
            button122.ImageList = this.imageList2;
            button122.Location = new System.Drawing.Point(475, 373);
            button122.Name = "button122";
            button122.Size = new System.Drawing.Size(72, 23);
            button122.TabIndex = 6;
            button122.Text = "Remove";
            button122.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button122.UseVisualStyleBackColor = true;
            button122.Click += new System.EventHandler(this.OnRemoveFeed);

            taskFeedListTodoist.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            taskFeedListTodoist.CheckBoxes = true;
            taskFeedListTodoist.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader87,
            this.columnHeader88,
            this.columnHeader89,
            this.columnHeader90});
            taskFeedListTodoist.FullRowSelect = true;
            taskFeedListTodoist.HideSelection = false;
            taskFeedListTodoist.Location = new System.Drawing.Point(18, 55);
            taskFeedListTodoist.MultiSelect = false;
            taskFeedListTodoist.Name = "taskFeedListTodoist";
            taskFeedListTodoist.Size = new System.Drawing.Size(528, 312);
            taskFeedListTodoist.TabIndex = 4;
            taskFeedListTodoist.UseCompatibleStateImageBehavior = false;
            taskFeedListTodoist.View = System.Windows.Forms.View.Details;
            taskFeedListTodoist.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnListItemChecked);

            this.columnHeader87.Text = "Use";

            this.columnHeader88.Text = "Outlook Folder";
            this.columnHeader88.Width = 170;

            this.columnHeader89.Text = "Todoist Task List";
            this.columnHeader89.Width = 275;

            this.columnHeader90.Text = "Mapping Description";
            this.columnHeader90.Width = 300;

            // wizardPage34

            wizardPage34.Controls.Add(this.wizardPage35);
            wizardPage34.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage34.Location = new System.Drawing.Point(0, 0);
            wizardPage34.Name = "wizardPage34";
            wizardPage34.Size = new System.Drawing.Size(566, 409);
            wizardPage34.TabIndex = 29;

            // wizardPage35

            wizardPage35.Controls.Add(this.button112);
            wizardPage35.Controls.Add(this.button113);
            wizardPage35.Controls.Add(this.label81);
            wizardPage35.Controls.Add(this.label82);
            wizardPage35.Controls.Add(this.button114);
            wizardPage35.Controls.Add(this.button115);
            wizardPage35.Controls.Add(this.button116);
            wizardPage35.Controls.Add(this.taskFeedListDav);
            wizardPage35.Dock = System.Windows.Forms.DockStyle.Fill;
            wizardPage35.Location = new System.Drawing.Point(0, 0);
            wizardPage35.Name = "wizardPage35";
            wizardPage35.Size = new System.Drawing.Size(566, 409);
            wizardPage35.TabIndex = 3;

            button112.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button112.ForeColor = System.Drawing.SystemColors.ControlText;
            button112.ImageIndex = 0;
            button112.ImageList = this.imageList2;
            button112.Location = new System.Drawing.Point(114, 373);
            button112.Name = "button112";
            button112.Size = new System.Drawing.Size(90, 23);
            button112.TabIndex = 2;
            button112.Text = "Move Down";
            button112.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button112.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button112.UseVisualStyleBackColor = true;
            button112.Click += new System.EventHandler(this.OnMoveItemDown);

            button113.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            button113.ForeColor = System.Drawing.SystemColors.ControlText;
            button113.ImageIndex = 1;
            button113.ImageList = this.imageList2;
            button113.Location = new System.Drawing.Point(18, 373);
            button113.Name = "button113";
            button113.Size = new System.Drawing.Size(90, 23);
            button113.TabIndex = 1;
            button113.Text = "Move Up";
            button113.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button113.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button113.UseVisualStyleBackColor = true;
            button113.Click += new System.EventHandler(this.OnMoveItemUp);

            label81.AutoSize = true;
            label81.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label81.ForeColor = System.Drawing.SystemColors.ControlText;
            label81.Location = new System.Drawing.Point(15, 9);
            label81.Name = "label81";
            label81.Size = new System.Drawing.Size(236, 13);
            label81.TabIndex = 47;
            label81.Text = "[VTODO] Task CalDav Sync Configuration";

            label82.AutoSize = true;
            label82.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
            label82.ForeColor = System.Drawing.SystemColors.ControlText;
            label82.Location = new System.Drawing.Point(15, 31);
            label82.Name = "label82";
            label82.Size = new System.Drawing.Size(463, 13);
            label82.TabIndex = 14;
            label82.Text = "Below is a list of mappings that link your CalDav/ToDo Server and Outlook calenda" +
    "rs together.  ";

            button114.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button114.ForeColor = System.Drawing.SystemColors.ControlText;
            button114.ImageIndex = 4;
            button114.ImageList = this.imageList2;
            button114.Location = new System.Drawing.Point(318, 373);
            button114.Name = "button114";
            button114.Size = new System.Drawing.Size(72, 23);
            button114.TabIndex = 3;
            button114.Text = "New";
            button114.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button114.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button114.UseVisualStyleBackColor = true;
            button114.Click += new System.EventHandler(this.OnNewFeed);

            button115.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button115.ForeColor = System.Drawing.SystemColors.ControlText;
            button115.ImageIndex = 3;
            button115.ImageList = this.imageList2;
            button115.Location = new System.Drawing.Point(396, 373);
            button115.Name = "button115";
            button115.Size = new System.Drawing.Size(72, 23);
            button115.TabIndex = 4;
            button115.Text = "Edit";
            button115.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            button115.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button115.UseVisualStyleBackColor = true;
            button115.Click += new System.EventHandler(this.OnEditFeed);

            button116.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            button116.ForeColor = System.Drawing.SystemColors.ControlText;
            button116.ImageIndex = 2;
            button116.ImageList = this.imageList2;
            button116.Location = new System.Drawing.Point(474, 373);
            button116.Name = "button116";
            button116.Size = new System.Drawing.Size(72, 23);
            button116.TabIndex = 5;
            button116.Text = "Remove";
            button116.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            button116.UseVisualStyleBackColor = true;
            button116.Click += new System.EventHandler(this.OnRemoveFeed);

            taskFeedListDav.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            taskFeedListDav.CheckBoxes = true;
            taskFeedListDav.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader83,
            this.columnHeader84,
            this.columnHeader85,
            this.columnHeader86});
            taskFeedListDav.FullRowSelect = true;
            taskFeedListDav.HideSelection = false;
            taskFeedListDav.Location = new System.Drawing.Point(18, 55);
            taskFeedListDav.MultiSelect = false;
            taskFeedListDav.Name = "taskFeedListDav";
            taskFeedListDav.Size = new System.Drawing.Size(528, 312);
            taskFeedListDav.TabIndex = 0;
            taskFeedListDav.UseCompatibleStateImageBehavior = false;
            taskFeedListDav.View = System.Windows.Forms.View.Details;
            taskFeedListDav.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnListItemChecked);

            this.columnHeader83.Text = "Use";
        }
    }
}
