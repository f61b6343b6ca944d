namespace torralia.core
{
    public partial class frmSettingsEx
    {
        private void InitializeComponentPart2()
        {
            global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(frmSettingsEx));
            expando2.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem5.BackColor = System.Drawing.Color.Transparent;
            this.taskItem5.CustomSettings.Margin = null;
            this.taskItem5.Image = ((System.Drawing.Image)(resources.GetObject("taskItem5.Image")));
            this.taskItem5.ImageIndex = 4;
            this.taskItem5.ImageList = this.imageList3;
            this.taskItem5.Location = new System.Drawing.Point(12, 35);
            this.taskItem5.Name = "taskItem5";
            this.taskItem5.Size = new System.Drawing.Size(157, 16);
            this.taskItem5.TabIndex = 4;
            this.taskItem5.Text = "Notes Sync";
            this.taskItem5.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem5.UseVisualStyleBackColor = false;
            this.taskItem5.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem6.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem6.BackColor = System.Drawing.Color.Transparent;
            this.taskItem6.CustomSettings.Margin = null;
            this.taskItem6.Image = ((System.Drawing.Image)(resources.GetObject("taskItem6.Image")));
            this.taskItem6.ImageIndex = 1;
            this.taskItem6.ImageList = this.imageList3;
            this.taskItem6.Location = new System.Drawing.Point(12, 55);
            this.taskItem6.Name = "taskItem6";
            this.taskItem6.Size = new System.Drawing.Size(157, 16);
            this.taskItem6.TabIndex = 5;
            this.taskItem6.Text = "Task Sync";
            this.taskItem6.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem6.UseVisualStyleBackColor = false;
            this.taskItem6.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando9.AutoLayout = true;
            this.expando9.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando9.Collapsed = true;
            this.expando9.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando9.ExpandedHeight = 62;
            this.expando9.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando9.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem25});
            this.expando9.Location = new System.Drawing.Point(12, 123);
            this.expando9.Name = "expando9";
            this.expando9.Size = new System.Drawing.Size(183, 25);
            this.expando9.TabIndex = 8;
            this.expando9.Text = "Microsoft ToDo Sync";
            this.expando9.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem25.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem25.BackColor = System.Drawing.Color.Transparent;
            this.taskItem25.CustomSettings.Margin = null;
            this.taskItem25.Image = ((System.Drawing.Image)(resources.GetObject("taskItem25.Image")));
            this.taskItem25.ImageIndex = 1;
            this.taskItem25.ImageList = this.imageList3;
            this.taskItem25.Location = new System.Drawing.Point(12, 35);
            this.taskItem25.Name = "taskItem25";
            this.taskItem25.Size = new System.Drawing.Size(157, 16);
            this.taskItem25.TabIndex = 5;
            this.taskItem25.Text = "Task Sync";
            this.taskItem25.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem25.UseVisualStyleBackColor = false;
            this.taskItem25.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando11.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando11.AutoLayout = true;
            this.expando11.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando11.Collapsed = true;
            this.expando11.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando11.CustomHeaderSettings.NormalTitleColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.expando11.CustomHeaderSettings.TitleFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.expando11.CustomSettings.NormalBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando11.CustomSettings.SpecialBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando11.ExpandedHeight = 62;
            this.expando11.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando11.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem27});
            this.expando11.Location = new System.Drawing.Point(12, 160);
            this.expando11.Name = "expando11";
            this.expando11.Size = new System.Drawing.Size(183, 25);
            this.expando11.TabIndex = 12;
            this.expando11.Text = "Todoist Sync";
            this.expando11.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem27.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem27.BackColor = System.Drawing.Color.Transparent;
            this.taskItem27.CustomSettings.Margin = null;
            this.taskItem27.Image = ((System.Drawing.Image)(resources.GetObject("taskItem27.Image")));
            this.taskItem27.ImageIndex = 1;
            this.taskItem27.ImageList = this.imageList3;
            this.taskItem27.Location = new System.Drawing.Point(12, 35);
            this.taskItem27.Name = "taskItem27";
            this.taskItem27.Size = new System.Drawing.Size(157, 16);
            this.taskItem27.TabIndex = 0;
            this.taskItem27.Text = "Task Sync";
            this.taskItem27.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem27.UseVisualStyleBackColor = false;
            this.taskItem27.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando8.AutoLayout = true;
            this.expando8.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando8.Collapsed = true;
            this.expando8.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando8.CustomHeaderSettings.NormalTitleColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.expando8.CustomHeaderSettings.TitleFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.expando8.CustomSettings.NormalBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando8.CustomSettings.SpecialBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando8.ExpandedHeight = 102;
            this.expando8.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando8.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem18,
            this.taskItem19,
            this.taskItem20});
            this.expando8.Location = new System.Drawing.Point(12, 197);
            this.expando8.Name = "expando8";
            this.expando8.Size = new System.Drawing.Size(183, 25);
            this.expando8.TabIndex = 7;
            this.expando8.Text = "Informant Sync";
            this.expando8.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem18.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem18.BackColor = System.Drawing.Color.Transparent;
            this.taskItem18.CustomSettings.Margin = null;
            this.taskItem18.Image = ((System.Drawing.Image)(resources.GetObject("taskItem18.Image")));
            this.taskItem18.ImageIndex = 4;
            this.taskItem18.ImageList = this.imageList3;
            this.taskItem18.Location = new System.Drawing.Point(12, 35);
            this.taskItem18.Name = "taskItem18";
            this.taskItem18.Size = new System.Drawing.Size(157, 16);
            this.taskItem18.TabIndex = 6;
            this.taskItem18.Text = "Notes Sync";
            this.taskItem18.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem18.UseVisualStyleBackColor = false;
            this.taskItem18.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem19.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem19.BackColor = System.Drawing.Color.Transparent;
            this.taskItem19.CustomSettings.Margin = null;
            this.taskItem19.Image = ((System.Drawing.Image)(resources.GetObject("taskItem19.Image")));
            this.taskItem19.ImageIndex = 1;
            this.taskItem19.ImageList = this.imageList3;
            this.taskItem19.Location = new System.Drawing.Point(12, 55);
            this.taskItem19.Name = "taskItem19";
            this.taskItem19.Size = new System.Drawing.Size(157, 16);
            this.taskItem19.TabIndex = 7;
            this.taskItem19.Text = "Task Sync";
            this.taskItem19.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem19.UseVisualStyleBackColor = false;
            this.taskItem19.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem20.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem20.BackColor = System.Drawing.Color.Transparent;
            this.taskItem20.CustomSettings.Margin = null;
            this.taskItem20.Image = ((System.Drawing.Image)(resources.GetObject("taskItem20.Image")));
            this.taskItem20.ImageIndex = 0;
            this.taskItem20.ImageList = this.imageList3;
            this.taskItem20.Location = new System.Drawing.Point(12, 75);
            this.taskItem20.Name = "taskItem20";
            this.taskItem20.Size = new System.Drawing.Size(157, 16);
            this.taskItem20.TabIndex = 8;
            this.taskItem20.Text = "Calendar Sync";
            this.taskItem20.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem20.UseVisualStyleBackColor = false;
            this.taskItem20.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando3.AutoLayout = true;
            this.expando3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando3.Collapsed = true;
            this.expando3.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando3.CustomHeaderSettings.NormalTitleColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.expando3.CustomHeaderSettings.TitleFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.expando3.CustomSettings.NormalBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando3.CustomSettings.SpecialBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando3.ExpandedHeight = 82;
            this.expando3.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando3.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem7,
            this.taskItem16});
            this.expando3.Location = new System.Drawing.Point(12, 234);
            this.expando3.Name = "expando3";
            this.expando3.Size = new System.Drawing.Size(183, 25);
            this.expando3.TabIndex = 2;
            this.expando3.Text = "Evernote Sync";
            this.expando3.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem7.BackColor = System.Drawing.Color.Transparent;
            this.taskItem7.CustomSettings.Margin = null;
            this.taskItem7.Image = ((System.Drawing.Image)(resources.GetObject("taskItem7.Image")));
            this.taskItem7.ImageIndex = 4;
            this.taskItem7.ImageList = this.imageList3;
            this.taskItem7.Location = new System.Drawing.Point(12, 35);
            this.taskItem7.Name = "taskItem7";
            this.taskItem7.Size = new System.Drawing.Size(157, 16);
            this.taskItem7.TabIndex = 3;
            this.taskItem7.Text = "Notes Sync";
            this.taskItem7.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem7.UseVisualStyleBackColor = false;
            this.taskItem7.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem16.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem16.BackColor = System.Drawing.Color.Transparent;
            this.taskItem16.CustomSettings.Margin = null;
            this.taskItem16.Image = ((System.Drawing.Image)(resources.GetObject("taskItem16.Image")));
            this.taskItem16.ImageIndex = 1;
            this.taskItem16.ImageList = this.imageList3;
            this.taskItem16.Location = new System.Drawing.Point(12, 55);
            this.taskItem16.Name = "taskItem16";
            this.taskItem16.Size = new System.Drawing.Size(157, 16);
            this.taskItem16.TabIndex = 8;
            this.taskItem16.Text = "Task Sync";
            this.taskItem16.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem16.UseVisualStyleBackColor = false;
            this.taskItem16.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando5.AutoLayout = true;
            this.expando5.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando5.Collapsed = true;
            this.expando5.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando5.CustomHeaderSettings.NormalTitleColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.expando5.CustomSettings.NormalBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando5.CustomSettings.SpecialBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando5.ExpandedHeight = 62;
            this.expando5.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando5.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem2});
            this.expando5.Location = new System.Drawing.Point(12, 271);
            this.expando5.Name = "expando5";
            this.expando5.Size = new System.Drawing.Size(183, 25);
            this.expando5.TabIndex = 13;
            this.expando5.Text = "SimpleNote";
            this.expando5.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem2.BackColor = System.Drawing.Color.Transparent;
            this.taskItem2.Image = torralia.core.Properties.Resources.notebook;
            this.taskItem2.Location = new System.Drawing.Point(12, 35);
            this.taskItem2.Name = "taskItem2";
            this.taskItem2.Size = new System.Drawing.Size(157, 16);
            this.taskItem2.TabIndex = 0;
            this.taskItem2.Text = "Notes Sync";
            this.taskItem2.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem2.UseVisualStyleBackColor = false;
            this.taskItem2.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando4.AutoLayout = true;
            this.expando4.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando4.Collapsed = true;
            this.expando4.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando4.CustomHeaderSettings.NormalTitleColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.expando4.CustomHeaderSettings.TitleFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.expando4.CustomSettings.NormalBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando4.CustomSettings.SpecialBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando4.ExpandedHeight = 62;
            this.expando4.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando4.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem8});
            this.expando4.Location = new System.Drawing.Point(12, 308);
            this.expando4.Name = "expando4";
            this.expando4.Size = new System.Drawing.Size(183, 25);
            this.expando4.TabIndex = 3;
            this.expando4.Text = "Dropbox Sync";
            this.expando4.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem8.BackColor = System.Drawing.Color.Transparent;
            this.taskItem8.CustomSettings.Margin = null;
            this.taskItem8.Image = ((System.Drawing.Image)(resources.GetObject("taskItem8.Image")));
            this.taskItem8.ImageIndex = 4;
            this.taskItem8.ImageList = this.imageList3;
            this.taskItem8.Location = new System.Drawing.Point(12, 35);
            this.taskItem8.Name = "taskItem8";
            this.taskItem8.Size = new System.Drawing.Size(157, 16);
            this.taskItem8.TabIndex = 5;
            this.taskItem8.Text = "Notes Sync";
            this.taskItem8.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem8.UseVisualStyleBackColor = false;
            this.taskItem8.Click += new System.EventHandler(this.OnClickTaskItem);

            this.expando7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.expando7.AutoLayout = true;
            this.expando7.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.expando7.CustomHeaderSettings.NormalBackColor = System.Drawing.SystemColors.ActiveBorder;
            this.expando7.CustomHeaderSettings.NormalTitleColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.expando7.CustomHeaderSettings.TitleFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.expando7.CustomSettings.NormalBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando7.CustomSettings.SpecialBorderColor = System.Drawing.SystemColors.ControlLight;
            this.expando7.ExpandedHeight = 162;
            this.expando7.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.expando7.Items.AddRange(new System.Windows.Forms.Control[] {
            this.taskItem12,
            this.taskItem21,
            this.taskItem14,
            this.taskItem13,
            this.taskItem15,
            this.taskItem17});
            this.expando7.Location = new System.Drawing.Point(12, 345);
            this.expando7.Name = "expando7";
            this.expando7.Size = new System.Drawing.Size(183, 162);
            this.expando7.TabIndex = 9;
            this.expando7.Text = "Application Settings";
            this.expando7.StateChanged += new XPExplorerBar.ExpandoEventHandler(this.OnExpandoChanged);

            this.taskItem12.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem12.BackColor = System.Drawing.Color.Transparent;
            this.taskItem12.CustomSettings.Margin = null;
            this.taskItem12.Image = ((System.Drawing.Image)(resources.GetObject("taskItem12.Image")));
            this.taskItem12.ImageIndex = 6;
            this.taskItem12.ImageList = this.imageList3;
            this.taskItem12.Location = new System.Drawing.Point(12, 35);
            this.taskItem12.Name = "taskItem12";
            this.taskItem12.Size = new System.Drawing.Size(157, 16);
            this.taskItem12.TabIndex = 6;
            this.taskItem12.Text = "Sync Options";
            this.taskItem12.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem12.UseVisualStyleBackColor = false;
            this.taskItem12.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem21.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem21.BackColor = System.Drawing.Color.Transparent;
            this.taskItem21.CustomSettings.Margin = null;
            this.taskItem21.Image = ((System.Drawing.Image)(resources.GetObject("taskItem21.Image")));
            this.taskItem21.ImageIndex = 6;
            this.taskItem21.ImageList = this.imageList3;
            this.taskItem21.Location = new System.Drawing.Point(12, 55);
            this.taskItem21.Name = "taskItem21";
            this.taskItem21.Size = new System.Drawing.Size(157, 16);
            this.taskItem21.TabIndex = 12;
            this.taskItem21.Text = "Sync Defaults";
            this.taskItem21.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem21.UseVisualStyleBackColor = false;
            this.taskItem21.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem14.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem14.BackColor = System.Drawing.Color.Transparent;
            this.taskItem14.CustomSettings.Margin = null;
            this.taskItem14.Image = ((System.Drawing.Image)(resources.GetObject("taskItem14.Image")));
            this.taskItem14.ImageIndex = 6;
            this.taskItem14.ImageList = this.imageList3;
            this.taskItem14.Location = new System.Drawing.Point(12, 75);
            this.taskItem14.Name = "taskItem14";
            this.taskItem14.Size = new System.Drawing.Size(157, 16);
            this.taskItem14.TabIndex = 8;
            this.taskItem14.Text = "General";
            this.taskItem14.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem14.UseVisualStyleBackColor = false;
            this.taskItem14.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem13.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem13.BackColor = System.Drawing.Color.Transparent;
            this.taskItem13.CustomSettings.Margin = null;
            this.taskItem13.Image = ((System.Drawing.Image)(resources.GetObject("taskItem13.Image")));
            this.taskItem13.ImageIndex = 3;
            this.taskItem13.ImageList = this.imageList3;
            this.taskItem13.Location = new System.Drawing.Point(12, 95);
            this.taskItem13.Name = "taskItem13";
            this.taskItem13.Size = new System.Drawing.Size(157, 16);
            this.taskItem13.TabIndex = 7;
            this.taskItem13.Text = "Connection";
            this.taskItem13.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem13.UseVisualStyleBackColor = false;
            this.taskItem13.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem15.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem15.BackColor = System.Drawing.Color.Transparent;
            this.taskItem15.CustomSettings.Margin = null;
            this.taskItem15.Image = ((System.Drawing.Image)(resources.GetObject("taskItem15.Image")));
            this.taskItem15.ImageIndex = 5;
            this.taskItem15.ImageList = this.imageList3;
            this.taskItem15.Location = new System.Drawing.Point(12, 115);
            this.taskItem15.Name = "taskItem15";
            this.taskItem15.Size = new System.Drawing.Size(157, 16);
            this.taskItem15.TabIndex = 9;
            this.taskItem15.Text = "Register";
            this.taskItem15.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem15.UseVisualStyleBackColor = false;
            this.taskItem15.Click += new System.EventHandler(this.OnClickTaskItem);

            this.taskItem17.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.taskItem17.BackColor = System.Drawing.Color.Transparent;
            this.taskItem17.CustomSettings.Margin = null;
            this.taskItem17.Image = ((System.Drawing.Image)(resources.GetObject("taskItem17.Image")));
            this.taskItem17.ImageIndex = 7;
            this.taskItem17.ImageList = this.imageList3;
            this.taskItem17.Location = new System.Drawing.Point(12, 135);
            this.taskItem17.Name = "taskItem17";
            this.taskItem17.Size = new System.Drawing.Size(157, 16);
            this.taskItem17.TabIndex = 11;
            this.taskItem17.Text = "About";
            this.taskItem17.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.taskItem17.UseVisualStyleBackColor = false;
            this.taskItem17.Click += new System.EventHandler(this.OnClickTaskItem);

            this.wizard1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.wizard1.AutoSize = true;
            this.wizard1.BackColor = System.Drawing.SystemColors.Window;
            this.wizard1.ButtonDivider = false;
            this.wizard1.Controls.Add(this.wizardPage11);
            this.wizard1.Controls.Add(this.wizardPage12);
            this.wizard1.Controls.Add(this.wizardPage25);
            this.wizard1.Controls.Add(this.wizardPage10);
            this.wizard1.Controls.Add(this.wizardPage27);
            this.wizard1.Controls.Add(this.wizardPage7);
            this.wizard1.Controls.Add(this.wizardPage19);
            this.wizard1.Controls.Add(this.wizardPage4);
            this.wizard1.Controls.Add(this.wizardPage5);
            this.wizard1.Controls.Add(this.wizardPage2);
            this.wizard1.Controls.Add(this.wizardPage3);
            this.wizard1.Controls.Add(this.wizardPage24);
            this.wizard1.Controls.Add(this.wizardPage8);
            this.wizard1.Controls.Add(this.wizardPage38);
            this.wizard1.Controls.Add(this.wizardPage36);
            this.wizard1.Controls.Add(this.wizardPage34);
            this.wizard1.Controls.Add(this.wizardPage31);
            this.wizard1.Controls.Add(this.wizardPage30);
            this.wizard1.Controls.Add(this.wizardPage28);
            this.wizard1.Controls.Add(this.wizardPage23);
            this.wizard1.Controls.Add(this.wizardPage22);
            this.wizard1.Controls.Add(this.wizardPage21);
            this.wizard1.Controls.Add(this.wizardPage1);
            this.wizard1.Controls.Add(this.wizardPage16);
            this.wizard1.Controls.Add(this.wizardPage6);
            this.wizard1.Controls.Add(this.wizardPage15);
            this.wizard1.Controls.Add(this.wizardPage14);
            this.wizard1.CustomButtonLabel = "";
            this.wizard1.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.wizard1.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.wizard1.Location = new System.Drawing.Point(225, 14);
            this.wizard1.Name = "wizard1";
            this.wizard1.PageIndex = 10;
            this.wizard1.Pages.AddRange(new torralia.core.Windows.Controls.WizardPage[] {
            this.wizardPage24,
            this.wizardPage3,
            this.wizardPage2,
            this.wizardPage5,
            this.wizardPage4,
            this.wizardPage19,
            this.wizardPage7,
            this.wizardPage27,
            this.wizardPage10,
            this.wizardPage25,
            this.wizardPage11,
            this.wizardPage12,
            this.wizardPage14,
            this.wizardPage15,
            this.wizardPage6,
            this.wizardPage16,
            this.wizardPage1,
            this.wizardPage21,
            this.wizardPage22,
            this.wizardPage23,
            this.wizardPage28,
            this.wizardPage30,
            this.wizardPage31,
            this.wizardPage34,
            this.wizardPage36,
            this.wizardPage38,
            this.wizardPage8});
            this.wizard1.Size = new System.Drawing.Size(587, 511);
            this.wizard1.TabIndex = 6;
            this.wizard1.WizardProcessing = false;

            this.wizardPage11.AutoScroll = true;
            this.wizardPage11.Controls.Add(this.cbDisableCertificateValidation);
            this.wizardPage11.Controls.Add(this.cbEnableExperimental);
            this.wizardPage11.Controls.Add(this.button128);
            this.wizardPage11.Controls.Add(this.cbLogLevel);
            this.wizardPage11.Controls.Add(this.maxLogSize);
            this.wizardPage11.Controls.Add(this.label83);
            this.wizardPage11.Controls.Add(this.button117);
            this.wizardPage11.Controls.Add(this.label75);
            this.wizardPage11.Controls.Add(this.button96);
            this.wizardPage11.Controls.Add(this.label71);
            this.wizardPage11.Controls.Add(this.button90);
            this.wizardPage11.Controls.Add(this.cbSyncWhenOffline);
            this.wizardPage11.Controls.Add(this.cbAutoStart);
            this.wizardPage11.Controls.Add(this.label45);
            this.wizardPage11.Controls.Add(this.appDataPath);
            this.wizardPage11.Controls.Add(this.useCustomAppDataPath);
            this.wizardPage11.Controls.Add(this.numErrorTimeout);
            this.wizardPage11.Controls.Add(this.cbEnablErrorTimeout);
            this.wizardPage11.Controls.Add(this.cbxCheckForBetaUpdates);
            this.wizardPage11.Controls.Add(this.cbEnableLogging);
            this.wizardPage11.Controls.Add(this.label43);
            this.wizardPage11.Controls.Add(this.label38);
            this.wizardPage11.Controls.Add(this.cbxCheckForUpdates);
            this.wizardPage11.Controls.Add(this.cbShutdownAssist);
            this.wizardPage11.Controls.Add(this.label34);
            this.wizardPage11.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardPage11.Location = new System.Drawing.Point(0, 0);
            this.wizardPage11.Name = "wizardPage11";
            this.wizardPage11.Size = new System.Drawing.Size(587, 443);
            this.wizardPage11.TabIndex = 11;
            this.wizardPage11.Paint += new System.Windows.Forms.PaintEventHandler(this.wizardPage11_Paint);

            this.cbDisableCertificateValidation.AutoSize = true;
            this.cbDisableCertificateValidation.BackColor = System.Drawing.Color.Transparent;
            this.cbDisableCertificateValidation.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.cbDisableCertificateValidation.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbDisableCertificateValidation.Location = new System.Drawing.Point(17, 138);
            this.cbDisableCertificateValidation.Name = "cbDisableCertificateValidation";
            this.cbDisableCertificateValidation.Size = new System.Drawing.Size(283, 17);
            this.cbDisableCertificateValidation.TabIndex = 146;
            this.cbDisableCertificateValidation.Text = "Disable SSL Certificate Validation (Not Recommended)";
            this.cbDisableCertificateValidation.UseVisualStyleBackColor = false;

            this.cbEnableExperimental.AutoSize = true;
            this.cbEnableExperimental.BackColor = System.Drawing.Color.Transparent;
            this.cbEnableExperimental.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.cbEnableExperimental.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbEnableExperimental.Location = new System.Drawing.Point(17, 115);
            this.cbEnableExperimental.Name = "cbEnableExperimental";
            this.cbEnableExperimental.Size = new System.Drawing.Size(171, 17);
            this.cbEnableExperimental.TabIndex = 82;
            this.cbEnableExperimental.Text = "Enable experimental features.";
            this.cbEnableExperimental.UseVisualStyleBackColor = false;
            this.cbEnableExperimental.CheckedChanged += new System.EventHandler(this.OnCheckExperimental);

            this.button128.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button128.Location = new System.Drawing.Point(487, 323);
            this.button128.Name = "button128";
            this.button128.Size = new System.Drawing.Size(27, 23);
            this.button128.TabIndex = 145;
            this.button128.Text = "...";
            this.button128.UseVisualStyleBackColor = true;
            this.button128.Click += new System.EventHandler(this.OnSelectConfigPath);

            this.cbLogLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLogLevel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbLogLevel.FormattingEnabled = true;
            this.cbLogLevel.Location = new System.Drawing.Point(306, 255);
            this.cbLogLevel.Name = "cbLogLevel";
            this.cbLogLevel.Size = new System.Drawing.Size(84, 21);
            this.cbLogLevel.TabIndex = 10;

            this.maxLogSize.AutoSize = true;
            this.maxLogSize.ForeColor = System.Drawing.SystemColors.ControlText;
            this.maxLogSize.Location = new System.Drawing.Point(155, 255);
            this.maxLogSize.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.maxLogSize.Name = "maxLogSize";
            this.maxLogSize.Size = new System.Drawing.Size(80, 21);
            this.maxLogSize.TabIndex = 9;
            this.maxLogSize.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});

            this.label83.AutoSize = true;
            this.label83.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label83.Location = new System.Drawing.Point(244, 258);
            this.label83.Name = "label83";
            this.label83.Size = new System.Drawing.Size(56, 13);
            this.label83.TabIndex = 144;
            this.label83.Text = "Log Level:";
            this.label83.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.button117.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button117.Location = new System.Drawing.Point(299, 375);
            this.button117.Name = "button117";
            this.button117.Size = new System.Drawing.Size(136, 23);
            this.button117.TabIndex = 15;
            this.button117.Text = "Reset Settings";
            this.button117.UseVisualStyleBackColor = true;
            this.button117.Click += new System.EventHandler(this.OnResetSettings);

            this.label75.AutoSize = true;
            this.label75.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label75.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label75.Location = new System.Drawing.Point(14, 354);
            this.label75.Name = "label75";
            this.label75.Size = new System.Drawing.Size(129, 13);
            this.label75.TabIndex = 141;
            this.label75.Text = "Repair / Maintenance";

            this.button96.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button96.Location = new System.Drawing.Point(157, 375);
            this.button96.Name = "button96";
            this.button96.Size = new System.Drawing.Size(136, 23);
            this.button96.TabIndex = 14;
            this.button96.Text = "Repair Outlook Add-in";
            this.button96.UseVisualStyleBackColor = true;
            this.button96.Click += new System.EventHandler(this.OnRepairAddin);

            this.label71.AutoSize = true;
            this.label71.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label71.Location = new System.Drawing.Point(14, 383);
            this.label71.Name = "label71";
            this.label71.Size = new System.Drawing.Size(0, 13);
            this.label71.TabIndex = 138;
            this.label71.TextAlign = System.Drawing.ContentAlignment.TopCenter;

            this.button90.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button90.Location = new System.Drawing.Point(15, 375);
            this.button90.Name = "button90";
            this.button90.Size = new System.Drawing.Size(136, 23);
            this.button90.TabIndex = 13;
            this.button90.Text = "Clear Sync Cache";
            this.button90.UseVisualStyleBackColor = true;
            this.button90.Click += new System.EventHandler(this.OnClearSyncCache);

            this.cbSyncWhenOffline.AutoSize = true;
            this.cbSyncWhenOffline.BackColor = System.Drawing.Color.Transparent;
            this.cbSyncWhenOffline.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.cbSyncWhenOffline.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbSyncWhenOffline.Location = new System.Drawing.Point(17, 93);
            this.cbSyncWhenOffline.Name = "cbSyncWhenOffline";
            this.cbSyncWhenOffline.Size = new System.Drawing.Size(217, 17);
            this.cbSyncWhenOffline.TabIndex = 4;
            this.cbSyncWhenOffline.Text = "Enable syncing when Outlook is off-line.";
            this.cbSyncWhenOffline.UseVisualStyleBackColor = false;

            this.cbAutoStart.AutoSize = true;
            this.cbAutoStart.BackColor = System.Drawing.Color.Transparent;
            this.cbAutoStart.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.cbAutoStart.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbAutoStart.Location = new System.Drawing.Point(17, 30);
            this.cbAutoStart.Name = "cbAutoStart";
            this.cbAutoStart.Size = new System.Drawing.Size(278, 17);
            this.cbAutoStart.TabIndex = 0;
            this.cbAutoStart.Text = "Automatically start torraLia when I log into Windows.";
            this.cbAutoStart.UseVisualStyleBackColor = false;

            this.label45.AutoSize = true;
            this.label45.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label45.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label45.Location = new System.Drawing.Point(14, 282);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(83, 13);
            this.label45.TabIndex = 133;
            this.label45.Text = "Configuration";
            this.label45.TextAlign = System.Drawing.ContentAlignment.TopCenter;

            this.appDataPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.appDataPath.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.appDataPath.ForeColor = System.Drawing.SystemColors.ControlText;
            this.appDataPath.Location = new System.Drawing.Point(37, 325);
            this.appDataPath.MaxLength = 5000;
            this.appDataPath.Name = "appDataPath";
            this.appDataPath.Size = new System.Drawing.Size(444, 21);
            this.appDataPath.TabIndex = 12;

            this.useCustomAppDataPath.AutoSize = true;
            this.useCustomAppDataPath.BackColor = System.Drawing.Color.Transparent;
            this.useCustomAppDataPath.ForeColor = System.Drawing.SystemColors.ControlText;
            this.useCustomAppDataPath.Location = new System.Drawing.Point(17, 304);
            this.useCustomAppDataPath.Name = "useCustomAppDataPath";
            this.useCustomAppDataPath.Size = new System.Drawing.Size(187, 17);
            this.useCustomAppDataPath.TabIndex = 11;
            this.useCustomAppDataPath.Text = "Use custom configuration path ...";
            this.useCustomAppDataPath.UseVisualStyleBackColor = false;
            this.useCustomAppDataPath.CheckedChanged += new System.EventHandler(this.OnCheckChanged);

            this.numErrorTimeout.AutoSize = true;
            this.numErrorTimeout.Location = new System.Drawing.Point(440, 71);
            this.numErrorTimeout.Maximum = new decimal(new int[] {
            9000,
            0,
            0,
            0});
            this.numErrorTimeout.Name = "numErrorTimeout";
            this.numErrorTimeout.Size = new System.Drawing.Size(92, 21);
            this.numErrorTimeout.TabIndex = 3;
            this.numErrorTimeout.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});

            this.cbEnablErrorTimeout.AutoSize = true;
            this.cbEnablErrorTimeout.BackColor = System.Drawing.Color.Transparent;
            this.cbEnablErrorTimeout.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbEnablErrorTimeout.Location = new System.Drawing.Point(17, 72);
            this.cbEnablErrorTimeout.Name = "cbEnablErrorTimeout";
            this.cbEnablErrorTimeout.Size = new System.Drawing.Size(404, 17);
            this.cbEnablErrorTimeout.TabIndex = 2;
            this.cbEnablErrorTimeout.Text = "Automatically close error dialog during the sync after specified time in seconds" +
                ":";
            this.cbEnablErrorTimeout.UseVisualStyleBackColor = false;
            this.cbEnablErrorTimeout.CheckedChanged += new System.EventHandler(this.OnSyncStateChanged);

            this.cbxCheckForBetaUpdates.AutoSize = true;
            this.cbxCheckForBetaUpdates.BackColor = System.Drawing.Color.Transparent;
            this.cbxCheckForBetaUpdates.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbxCheckForBetaUpdates.Location = new System.Drawing.Point(17, 210);
            this.cbxCheckForBetaUpdates.Name = "cbxCheckForBetaUpdates";
            this.cbxCheckForBetaUpdates.Size = new System.Drawing.Size(189, 17);
            this.cbxCheckForBetaUpdates.TabIndex = 7;
            this.cbxCheckForBetaUpdates.Text = "Check for beta software updates.";
            this.cbxCheckForBetaUpdates.UseVisualStyleBackColor = false;

            this.cbEnableLogging.AutoSize = true;
            this.cbEnableLogging.BackColor = System.Drawing.Color.Transparent;
            this.cbEnableLogging.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbEnableLogging.Location = new System.Drawing.Point(17, 232);
            this.cbEnableLogging.Name = "cbEnableLogging";
            this.cbEnableLogging.Size = new System.Drawing.Size(206, 17);
            this.cbEnableLogging.TabIndex = 8;
            this.cbEnableLogging.Text = "Diagnostic  logging (restart required).";
            this.cbEnableLogging.UseVisualStyleBackColor = false;
            this.cbEnableLogging.CheckedChanged += new System.EventHandler(this.OnSyncStateChanged);

            this.label43.AutoSize = true;
            this.label43.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label43.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label43.Location = new System.Drawing.Point(14, 165);
            this.label43.Name = "label43";
            this.label43.Size = new System.Drawing.Size(134, 13);
            this.label43.TabIndex = 84;
            this.label43.Text = "Diagnostics && Updates";

            this.label38.AutoSize = true;
            this.label38.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label38.Location = new System.Drawing.Point(32, 257);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(107, 13);
            this.label38.TabIndex = 83;
            this.label38.Text = "Max log file size (MB)";
            this.label38.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.cbxCheckForUpdates.AutoSize = true;
            this.cbxCheckForUpdates.BackColor = System.Drawing.Color.Transparent;
            this.cbxCheckForUpdates.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbxCheckForUpdates.Location = new System.Drawing.Point(17, 188);
            this.cbxCheckForUpdates.Name = "cbxCheckForUpdates";
            this.cbxCheckForUpdates.Size = new System.Drawing.Size(164, 17);
            this.cbxCheckForUpdates.TabIndex = 6;
            this.cbxCheckForUpdates.Text = "Check for software updates.";
            this.cbxCheckForUpdates.UseVisualStyleBackColor = false;

            this.label34.AutoSize = true;
            this.label34.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label34.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label34.Location = new System.Drawing.Point(14, 9);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(101, 13);
            this.label34.TabIndex = 68;
            this.label34.Text = "General Settings";

            this.wizardPage12.Controls.Add(this.wizardPage13);
            this.wizardPage12.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardPage12.Location = new System.Drawing.Point(0, 0);
            this.wizardPage12.Name = "wizardPage12";
            this.wizardPage12.Size = new System.Drawing.Size(587, 443);
            this.wizardPage12.TabIndex = 12;

            this.wizardPage13.Controls.Add(this.pictureBox2);
            this.wizardPage13.Controls.Add(this.button30);
            this.wizardPage13.Controls.Add(this.button31);
            this.wizardPage13.Controls.Add(this.label47);
            this.wizardPage13.Controls.Add(this.label49);
            this.wizardPage13.Controls.Add(this.button32);
            this.wizardPage13.Controls.Add(this.button33);
            this.wizardPage13.Controls.Add(this.button34);
            this.wizardPage13.Controls.Add(this.taskFeedListToodleDo);
            this.wizardPage13.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardPage13.Location = new System.Drawing.Point(0, 0);
            this.wizardPage13.Name = "wizardPage13";
            this.wizardPage13.Size = new System.Drawing.Size(587, 443);
            this.wizardPage13.TabIndex = 10;

            this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox2.InitialImage")));
            this.pictureBox2.Location = new System.Drawing.Point(468, 9);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(100, 26);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 58;
            this.pictureBox2.TabStop = false;

            this.button30.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.button30.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button30.ImageIndex = 0;
            this.button30.ImageList = this.imageList2;
            this.button30.Location = new System.Drawing.Point(114, 407);
            this.button30.Name = "button30";
            this.button30.Size = new System.Drawing.Size(90, 23);
            this.button30.TabIndex = 2;
            this.button30.Text = "Move Down";
            this.button30.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.button30.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.button30.UseVisualStyleBackColor = true;
            this.button30.Click += new System.EventHandler(this.OnMoveItemDown);

            this.button31.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.button31.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button31.ImageIndex = 1;
            this.button31.ImageList = this.imageList2;
            this.button31.Location = new System.Drawing.Point(18, 407);
            this.button31.Name = "button31";
            this.button31.Size = new System.Drawing.Size(90, 23);
            this.button31.TabIndex = 1;
            this.button31.Text = "Move Up";
            this.button31.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.button31.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.button31.UseVisualStyleBackColor = true;
            this.button31.Click += new System.EventHandler(this.OnMoveItemUp);

            this.label47.AutoSize = true;
            this.label47.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label47.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label47.Location = new System.Drawing.Point(15, 9);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(198, 13);
            this.label47.TabIndex = 55;
            this.label47.Text = "Toodledo Task Sync Configuration";

            this.label49.AutoSize = true;
            this.label49.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.label49.ForeColor = System.Drawing.SystemColors.ControlText;
            this.label49.Location = new System.Drawing.Point(15, 31);
            this.label49.Name = "label49";
            this.label49.Size = new System.Drawing.Size(388, 13);
            this.label49.TabIndex = 54;
            this.label49.Text = "Below is a list of mappings that link your Toodledo and Outlook tasks together.  " +
                "";

            this.button32.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button32.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button32.ImageIndex = 4;
            this.button32.ImageList = this.imageList2;
            this.button32.Location = new System.Drawing.Point(340, 407);
            this.button32.Name = "button32";
            this.button32.Size = new System.Drawing.Size(72, 23);
            this.button32.TabIndex = 3;
            this.button32.Text = "New";
            this.button32.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.button32.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.button32.UseVisualStyleBackColor = true;
            this.button32.Click += new System.EventHandler(this.OnNewFeed);

            this.button33.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button33.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button33.ImageIndex = 3;
            this.button33.ImageList = this.imageList2;
            this.button33.Location = new System.Drawing.Point(418, 407);
            this.button33.Name = "button33";
            this.button33.Size = new System.Drawing.Size(72, 23);
            this.button33.TabIndex = 4;
            this.button33.Text = "Edit";
            this.button33.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.button33.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.button33.UseVisualStyleBackColor = true;
            this.button33.Click += new System.EventHandler(this.OnEditFeed);

            this.button34.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button34.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button34.ImageIndex = 2;
            this.button34.ImageList = this.imageList2;
            this.button34.Location = new System.Drawing.Point(496, 407);
            this.button34.Name = "button34";
            this.button34.Size = new System.Drawing.Size(72, 23);
            this.button34.TabIndex = 5;
            this.button34.Text = "Remove";
            this.button34.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.button34.UseVisualStyleBackColor = true;
            this.button34.Click += new System.EventHandler(this.OnRemoveFeed);

            this.taskFeedListToodleDo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.taskFeedListToodleDo.CheckBoxes = true;
            this.taskFeedListToodleDo.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader16,
            this.columnHeader21,
            this.columnHeader22});
            this.taskFeedListToodleDo.FullRowSelect = true;
            this.taskFeedListToodleDo.HideSelection = false;
            this.taskFeedListToodleDo.Location = new System.Drawing.Point(18, 55);
            this.taskFeedListToodleDo.MultiSelect = false;
            this.taskFeedListToodleDo.Name = "taskFeedListToodleDo";
            this.taskFeedListToodleDo.Size = new System.Drawing.Size(549, 346);
            this.taskFeedListToodleDo.TabIndex = 0;
            this.taskFeedListToodleDo.UseCompatibleStateImageBehavior = false;
            this.taskFeedListToodleDo.View = System.Windows.Forms.View.Details;
            this.taskFeedListToodleDo.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.OnListItemChecked);
            this.columnHeader6.Text = "Use";
            this.columnHeader6.Width = 65;
            this.columnHeader16.Text = "Outlook Folder";
            this.columnHeader16.Width = 170;
            this.columnHeader21.Text = "Toodledo Task Folder";
            this.columnHeader21.Width = 275;
            this.columnHeader22.Text = "Mapping Description";
            this.columnHeader22.Width = 300;

            this.wizardPage25.Controls.Add(this.wizardPage26);
            this.wizardPage25.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardPage25.Location = new System.Drawing.Point(0, 0);
            this.wizardPage25.Name = "wizardPage25";
            this.wizardPage25.Size = new System.Drawing.Size(587, 443);
            this.wizardPage25.TabIndex = 24;

            this.wizardPage26.Controls.Add(this.pictureBox17);
            this.wizardPage26.Controls.Add(this.button84);
            this.wizardPage26.Controls.Add(this.button85);
            this.wizardPage26.Controls.Add(this.label46);
            this.wizardPage26.Controls.Add(this.label69);
            this.wizardPage26.Controls.Add(this.button86);
            this.wizardPage26.Controls.Add(this.button87);
            this.wizardPage26.Controls.Add(this.button88);
            this.wizardPage26.Controls.Add(this.notesGmailFeedList);
            this.wizardPage26.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardPage26.Location = new System.Drawing.Point(0, 0);
            this.wizardPage26.Name = "wizardPage26";
            this.wizardPage26.Size = new System.Drawing.Size(587, 443);
            this.wizardPage26.TabIndex = 11;

            this.pictureBox17.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox17.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox17.Image")));
            this.pictureBox17.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox17.InitialImage")));
            this.pictureBox17.Location = new System.Drawing.Point(488, 9);
            this.pictureBox17.Name = "pictureBox17";
            this.pictureBox17.Size = new System.Drawing.Size(79, 28);
            this.pictureBox17.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox17.TabIndex = 60;
            this.pictureBox17.TabStop = false;

            this.button84.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.button84.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button84.ImageIndex = 0;
            this.button84.ImageList = this.imageList2;
            this.button84.Location = new System.Drawing.Point(114, 406);
            this.button84.Name = "button84";
            this.button84.Size = new System.Drawing.Size(90, 23);
            this.button84.TabIndex = 2;
            this.button84.Text = "Move Down";
        }
    }
}
