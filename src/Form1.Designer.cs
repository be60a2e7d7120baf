using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SolteRia.Properties;

namespace SolteRia
{
    public partial class Form1 : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripGrid;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemWeb;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemTelnet;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemFactoryReset;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemFwUpdate;
        private System.Windows.Forms.ToolStripSeparator contextMenuSeparator1;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemCopyIp;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemCopyMacDash;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemCopyMacColon;
        private System.Windows.Forms.ToolStripSeparator contextMenuSeparator2;
        private System.Windows.Forms.ToolStripMenuItem contextMenuItemSetIp;
        private System.Windows.Forms.DataGridViewTextBoxColumn colIp;
        private System.Windows.Forms.DataGridViewTextBoxColumn colMac;
        private System.Windows.Forms.DataGridViewTextBoxColumn colInfo;
        private System.Windows.Forms.GroupBox gbDetails;
        private System.Windows.Forms.Label lblIp;
        private System.Windows.Forms.Button cmdTelnet;
        private System.Windows.Forms.Button cmdFwUpdate;
        private System.Windows.Forms.Button cmdWeb;
        private System.Windows.Forms.Button cmdIpCopy;
        private System.Windows.Forms.Button cmdMacDotsCopy;
        private System.Windows.Forms.Button cmdMacCopy;
        private System.Windows.Forms.Label lblMac;
        private System.Windows.Forms.Panel pnlIp;
        private System.Windows.Forms.Panel pnlMac;
        private System.Windows.Forms.Label lblSelectItem;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.LinkLabel linkLordelin;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem interfaceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem autoRefreshToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRefresh10sec;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRefresh1min;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRefreshNone;
        private System.Windows.Forms.ToolStripMenuItem addToolStripMenuItem;
        private System.Windows.Forms.PictureBox imgEditIp;
        private System.Windows.Forms.Label lblItemsCount;        
        private System.Windows.Forms.ToolStripMenuItem selectedInterfaceDetailsToolStripMenuItem;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.contextMenuStripGrid = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.contextMenuItemWeb = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuItemTelnet = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuItemFactoryReset = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuItemFwUpdate = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.contextMenuItemCopyIp = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuItemCopyMacDash = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuItemCopyMacColon = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.contextMenuItemSetIp = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.interfaceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selectedInterfaceDetailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoRefreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRefresh10sec = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRefresh1min = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRefreshNone = new System.Windows.Forms.ToolStripMenuItem();
            this.addToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.colIp = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colMac = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colInfo = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.gbDetails = new System.Windows.Forms.GroupBox();
            this.pnlIp = new System.Windows.Forms.Panel();
            this.imgEditIp = new System.Windows.Forms.PictureBox();
            this.cmdIpCopy = new System.Windows.Forms.Button();
            this.cmdFwUpdate = new System.Windows.Forms.Button();
            this.cmdTelnet = new System.Windows.Forms.Button();
            this.lblIp = new System.Windows.Forms.Label();
            this.cmdWeb = new System.Windows.Forms.Button();
            this.pnlMac = new System.Windows.Forms.Panel();
            this.cmdMacCopy = new System.Windows.Forms.Button();
            this.cmdMacDotsCopy = new System.Windows.Forms.Button();
            this.lblMac = new System.Windows.Forms.Label();
            this.lblSelectItem = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.linkLordelin = new System.Windows.Forms.LinkLabel();
            this.lblItemsCount = new System.Windows.Forms.Label();
            this.contextMenuStripGrid.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.gbDetails.SuspendLayout();
            this.pnlIp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgEditIp)).BeginInit();
            this.pnlMac.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStripGrid
            // 
            this.contextMenuStripGrid.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.contextMenuItemWeb,
            this.contextMenuItemTelnet,
            this.contextMenuItemFactoryReset,
            this.contextMenuItemFwUpdate,
            this.contextMenuSeparator1,
            this.contextMenuItemCopyIp,
            this.contextMenuItemCopyMacDash,
            this.contextMenuItemCopyMacColon,
            this.contextMenuSeparator2,
            this.contextMenuItemSetIp});
            this.contextMenuStripGrid.Name = "contextMenuStripGrid";
            this.contextMenuStripGrid.Size = new System.Drawing.Size(175, 170);
            // 
            // contextMenuItemWeb
            // 
            this.contextMenuItemWeb.Image = global::SolteRia.Properties.Resources.web;
            this.contextMenuItemWeb.Name = "contextMenuItemWeb";
            this.contextMenuItemWeb.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemWeb.Text = "Open Web";
            // 
            // contextMenuItemTelnet
            // 
            this.contextMenuItemTelnet.Image = global::SolteRia.Properties.Resources.terminal;
            this.contextMenuItemTelnet.Name = "contextMenuItemTelnet";
            this.contextMenuItemTelnet.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemTelnet.Text = "Open Telnet";
            // 
            // contextMenuItemFactoryReset
            // 
            this.contextMenuItemFactoryReset.Name = "contextMenuItemFactoryReset";
            this.contextMenuItemFactoryReset.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemFactoryReset.Text = "Factory Reset...";
            // 
            // contextMenuItemFwUpdate
            // 
            this.contextMenuItemFwUpdate.Image = global::SolteRia.Properties.Resources.Flash;
            this.contextMenuItemFwUpdate.Name = "contextMenuItemFwUpdate";
            this.contextMenuItemFwUpdate.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemFwUpdate.Text = "Firmware Update...";
            // 
            // contextMenuSeparator1
            // 
            this.contextMenuSeparator1.Name = "contextMenuSeparator1";
            this.contextMenuSeparator1.Size = new System.Drawing.Size(171, 6);
            // 
            // contextMenuItemCopyIp
            // 
            this.contextMenuItemCopyIp.Image = global::SolteRia.Properties.Resources.copy;
            this.contextMenuItemCopyIp.Name = "contextMenuItemCopyIp";
            this.contextMenuItemCopyIp.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemCopyIp.Text = "Copy IP Address";
            // 
            // contextMenuItemCopyMacDash
            // 
            this.contextMenuItemCopyMacDash.Image = global::SolteRia.Properties.Resources.CopyWithDash;
            this.contextMenuItemCopyMacDash.Name = "contextMenuItemCopyMacDash";
            this.contextMenuItemCopyMacDash.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemCopyMacDash.Text = "Copy MAC (with -)";
            // 
            // contextMenuItemCopyMacColon
            // 
            this.contextMenuItemCopyMacColon.Image = global::SolteRia.Properties.Resources.CopyWithDots;
            this.contextMenuItemCopyMacColon.Name = "contextMenuItemCopyMacColon";
            this.contextMenuItemCopyMacColon.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemCopyMacColon.Text = "Copy MAC (with :)";
            // 
            // contextMenuSeparator2
            // 
            this.contextMenuSeparator2.Name = "contextMenuSeparator2";
            this.contextMenuSeparator2.Size = new System.Drawing.Size(171, 6);
            // 
            // contextMenuItemSetIp
            // 
            this.contextMenuItemSetIp.Image = global::SolteRia.Properties.Resources.Edit;
            this.contextMenuItemSetIp.Name = "contextMenuItemSetIp";
            this.contextMenuItemSetIp.Size = new System.Drawing.Size(174, 22);
            this.contextMenuItemSetIp.Text = "Set IP Address...";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.refreshToolStripMenuItem,
            this.settingsToolStripMenuItem,
            this.addToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(18, 4, 0, 4);
            this.menuStrip1.ShowItemToolTips = true;
            this.menuStrip1.Size = new System.Drawing.Size(280, 38);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.AutoToolTip = true;
            this.refreshToolStripMenuItem.Image = global::SolteRia.Properties.Resources.Refresh;
            this.refreshToolStripMenuItem.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Padding = new System.Windows.Forms.Padding(10, 5, 4, 5);
            this.refreshToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(84, 30);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.refreshToolStripMenuItem.ToolTipText = "F5";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.RefreshToolStripMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.AutoToolTip = true;
            this.settingsToolStripMenuItem.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.settingsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.interfaceToolStripMenuItem,
            this.autoRefreshToolStripMenuItem});
            this.settingsToolStripMenuItem.Image = global::SolteRia.Properties.Resources.Settings;
            this.settingsToolStripMenuItem.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.settingsToolStripMenuItem.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Padding = new System.Windows.Forms.Padding(10, 5, 4, 5);
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(87, 30);
            this.settingsToolStripMenuItem.Text = "Settings";
            this.settingsToolStripMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // interfaceToolStripMenuItem
            // 
            this.interfaceToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.selectedInterfaceDetailsToolStripMenuItem});
            this.interfaceToolStripMenuItem.Name = "interfaceToolStripMenuItem";
            this.interfaceToolStripMenuItem.Size = new System.Drawing.Size(139, 22);
            this.interfaceToolStripMenuItem.Text = "Interface";
            // 
            // selectedInterfaceDetailsToolStripMenuItem
            // 
            this.selectedInterfaceDetailsToolStripMenuItem.Name = "selectedInterfaceDetailsToolStripMenuItem";
            this.selectedInterfaceDetailsToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.selectedInterfaceDetailsToolStripMenuItem.Text = "Selected interface details";
            // 
            // autoRefreshToolStripMenuItem
            // 
            this.autoRefreshToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemRefresh10sec,
            this.toolStripMenuItemRefresh1min,
            this.toolStripMenuItemRefreshNone});
            this.autoRefreshToolStripMenuItem.Name = "autoRefreshToolStripMenuItem";
            this.autoRefreshToolStripMenuItem.Size = new System.Drawing.Size(139, 22);
            this.autoRefreshToolStripMenuItem.Text = "Auto refresh";
            // 
            // toolStripMenuItemRefresh10sec
            // 
            this.toolStripMenuItemRefresh10sec.Name = "toolStripMenuItemRefresh10sec";
            this.toolStripMenuItemRefresh10sec.Size = new System.Drawing.Size(106, 22);
            this.toolStripMenuItemRefresh10sec.Text = "10 sec";
            this.toolStripMenuItemRefresh10sec.Click += new System.EventHandler(this.toolStripMenuItemRefresh10sec_Click);
            // 
            // toolStripMenuItemRefresh1min
            // 
            this.toolStripMenuItemRefresh1min.Name = "toolStripMenuItemRefresh1min";
            this.toolStripMenuItemRefresh1min.Size = new System.Drawing.Size(106, 22);
            this.toolStripMenuItemRefresh1min.Text = "1 min";
            // 
            // toolStripMenuItemRefreshNone
            // 
            this.toolStripMenuItemRefreshNone.Name = "toolStripMenuItemRefreshNone";
            this.toolStripMenuItemRefreshNone.Size = new System.Drawing.Size(106, 22);
            this.toolStripMenuItemRefreshNone.Text = "None";
            // 
            // addToolStripMenuItem
            // 
            this.addToolStripMenuItem.AutoToolTip = true;
            this.addToolStripMenuItem.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.addToolStripMenuItem.Image = global::SolteRia.Properties.Resources.Add;
            this.addToolStripMenuItem.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.addToolStripMenuItem.Margin = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.addToolStripMenuItem.Name = "addToolStripMenuItem";
            this.addToolStripMenuItem.Padding = new System.Windows.Forms.Padding(10, 5, 4, 5);
            this.addToolStripMenuItem.Size = new System.Drawing.Size(69, 30);
            this.addToolStripMenuItem.Text = "New";
            this.addToolStripMenuItem.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.addToolStripMenuItem.ToolTipText = "New device";
            this.addToolStripMenuItem.Click += new System.EventHandler(this.addToolStripMenuItem_Click);
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView1.BackgroundColor = System.Drawing.SystemColors.ButtonFace;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(186)))), ((int)(((byte)(110)))), ((int)(((byte)(64)))));
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Segoe UI", 9F);
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colIp,
            this.colMac,
            this.colInfo});
            this.dataGridView1.ContextMenuStrip = this.contextMenuStripGrid;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Segoe UI", 9F);
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(239)))), ((int)(((byte)(222)))), ((int)(((byte)(170)))));
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridView1.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridView1.Location = new System.Drawing.Point(17, 37);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Segoe UI", 9F);
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.Size = new System.Drawing.Size(526, 452);
            this.dataGridView1.TabIndex = 0;
            // 
            // colIp
            // 
            this.colIp.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Consolas", 9.75F);
            dataGridViewCellStyle4.Padding = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.colIp.DefaultCellStyle = dataGridViewCellStyle4;
            this.colIp.Frozen = true;
            this.colIp.HeaderText = "IP";
            this.colIp.Name = "colIp";
            this.colIp.ReadOnly = true;
            this.colIp.Width = 42;
            // 
            // colMac
            // 
            this.colMac.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Consolas", 9.75F);
            dataGridViewCellStyle5.Padding = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.colMac.DefaultCellStyle = dataGridViewCellStyle5;
            this.colMac.Frozen = true;
            this.colMac.HeaderText = "MAC";
            this.colMac.Name = "colMac";
            this.colMac.ReadOnly = true;
            this.colMac.Width = 59;
            // 
            // colInfo
            // 
            this.colInfo.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colInfo.HeaderText = "Info";
            this.colInfo.Name = "colInfo";
            this.colInfo.ReadOnly = true;
            // 
            // gbDetails
            // 
            this.gbDetails.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbDetails.Controls.Add(this.pnlIp);
            this.gbDetails.Controls.Add(this.pnlMac);
            this.gbDetails.Controls.Add(this.lblSelectItem);
            this.gbDetails.Location = new System.Drawing.Point(17, 500);
            this.gbDetails.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            this.gbDetails.Name = "gbDetails";
            this.gbDetails.Size = new System.Drawing.Size(526, 97);
            this.gbDetails.TabIndex = 1;
            this.gbDetails.TabStop = false;
            this.gbDetails.Text = "Selected item";
            // 
            // pnlIp
            // 
            this.pnlIp.Controls.Add(this.imgEditIp);
            this.pnlIp.Controls.Add(this.cmdIpCopy);
            this.pnlIp.Controls.Add(this.cmdFwUpdate);
            this.pnlIp.Controls.Add(this.cmdTelnet);
            this.pnlIp.Controls.Add(this.lblIp);
            this.pnlIp.Controls.Add(this.cmdWeb);
            this.pnlIp.Location = new System.Drawing.Point(5, 16);
            this.pnlIp.Name = "pnlIp";
            this.pnlIp.Size = new System.Drawing.Size(293, 75);
            this.pnlIp.TabIndex = 2;
            // 
            // imgEditIp
            // 
            this.imgEditIp.BackgroundImage = global::SolteRia.Properties.Resources.Edit;
            this.imgEditIp.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.imgEditIp.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.imgEditIp.Location = new System.Drawing.Point(48, 1);
            this.imgEditIp.Name = "imgEditIp";
            this.imgEditIp.Size = new System.Drawing.Size(29, 28);
            this.imgEditIp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.imgEditIp.TabIndex = 2;
            this.imgEditIp.TabStop = false;
            this.imgEditIp.Click += new System.EventHandler(this.imgEditIp_Click);
            // 
            // cmdIpCopy
            // 
            this.cmdIpCopy.Image = global::SolteRia.Properties.Resources.copy;
            this.cmdIpCopy.Location = new System.Drawing.Point(226, 37);
            this.cmdIpCopy.Name = "cmdIpCopy";
            this.cmdIpCopy.Size = new System.Drawing.Size(64, 36);
            this.cmdIpCopy.TabIndex = 1;
            this.cmdIpCopy.Text = "Copy";
            this.cmdIpCopy.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.cmdIpCopy, "Copy IP address to clipboard");
            this.cmdIpCopy.UseVisualStyleBackColor = true;
            // 
            // cmdFwUpdate
            // 
            this.cmdFwUpdate.Image = global::SolteRia.Properties.Resources.Flash;
            this.cmdFwUpdate.Location = new System.Drawing.Point(147, 37);
            this.cmdFwUpdate.Name = "cmdFwUpdate";
            this.cmdFwUpdate.Size = new System.Drawing.Size(76, 36);
            this.cmdFwUpdate.TabIndex = 1;
            this.cmdFwUpdate.Text = "Update";
            this.cmdFwUpdate.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.cmdFwUpdate, "Upload firmware to device");
            this.cmdFwUpdate.UseVisualStyleBackColor = true;
            // 
            // cmdTelnet
            // 
            this.cmdTelnet.Image = global::SolteRia.Properties.Resources.terminal;
            this.cmdTelnet.Location = new System.Drawing.Point(75, 37);
            this.cmdTelnet.Name = "cmdTelnet";
            this.cmdTelnet.Size = new System.Drawing.Size(69, 36);
            this.cmdTelnet.TabIndex = 1;
            this.cmdTelnet.Text = "Telnet";
            this.cmdTelnet.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.cmdTelnet, "Open Telnet client with IP address and port 9999");
            this.cmdTelnet.UseVisualStyleBackColor = true;
            // 
            // lblIp
            // 
            this.lblIp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblIp.AutoSize = true;
            this.lblIp.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.lblIp.Font = new System.Drawing.Font("Segoe UI Variable Text Semibold", 14.25F, System.Drawing.FontStyle.Bold);
            this.lblIp.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblIp.Location = new System.Drawing.Point(78, 1);
            this.lblIp.Name = "lblIp";
            this.lblIp.Size = new System.Drawing.Size(159, 26);
            this.lblIp.TabIndex = 0;
            this.lblIp.Text = "255.255.255.255";
            this.lblIp.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblIp.Click += new System.EventHandler(this.lblIp_Click);
            this.lblIp.MouseEnter += new System.EventHandler(this.lblIp_MouseEnter);
            this.lblIp.MouseLeave += new System.EventHandler(this.lblIp_MouseLeave);
            // 
            // cmdWeb
            // 
            this.cmdWeb.Image = global::SolteRia.Properties.Resources.web;
            this.cmdWeb.Location = new System.Drawing.Point(3, 37);
            this.cmdWeb.Name = "cmdWeb";
            this.cmdWeb.Size = new System.Drawing.Size(69, 36);
            this.cmdWeb.TabIndex = 1;
            this.cmdWeb.Text = "Web";
            this.cmdWeb.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.cmdWeb, "Open web browser device address");
            this.cmdWeb.UseVisualStyleBackColor = true;
            // 
            // pnlMac
            // 
            this.pnlMac.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlMac.Controls.Add(this.cmdMacCopy);
            this.pnlMac.Controls.Add(this.cmdMacDotsCopy);
            this.pnlMac.Controls.Add(this.lblMac);
            this.pnlMac.Location = new System.Drawing.Point(306, 16);
            this.pnlMac.Name = "pnlMac";
            this.pnlMac.Size = new System.Drawing.Size(217, 75);
            this.pnlMac.TabIndex = 3;
            // 
            // cmdMacCopy
            // 
            this.cmdMacCopy.Image = global::SolteRia.Properties.Resources.CopyWithDash;
            this.cmdMacCopy.Location = new System.Drawing.Point(11, 37);
            this.cmdMacCopy.Name = "cmdMacCopy";
            this.cmdMacCopy.Size = new System.Drawing.Size(95, 36);
            this.cmdMacCopy.TabIndex = 1;
            this.cmdMacCopy.Text = "Copy with -";
            this.cmdMacCopy.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.cmdMacCopy, "Copy MAC address with dashes to clipboard");
            this.cmdMacCopy.UseVisualStyleBackColor = true;
            // 
            // cmdMacDotsCopy
            // 
            this.cmdMacDotsCopy.Image = global::SolteRia.Properties.Resources.CopyWithDots;
            this.cmdMacDotsCopy.Location = new System.Drawing.Point(112, 37);
            this.cmdMacDotsCopy.Name = "cmdMacDotsCopy";
            this.cmdMacDotsCopy.Size = new System.Drawing.Size(95, 36);
            this.cmdMacDotsCopy.TabIndex = 1;
            this.cmdMacDotsCopy.Text = "Copy with :";
            this.cmdMacDotsCopy.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.cmdMacDotsCopy, "Copy MAC address with colons to clipboard");
            this.cmdMacDotsCopy.UseVisualStyleBackColor = true;
            // 
            // lblMac
            // 
            this.lblMac.Font = new System.Drawing.Font("Segoe UI Variable Text Semibold", 14.25F, System.Drawing.FontStyle.Bold);
            this.lblMac.Location = new System.Drawing.Point(3, 1);
            this.lblMac.Name = "lblMac";
            this.lblMac.Size = new System.Drawing.Size(213, 26);
            this.lblMac.TabIndex = 0;
            this.lblMac.Text = "00-00-00-00-00-00";
            this.lblMac.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblSelectItem
            // 
            this.lblSelectItem.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblSelectItem.Location = new System.Drawing.Point(3, 16);
            this.lblSelectItem.Name = "lblSelectItem";
            this.lblSelectItem.Size = new System.Drawing.Size(520, 78);
            this.lblSelectItem.TabIndex = 4;
            this.lblSelectItem.Text = "Select device ...";
            this.lblSelectItem.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblSelectItem.Visible = false;
            // 
            // toolTip1
            // 
            this.toolTip1.BackColor = System.Drawing.Color.Silver;
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.progressBar1.Location = new System.Drawing.Point(0, 0);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(555, 3);
            this.progressBar1.Step = 1;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 2;
            // 
            // linkLordelin
            // 
            this.linkLordelin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLordelin.AutoSize = true;
            this.linkLordelin.Location = new System.Drawing.Point(470, 12);
            this.linkLordelin.Name = "linkLordelin";
            this.linkLordelin.Size = new System.Drawing.Size(72, 13);
            this.linkLordelin.TabIndex = 3;
            this.linkLordelin.TabStop = true;
            this.linkLordelin.Text = "lordelin.com";
            this.linkLordelin.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLordelin_LinkClicked);
            // 
            // lblItemsCount
            // 
            this.lblItemsCount.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblItemsCount.AutoSize = true;
            this.lblItemsCount.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lblItemsCount.Location = new System.Drawing.Point(358, 12);
            this.lblItemsCount.Name = "lblItemsCount";
            this.lblItemsCount.Size = new System.Drawing.Size(46, 15);
            this.lblItemsCount.TabIndex = 4;
            this.lblItemsCount.Text = "0 items";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(555, 607);
            this.Controls.Add(this.lblItemsCount);
            this.Controls.Add(this.linkLordelin);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.gbDetails);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(800, 1115);
            this.MinimumSize = new System.Drawing.Size(571, 265);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Lordelin Network Device Finder";
            this.contextMenuStripGrid.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.gbDetails.ResumeLayout(false);
            this.pnlIp.ResumeLayout(false);
            this.pnlIp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgEditIp)).EndInit();
            this.pnlMac.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Column Sorting

        private MacSortMode _macSortMode;
        private bool _macSortingActive = false;
        private string _macHeaderBaseText = null;
        private string _sortedColumnName = null; // track currently sorted column name

        private void InitializeSorting()
        {
            if (dataGridView1 == null) return;

            // Disable default header visual styles & client-based sorting for all columns
            foreach (DataGridViewColumn col in dataGridView1.Columns)
            {
                col.SortMode = DataGridViewColumnSortMode.Programmatic;  // programmatic sort
            }
            // Prepare MAC column for custom sorting indicator
            var macCol = dataGridView1.Columns["colMac"];
            if (macCol != null)
            {
                _macHeaderBaseText = macCol.HeaderText;
                macCol.HeaderCell.SortGlyphDirection = SortOrder.None; // no default glyph, we paint custom
            }

            // Allow us to paint default arrow for non-MAC columns (Windows renders it automatically)
            dataGridView1.EnableHeadersVisualStyles = true;
            dataGridView1.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.WindowText;

            // Attach events (safe to re-add without duplication because designer-free)
            dataGridView1.ColumnHeaderMouseClick -= DataGridView1_ColumnHeaderMouseClick;
            dataGridView1.ColumnHeaderMouseClick += DataGridView1_ColumnHeaderMouseClick;

            dataGridView1.CellPainting -= DataGridView1_CellPainting;
            dataGridView1.CellPainting += DataGridView1_CellPainting;

            // Restore saved sorting settings
            var settings = _settingsManager?.Settings;
            if (settings != null)
            {
                // Restore MAC custom sorting
                if (!string.IsNullOrEmpty(settings.MacSortMode))
                {
                    if (Enum.TryParse(settings.MacSortMode, out MacSortMode parsedMode))
                        _macSortMode = parsedMode;
                    _macSortingActive = settings.MacSortingActive;
                }

                // Restore generic column sorting (including MAC if not custom)
                if (!string.IsNullOrEmpty(settings.SortedColumnName))
                {
                    var col = dataGridView1.Columns[settings.SortedColumnName];
                    if (col != null)
                    {
                        if (col.Name == "colMac")
                        {
                            // MAC uses custom sort - restore mode
                            _macSortingActive = true;
                            if (!string.IsNullOrEmpty(settings.SortedDirection))
                            {
                                // Convert direction string back to MacSortMode
                                bool ascending = settings.SortedDirection.Equals("Asc", StringComparison.OrdinalIgnoreCase);
                                // Adjust MAC sort mode to match saved direction
                                if (_macSortMode == MacSortMode.ClassicAsc || _macSortMode == MacSortMode.LastByteAsc)
                                {
                                    if (!ascending)
                                    {
                                        // Need to flip to descending
                                        if (_macSortMode == MacSortMode.ClassicAsc)
                                            _macSortMode = MacSortMode.ClassicDesc;
                                        else if (_macSortMode == MacSortMode.LastByteAsc)
                                            _macSortMode = MacSortMode.LastByteDesc;
                                    }
                                }
                                else // Desc modes
                                {
                                    if (ascending)
                                    {
                                        // Need to flip to ascending
                                        if (_macSortMode == MacSortMode.ClassicDesc)
                                            _macSortMode = MacSortMode.ClassicAsc;
                                        else if (_macSortMode == MacSortMode.LastByteDesc)
                                            _macSortMode = MacSortMode.LastByteAsc;
                                    }
                                }
                            }
                            ApplyMacSort();
                        }
                        else
                        {
                            // Other columns use DataGridView.Sort
                            _macSortingActive = false;
                            _sortedColumnName = col.Name;
                            _sortedAscending = !(settings.SortedDirection ?? "Asc").Equals("Desc", StringComparison.OrdinalIgnoreCase);
                            var dir = _sortedAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                            try { dataGridView1.Sort(col, dir); } catch { }
                            // Trigger repaint to show new header arrow position
                            dataGridView1.Invalidate();
                        }
                        return; // Sorting restored, skip default
                    }
                }
            }

            // Apply default sorting if no saved settings
            if (_macSortingActive)
                ApplyMacSort();
            else
                ApplyCurrentSort();
        }

        private enum MacSortMode { ClassicAsc, ClassicDesc, LastByteAsc, LastByteDesc }

        private sealed class MacRowComparer : System.Collections.IComparer
        {
            private readonly MacSortMode _mode;
            private readonly int _macColIndex;

            public MacRowComparer(MacSortMode mode, int macColIndex)
            {
                _mode = mode;
                _macColIndex = macColIndex;
            }

            public int Compare(object x, object y)
            {
                var rowX = x as DataGridViewRow;
                var rowY = y as DataGridViewRow;
                if (rowX == null || rowY == null) return 0;

                string macStrX = (rowX.Cells[_macColIndex].Value as string) ?? rowX.Cells[_macColIndex].Value?.ToString();
                string macStrY = (rowY.Cells[_macColIndex].Value as string) ?? rowY.Cells[_macColIndex].Value?.ToString();

                byte[] bx = ParseMacBytes(macStrX);
                byte[] by = ParseMacBytes(macStrY);

                bool invalidX = bx == null || bx.Length != 6;
                bool invalidY = by == null || by.Length != 6;
                if (invalidX && invalidY) return 0;
                if (invalidX) return 1;   // invalid to bottom
                if (invalidY) return -1;  // invalid to bottom

                switch (_mode)
                {
                    case MacSortMode.ClassicAsc:
                        return CompareFull(bx, by);
                    case MacSortMode.ClassicDesc:
                        return -CompareFull(bx, by);
                    case MacSortMode.LastByteAsc:
                        int cmpLast = bx[5].CompareTo(by[5]);
                        if (cmpLast != 0) return cmpLast;
                        return CompareFull(bx, by); // secondary full compare
                    case MacSortMode.LastByteDesc:
                        int cmpLastDesc = bx[5].CompareTo(by[5]);
                        if (cmpLastDesc != 0) return -cmpLastDesc;
                        return -CompareFull(bx, by);
                    default:
                        return 0;
                }
            }

            private static int CompareFull(byte[] a, byte[] b)
            {
                for (int k = 0; k < 6; k++)
                {
                    int c = a[k].CompareTo(b[k]);
                    if (c != 0) return c;
                }
                return 0;
            }

            private static byte[] ParseMacBytes(string mac)
            {
                if (string.IsNullOrWhiteSpace(mac)) return null;
                var hex = new string(mac.Where(Uri.IsHexDigit).Take(12).ToArray());
                if (hex.Length != 12) return null;
                var arr = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b))
                        return null;
                    arr[i] = b;
                }
                return arr;
            }
        }

        private void DataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var col = dataGridView1.Columns[e.ColumnIndex];
            if (col == null) return;

            if (col.Name == "colMac")
            {
                _macSortingActive = true;
                _macSortMode = NextMode(_macSortMode);
                ApplyMacSort();
                // Save after sorting completes
                SaveSettings();
            }
            else
            {
                _macSortingActive = false;
                ResetMacHeaderIndicator();
                if (_sortedColumnName == col.Name)
                    _sortedAscending = !_sortedAscending; // toggle
                else
                {
                    _sortedColumnName = col.Name;
                    _sortedAscending = true; // first click ascending for new column
                }
                var dir = _sortedAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                try { dataGridView1.Sort(col, dir); } catch { }
                // Save after sorting completes
                SaveSettings();
            }

            // Trigger repaint to show new header arrow position
            dataGridView1.Invalidate();
        }

        private MacSortMode NextMode(MacSortMode mode)
        {
            switch (mode)
            {
                case MacSortMode.ClassicAsc: return MacSortMode.ClassicDesc;
                case MacSortMode.ClassicDesc: return MacSortMode.LastByteAsc;
                case MacSortMode.LastByteAsc: return MacSortMode.LastByteDesc;
                case MacSortMode.LastByteDesc:
                default: return MacSortMode.ClassicAsc;
            }
        }

        private void ApplyCurrentSort()
        {
            // If MAC custom sorting active, tie it to MAC sort
            if (_macSortingActive)
            {
                ApplyMacSort();
                return;
            }

            // Apply saved column sorting if known
            if (!string.IsNullOrEmpty(_sortedColumnName))
            {
                var col = dataGridView1.Columns[_sortedColumnName];
                if (col != null)
                {
                    var dir = _sortedAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    try { dataGridView1.Sort(col, dir); } catch { }
                    dataGridView1.Invalidate();
                    return;
                }
            }

            // Default to IP ascending on first load
            var ipCol = dataGridView1.Columns["colIp"];
            if (ipCol != null)
            {
                try
                {
                    dataGridView1.Sort(ipCol, ListSortDirection.Ascending);
                    _sortedColumnName = ipCol.Name;
                    _sortedAscending = true;
                }
                catch { }
            }
            // Trigger repaint to show proper header arrow
            dataGridView1.Invalidate();
        }

        private void ApplyMacSort()
        {
            var macCol = dataGridView1.Columns["colMac"];
            if (macCol == null) return;

            UpdateMacHeaderIndicator();

            var comparer = new MacRowComparer(_macSortMode, macCol.Index);
            try { dataGridView1.Sort(comparer); } catch { }
            // Trigger repaint to show new MAC header indicator arrow
            dataGridView1.Invalidate();
        }

        private Image GetSortImage(string key)
        {
            try
            {
                var img = global::SolteRia.Properties.Resources.ResourceManager.GetObject(key) as Image;
                if (img != null) return img;

                // Fallback to Resources files next to the application
                var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", key + ".png");
                if (System.IO.File.Exists(path))
                    return Image.FromFile(path);
            }
            catch { }
            return null;
        }

        private void UpdateMacHeaderIndicator()
        {
            var macCol = dataGridView1.Columns["colMac"];
            if (macCol == null) return;
            macCol.HeaderCell.SortGlyphDirection = SortOrder.None; // rely on custom painting
            macCol.HeaderText = string.IsNullOrEmpty(_macHeaderBaseText) ? "MAC" : _macHeaderBaseText;
            dataGridView1.InvalidateColumn(macCol.Index);
        }

        private void ResetMacHeaderIndicator()
        {
            var macCol = dataGridView1.Columns["colMac"];
            if (macCol == null) return;
            macCol.HeaderCell.SortGlyphDirection = SortOrder.None;
            macCol.HeaderText = string.IsNullOrEmpty(_macHeaderBaseText) ? "MAC" : _macHeaderBaseText;
            dataGridView1.InvalidateColumn(macCol.Index);
        }

        private void DataGridView1_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex != -1) return; // only header
            var col = dataGridView1.Columns[e.ColumnIndex];
            if (col == null) return;

            // Always paint background and border, we'll add our arrow and adjust text position if needed
            e.PaintBackground(e.CellBounds, false);
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
            var bounds = e.CellBounds;

            // Determine if current column is the sort column.
            bool isSortCol = false;
            Image sortImage = null;

            if (col.Name == "colMac")
            {
                isSortCol = _macSortingActive;
                if (isSortCol)
                {
                    switch (_macSortMode)
                    {
                        case MacSortMode.ClassicAsc:
                        case MacSortMode.ClassicDesc:
                            sortImage = GetSortImage(_macSortMode == MacSortMode.ClassicAsc ? "SortAsc" : "SortDesc");
                            break;
                        case MacSortMode.LastByteAsc:
                            sortImage = GetSortImage("SortByteAsc");
                            break;
                        case MacSortMode.LastByteDesc:
                            sortImage = GetSortImage("SortByteDesc");
                            break;
                    }
                }
            }
            else
            {
                // Non-MAC column: paint based on DataGridViewColumnHeaderCell sort state
                // We check if this column is the currently sorted column
                if (dataGridView1.SortedColumn == col)
                {
                    isSortCol = true;
                    sortImage = dataGridView1.SortOrder == SortOrder.Ascending
                        ? GetSortImage("SortAsc")
                        : GetSortImage("SortDesc");
                }
            }

            // Compute image size 
            int imgWidth = 0;
            int imgHeight = 0;
            if (isSortCol && sortImage != null)
            {
                imgHeight = Math.Max(8, bounds.Height - 6);
                float scale = (float)imgHeight / sortImage.Height;
                imgWidth = (int)Math.Round(sortImage.Width * scale);

                if (imgWidth > bounds.Width / 2)
                {
                    imgWidth = bounds.Width / 2;
                    float scale2 = (float)imgWidth / sortImage.Width;
                    imgHeight = (int)Math.Round(sortImage.Height * scale2);
                }
            }

            int padding = 4;
            int textRight = isSortCol && sortImage != null ? imgWidth + padding * 2 : 6;

            string headerText = col.HeaderText ?? string.Empty;
            var textFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            var textRect = new Rectangle(bounds.Left + 6, bounds.Top, Math.Max(0, bounds.Width - textRight - 6), bounds.Height);
            TextRenderer.DrawText(e.Graphics, headerText, e.CellStyle.Font, textRect, e.CellStyle.ForeColor, textFlags);

            if (isSortCol && sortImage != null)
            {
                int x = bounds.Right - imgWidth - padding;
                int y = bounds.Top + (bounds.Height - imgHeight) / 2;

                // High quality scaling
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(sortImage, new Rectangle(x, y, imgWidth, imgHeight));
            }
            sortImage?.Dispose();

            e.Handled = true;
        }
        #endregion

    }
}
