#pragma warning disable 1591

namespace SolteRia {
    public partial class FirmwareUpdateForm {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel pnlDropZone;
        private System.Windows.Forms.Label lblDropHint;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Panel pnlFileInfo;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.Label lblFileDetails;
        private System.Windows.Forms.Label lblTargetIp;
        private System.Windows.Forms.Label lblTargetIpValue;
        private System.Windows.Forms.Label lblTargetIpAddress;
        private System.Windows.Forms.CheckBox chkAdvancedWifi;
        private System.Windows.Forms.ToolTip uploadToolTip;
        private System.Windows.Forms.CheckBox chkForceXpico;
        private System.Windows.Forms.CheckBox chkForceMsp;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar pbProgress;
        private System.Windows.Forms.Button btnUpload;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Panel pnlConfirmOverlay;
        private System.Windows.Forms.Label lblConfirmMessage;
        private System.Windows.Forms.Label lblConfirmWarning;
        private System.Windows.Forms.Button btnConfirmYes;
        private System.Windows.Forms.Button btnConfirmNo;
        private System.Windows.Forms.LinkLabel btnSaveLog;
        
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.pnlDropZone = new System.Windows.Forms.Panel();
            this.lblDropHint = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.pnlFileInfo = new System.Windows.Forms.Panel();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblFileDetails = new System.Windows.Forms.Label();
            this.lblTargetIp = new System.Windows.Forms.Label();
            this.lblTargetIpValue = new System.Windows.Forms.Label();
            this.lblTargetIpAddress = new System.Windows.Forms.Label();
            this.chkAdvancedWifi = new System.Windows.Forms.CheckBox();
            this.uploadToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.chkForceXpico = new System.Windows.Forms.CheckBox();
            this.chkForceMsp = new System.Windows.Forms.CheckBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.pbProgress = new System.Windows.Forms.ProgressBar();
            this.btnUpload = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnSaveLog = new System.Windows.Forms.LinkLabel();
            this.pnlConfirmOverlay = new System.Windows.Forms.Panel();
            this.lblConfirmMessage = new System.Windows.Forms.Label();
            this.lblConfirmWarning = new System.Windows.Forms.Label();
            this.btnConfirmYes = new System.Windows.Forms.Button();
            this.btnConfirmNo = new System.Windows.Forms.Button();
            this.pnlDropZone.SuspendLayout();
            this.pnlFileInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlDropZone
            // 
            this.pnlDropZone.AllowDrop = true;
            this.pnlDropZone.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlDropZone.BackColor = System.Drawing.Color.FromArgb(248, 249, 250);
            this.pnlDropZone.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlDropZone.Controls.Add(this.lblDropHint);
            this.pnlDropZone.Controls.Add(this.btnBrowse);
            this.pnlDropZone.Location = new System.Drawing.Point(12, 12);
            this.pnlDropZone.Name = "pnlDropZone";
            this.pnlDropZone.Size = new System.Drawing.Size(440, 80);
            this.pnlDropZone.TabIndex = 0;
            this.pnlDropZone.DragDrop += new System.Windows.Forms.DragEventHandler(this.PnlDropZone_DragDrop);
            this.pnlDropZone.DragEnter += new System.Windows.Forms.DragEventHandler(this.PnlDropZone_DragEnter);
            this.pnlDropZone.DragLeave += new System.EventHandler(this.PnlDropZone_DragLeave);
            // 
            // lblDropHint
            // 
            this.lblDropHint.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblDropHint.ForeColor = System.Drawing.Color.FromArgb(120, 120, 120);
            this.lblDropHint.Location = new System.Drawing.Point(3, 8);
            this.lblDropHint.Name = "lblDropHint";
            this.lblDropHint.Size = new System.Drawing.Size(432, 30);
            this.lblDropHint.TabIndex = 0;
            this.lblDropHint.Text = "Drag && drop a PAP firmware file here";
            this.lblDropHint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.None)));
            this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnBrowse.Location = new System.Drawing.Point(172, 42);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(95, 28);
            this.btnBrowse.TabIndex = 1;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.BtnBrowse_Click);
            // 
            // pnlFileInfo
            // 
            this.pnlFileInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlFileInfo.Controls.Add(this.lblFileName);
            this.pnlFileInfo.Controls.Add(this.lblFileDetails);
            this.pnlFileInfo.Location = new System.Drawing.Point(12, 98);
            this.pnlFileInfo.Name = "pnlFileInfo";
            this.pnlFileInfo.Size = new System.Drawing.Size(440, 52);
            this.pnlFileInfo.TabIndex = 1;
            this.pnlFileInfo.Visible = false;
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblFileName.Location = new System.Drawing.Point(0, 0);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(0, 17);
            this.lblFileName.TabIndex = 0;
            // 
            // lblFileDetails
            // 
            this.lblFileDetails.AutoSize = true;
            this.lblFileDetails.ForeColor = System.Drawing.Color.FromArgb(80, 80, 80);
            this.lblFileDetails.Location = new System.Drawing.Point(0, 22);
            this.lblFileDetails.Name = "lblFileDetails";
            this.lblFileDetails.Size = new System.Drawing.Size(0, 13);
            this.lblFileDetails.TabIndex = 1;
            // 
            // lblTargetIp
            // 
            this.lblTargetIp.AutoSize = true;
            this.lblTargetIp.Location = new System.Drawing.Point(12, 158);
            this.lblTargetIp.Name = "lblTargetIp";
            this.lblTargetIp.Size = new System.Drawing.Size(47, 13);
            this.lblTargetIp.TabIndex = 2;
            this.lblTargetIp.Text = "Target:";
            // 
            // lblTargetIpValue
            // 
            this.lblTargetIpValue.AutoSize = true;
            this.lblTargetIpValue.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblTargetIpValue.Location = new System.Drawing.Point(62, 157);
            this.lblTargetIpValue.Name = "lblTargetIpValue";
            this.lblTargetIpValue.Size = new System.Drawing.Size(0, 15);
            this.lblTargetIpValue.TabIndex = 3;
            // 
            // lblTargetIpAddress
            // 
            this.lblTargetIpAddress.AutoSize = true;
            this.lblTargetIpAddress.Location = new System.Drawing.Point(62, 157);
            this.lblTargetIpAddress.Name = "lblTargetIpAddress";
            this.lblTargetIpAddress.Size = new System.Drawing.Size(0, 13);
            this.lblTargetIpAddress.TabIndex = 31;
            // 
            // chkAdvancedWifi
            // 
            this.chkAdvancedWifi.AutoSize = true;
            this.chkAdvancedWifi.Location = new System.Drawing.Point(12, 181);
            this.chkAdvancedWifi.Name = "chkAdvancedWifi";
            this.chkAdvancedWifi.TabIndex = 32;
            this.chkAdvancedWifi.Text = "Advanced settings";
            this.chkAdvancedWifi.Visible = false;
            this.chkAdvancedWifi.CheckedChanged += new System.EventHandler(this.ChkAdvancedWifi_CheckedChanged);
            // 
            // chkForceXpico
            // 
            this.chkForceXpico.AutoSize = true;
            this.chkForceXpico.Location = new System.Drawing.Point(12, 205);
            this.chkForceXpico.Name = "chkForceXpico";
            this.chkForceXpico.Size = new System.Drawing.Size(89, 17);
            this.chkForceXpico.TabIndex = 32;
            this.chkForceXpico.Text = "Reinstall xPico firmware";
            this.chkForceXpico.UseVisualStyleBackColor = true;
            this.chkForceXpico.Visible = false;
            this.uploadToolTip.SetToolTip(this.chkForceXpico, "Upload xPico firmware even if the installed version matches the package. Compatibi" +
        "lity checks still apply.");
            // 
            // chkForceMsp
            // 
            this.chkForceMsp.AutoSize = true;
            this.chkForceMsp.Location = new System.Drawing.Point(235, 205);
            this.chkForceMsp.Name = "chkForceMsp";
            this.chkForceMsp.Size = new System.Drawing.Size(77, 17);
            this.chkForceMsp.TabIndex = 33;
            this.chkForceMsp.Text = "Reinstall MSP firmware";
            this.chkForceMsp.UseVisualStyleBackColor = true;
            this.chkForceMsp.Visible = false;
            this.uploadToolTip.SetToolTip(this.chkForceMsp, "Upload MSP firmware even if the installed version matches the package. Compatibil" +
        "ity checks still apply.");
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.ForeColor = System.Drawing.Color.FromArgb(34, 78, 138);
            this.lblStatus.Location = new System.Drawing.Point(12, 233);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(440, 18);
            this.lblStatus.TabIndex = 4;
            this.lblStatus.Text = "";
            // 
            // pbProgress
            // 
            this.pbProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pbProgress.Location = new System.Drawing.Point(12, 254);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(440, 20);
            this.pbProgress.TabIndex = 5;
            // 
            // btnUpload
            // 
            this.btnUpload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUpload.Enabled = false;
            this.btnUpload.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.btnUpload.Location = new System.Drawing.Point(218, 283);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.Size = new System.Drawing.Size(112, 32);
            this.btnUpload.TabIndex = 6;
            this.btnUpload.Text = "Upload Firmware";
            this.btnUpload.UseVisualStyleBackColor = true;
            this.btnUpload.Click += new System.EventHandler(this.BtnUpload_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(340, 283);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(112, 32);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Visible = false;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(340, 283);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(112, 32);
            this.btnClose.TabIndex = 8;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // btnSaveLog
            // 
            this.btnSaveLog.AutoSize = true;
            this.btnSaveLog.Font = new System.Drawing.Font("Segoe UI", 7.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.btnSaveLog.LinkColor = System.Drawing.Color.FromArgb(120, 120, 120);
            this.btnSaveLog.Location = new System.Drawing.Point(12, 309);
            this.btnSaveLog.Name = "btnSaveLog";
            this.btnSaveLog.Size = new System.Drawing.Size(50, 12);
            this.btnSaveLog.TabIndex = 30;
            this.btnSaveLog.TabStop = true;
            this.btnSaveLog.Text = "Save log...";
            this.btnSaveLog.Visible = false;
            this.btnSaveLog.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.BtnSaveLog_LinkClicked);
            // 
            // pnlConfirmOverlay
            // 
            this.pnlConfirmOverlay.BackColor = System.Drawing.Color.FromArgb(252, 235, 235);
            this.pnlConfirmOverlay.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.pnlConfirmOverlay.Controls.Add(this.lblConfirmMessage);
            this.pnlConfirmOverlay.Controls.Add(this.lblConfirmWarning);
            this.pnlConfirmOverlay.Controls.Add(this.btnConfirmYes);
            this.pnlConfirmOverlay.Controls.Add(this.btnConfirmNo);
            this.pnlConfirmOverlay.Location = new System.Drawing.Point(24, 50);
            this.pnlConfirmOverlay.Name = "pnlConfirmOverlay";
            this.pnlConfirmOverlay.Size = new System.Drawing.Size(416, 180);
            this.pnlConfirmOverlay.TabIndex = 20;
            this.pnlConfirmOverlay.Visible = false;
            this.pnlConfirmOverlay.Paint += new System.Windows.Forms.PaintEventHandler(this.PnlConfirmOverlay_Paint);
            // 
            // lblConfirmMessage
            // 
            this.lblConfirmMessage.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblConfirmMessage.Location = new System.Drawing.Point(16, 16);
            this.lblConfirmMessage.Name = "lblConfirmMessage";
            this.lblConfirmMessage.Size = new System.Drawing.Size(384, 46);
            this.lblConfirmMessage.TabIndex = 0;
            this.lblConfirmMessage.Text = "Upload firmware to device?";
            // 
            // lblConfirmWarning
            // 
            this.lblConfirmWarning.ForeColor = System.Drawing.Color.FromArgb(143, 10, 20);
            this.lblConfirmWarning.Location = new System.Drawing.Point(16, 66);
            this.lblConfirmWarning.Name = "lblConfirmWarning";
            this.lblConfirmWarning.Size = new System.Drawing.Size(384, 52);
            this.lblConfirmWarning.TabIndex = 1;
            this.lblConfirmWarning.Text = "The device will restart during the update.\nDo not disconnect power.";
            // 
            // btnConfirmYes
            // 
            this.btnConfirmYes.Enabled = false;
            this.btnConfirmYes.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.btnConfirmYes.Location = new System.Drawing.Point(172, 130);
            this.btnConfirmYes.Name = "btnConfirmYes";
            this.btnConfirmYes.Size = new System.Drawing.Size(112, 32);
            this.btnConfirmYes.TabIndex = 2;
            this.btnConfirmYes.Text = "Yes (5)";
            this.btnConfirmYes.UseVisualStyleBackColor = true;
            this.btnConfirmYes.Click += new System.EventHandler(this.BtnConfirmYes_Click);
            // 
            // btnConfirmNo
            // 
            this.btnConfirmNo.Location = new System.Drawing.Point(292, 130);
            this.btnConfirmNo.Name = "btnConfirmNo";
            this.btnConfirmNo.Size = new System.Drawing.Size(112, 32);
            this.btnConfirmNo.TabIndex = 3;
            this.btnConfirmNo.Text = "No";
            this.btnConfirmNo.UseVisualStyleBackColor = true;
            this.btnConfirmNo.Click += new System.EventHandler(this.BtnConfirmNo_Click);
            // 
            // FirmwareUpdateForm
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(464, 327);
            this.Controls.Add(this.pnlConfirmOverlay);
            this.Controls.Add(this.pnlDropZone);
            this.Controls.Add(this.pnlFileInfo);
            this.Controls.Add(this.lblTargetIp);
            this.Controls.Add(this.lblTargetIpValue);
            this.Controls.Add(this.lblTargetIpAddress);
            this.Controls.Add(this.chkAdvancedWifi);
            this.Controls.Add(this.chkForceXpico);
            this.Controls.Add(this.chkForceMsp);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.pbProgress);
            this.Controls.Add(this.btnUpload);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSaveLog);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FirmwareUpdateForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Firmware Update";
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.PnlDropZone_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.PnlDropZone_DragEnter);
            this.DragLeave += new System.EventHandler(this.PnlDropZone_DragLeave);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FirmwareUpdateForm_KeyDown);
            this.pnlDropZone.ResumeLayout(false);
            this.pnlFileInfo.ResumeLayout(false);
            this.pnlFileInfo.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
            
        }
    }
}

#pragma warning restore 1591
