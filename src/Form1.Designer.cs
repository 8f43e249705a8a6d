namespace WinIn
{
    partial class Form1
    {
        ///  <summary>
        ///  Required designer variable.
        ///  </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        ///  <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        ///  </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.flowApps = new System.Windows.Forms.FlowLayoutPanel();
            this.grpApps = new System.Windows.Forms.GroupBox();
            this.btnInstall = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.chkRunAfter = new System.Windows.Forms.CheckBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.grpApps.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpApps
            // 
            this.grpApps.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grpApps.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.grpApps.Location = new System.Drawing.Point(12, 12);
            this.grpApps.Name = "grpApps";
            this.grpApps.Size = new System.Drawing.Size(760, 270);
            this.grpApps.TabIndex = 0;
            this.grpApps.TabStop = false;
            this.grpApps.Text = " Chọn phần mềm cần cài ";
            // 
            // flowApps
            // 
            this.flowApps.AutoScroll = true;
            this.flowApps.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowApps.Location = new System.Drawing.Point(3, 19);
            this.flowApps.Name = "flowApps";
            this.flowApps.Padding = new System.Windows.Forms.Padding(6);
            this.flowApps.Size = new System.Drawing.Size(754, 248);
            this.flowApps.TabIndex = 0;
            this.flowApps.SizeChanged += new System.EventHandler(this.flowApps_SizeChanged);
            this.grpApps.Controls.Add(this.flowApps);

            // 
            // btnInstall
            // 
            this.btnInstall.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.btnInstall.Location = new System.Drawing.Point(12, 295);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(120, 32);
            this.btnInstall.TabIndex = 1;
            this.btnInstall.Text = "Cài đặt";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.BtnInstall_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.btnCancel.Location = new System.Drawing.Point(138, 295);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 32);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Hủy";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // chkRunAfter
            // 
            this.chkRunAfter.AutoSize = true;
            this.chkRunAfter.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
            this.chkRunAfter.Location = new System.Drawing.Point(257, 302);
            this.chkRunAfter.Name = "chkRunAfter";
            this.chkRunAfter.Size = new System.Drawing.Size(157, 19);
            this.chkRunAfter.TabIndex = 3;
            this.chkRunAfter.Text = "Chạy file sau khi tải xong";
            this.chkRunAfter.UseVisualStyleBackColor = true;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(12, 337);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(760, 18);
            this.progressBar.TabIndex = 4;
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.ForeColor = System.Drawing.Color.ForestGreen;
            this.lblStatus.Location = new System.Drawing.Point(12, 360);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(760, 22);
            this.lblStatus.TabIndex = 5;
            this.lblStatus.Text = "Trạng thái: Sẵn sàng cài đặt";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(784, 391);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.chkRunAfter);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.grpApps);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Trình cài đặt phần mềm";
            this.grpApps.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.GroupBox grpApps;
        private System.Windows.Forms.FlowLayoutPanel flowApps;
        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.CheckBox chkRunAfter;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblStatus;
    }
}
