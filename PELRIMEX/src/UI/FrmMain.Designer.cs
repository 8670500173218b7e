namespace PELRIMEX.UI;

partial class FrmMain
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
        splitContainer1 = new System.Windows.Forms.SplitContainer();
        splitContainer2 = new System.Windows.Forms.SplitContainer();
        lblEqpTitle = new System.Windows.Forms.Label();
        grdEQP = new System.Windows.Forms.DataGridView();
        label2 = new System.Windows.Forms.Label();
        grdRPC = new System.Windows.Forms.DataGridView();
        pnlCommander = new System.Windows.Forms.Panel();
        label3 = new System.Windows.Forms.Label();
        txtCommander = new System.Windows.Forms.TextBox();
        pnlVer = new System.Windows.Forms.Panel();
        lblSystemType = new System.Windows.Forms.Label();
        lblDBAddress = new System.Windows.Forms.Label();
        lblWatchdog = new System.Windows.Forms.Label();
        lblLogicVer = new System.Windows.Forms.Label();
        lblMainVer = new System.Windows.Forms.Label();
        lstLog = new System.Windows.Forms.ListView();
        TxnTime = new System.Windows.Forms.ColumnHeader();
        Log = new System.Windows.Forms.ColumnHeader();
        ((System.ComponentModel.ISupportInitialize)splitContainer1).BeginInit();
        splitContainer1.Panel1.SuspendLayout();
        splitContainer1.Panel2.SuspendLayout();
        splitContainer1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainer2).BeginInit();
        splitContainer2.Panel1.SuspendLayout();
        splitContainer2.Panel2.SuspendLayout();
        splitContainer2.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grdEQP).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grdRPC).BeginInit();
        pnlCommander.SuspendLayout();
        pnlVer.SuspendLayout();
        SuspendLayout();
        // 
        // splitContainer1
        // 
        splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        splitContainer1.Cursor = System.Windows.Forms.Cursors.HSplit;
        splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
        splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
        splitContainer1.Location = new System.Drawing.Point(6, 6);
        splitContainer1.Name = "splitContainer1";
        splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
        // 
        // splitContainer1.Panel1
        // 
        splitContainer1.Panel1.Controls.Add(splitContainer2);
        // 
        // splitContainer1.Panel2
        // 
        splitContainer1.Panel2.Controls.Add(pnlCommander);
        splitContainer1.Panel2.Controls.Add(pnlVer);
        splitContainer1.Panel2.Controls.Add(lstLog);
        splitContainer1.Panel2.Cursor = System.Windows.Forms.Cursors.Default;
        splitContainer1.Size = new System.Drawing.Size(960, 553);
        splitContainer1.SplitterDistance = 278;
        splitContainer1.SplitterWidth = 6;
        splitContainer1.TabIndex = 5;
        // 
        // splitContainer2
        // 
        splitContainer2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        splitContainer2.Cursor = System.Windows.Forms.Cursors.VSplit;
        splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
        splitContainer2.Location = new System.Drawing.Point(0, 0);
        splitContainer2.Name = "splitContainer2";
        // 
        // splitContainer2.Panel1
        // 
        splitContainer2.Panel1.Controls.Add(lblEqpTitle);
        splitContainer2.Panel1.Controls.Add(grdEQP);
        splitContainer2.Panel1.Cursor = System.Windows.Forms.Cursors.Default;
        splitContainer2.Panel1.Padding = new System.Windows.Forms.Padding(0, 30, 0, 0);
        // 
        // splitContainer2.Panel2
        // 
        splitContainer2.Panel2.Controls.Add(label2);
        splitContainer2.Panel2.Controls.Add(grdRPC);
        splitContainer2.Panel2.Cursor = System.Windows.Forms.Cursors.Default;
        splitContainer2.Panel2.Padding = new System.Windows.Forms.Padding(0, 30, 0, 0);
        splitContainer2.Size = new System.Drawing.Size(960, 278);
        splitContainer2.SplitterDistance = 435;
        splitContainer2.SplitterWidth = 6;
        splitContainer2.TabIndex = 0;
        // 
        // lblEqpTitle
        // 
        lblEqpTitle.AutoSize = true;
        lblEqpTitle.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        lblEqpTitle.Location = new System.Drawing.Point(4, 6);
        lblEqpTitle.Name = "lblEqpTitle";
        lblEqpTitle.Size = new System.Drawing.Size(51, 15);
        lblEqpTitle.TabIndex = 8;
        lblEqpTitle.Text = "EQP List";
        // 
        // grdEQP
        // 
        grdEQP.BackgroundColor = System.Drawing.Color.WhiteSmoke;
        grdEQP.BorderStyle = System.Windows.Forms.BorderStyle.None;
        grdEQP.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grdEQP.Dock = System.Windows.Forms.DockStyle.Fill;
        grdEQP.Location = new System.Drawing.Point(0, 30);
        grdEQP.Name = "grdEQP";
        grdEQP.RowHeadersWidth = 51;
        grdEQP.RowTemplate.Height = 25;
        grdEQP.Size = new System.Drawing.Size(433, 246);
        grdEQP.TabIndex = 7;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label2.Location = new System.Drawing.Point(3, 6);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(48, 15);
        label2.TabIndex = 9;
        label2.Text = "JPC List";
        // 
        // grdRPC
        // 
        grdRPC.BackgroundColor = System.Drawing.Color.WhiteSmoke;
        grdRPC.BorderStyle = System.Windows.Forms.BorderStyle.None;
        grdRPC.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grdRPC.Dock = System.Windows.Forms.DockStyle.Fill;
        grdRPC.Location = new System.Drawing.Point(0, 30);
        grdRPC.Name = "grdRPC";
        grdRPC.RowHeadersWidth = 51;
        grdRPC.RowTemplate.Height = 25;
        grdRPC.Size = new System.Drawing.Size(517, 246);
        grdRPC.TabIndex = 8;
        // 
        // pnlCommander
        // 
        pnlCommander.Controls.Add(label3);
        pnlCommander.Controls.Add(txtCommander);
        pnlCommander.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlCommander.Location = new System.Drawing.Point(0, 221);
        pnlCommander.Name = "pnlCommander";
        pnlCommander.Padding = new System.Windows.Forms.Padding(80, 4, 4, 0);
        pnlCommander.Size = new System.Drawing.Size(958, 23);
        pnlCommander.TabIndex = 6;
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label3.Location = new System.Drawing.Point(5, 5);
        label3.Name = "label3";
        label3.Size = new System.Drawing.Size(71, 15);
        label3.TabIndex = 10;
        label3.Text = "Command :";
        // 
        // txtCommander
        // 
        txtCommander.BackColor = System.Drawing.Color.WhiteSmoke;
        txtCommander.BorderStyle = System.Windows.Forms.BorderStyle.None;
        txtCommander.Dock = System.Windows.Forms.DockStyle.Fill;
        txtCommander.ImeMode = System.Windows.Forms.ImeMode.Alpha;
        txtCommander.Location = new System.Drawing.Point(80, 4);
        txtCommander.Name = "txtCommander";
        txtCommander.Size = new System.Drawing.Size(874, 16);
        txtCommander.TabIndex = 4;
        // 
        // pnlVer
        // 
        pnlVer.Controls.Add(lblSystemType);
        pnlVer.Controls.Add(lblDBAddress);
        pnlVer.Controls.Add(lblWatchdog);
        pnlVer.Controls.Add(lblLogicVer);
        pnlVer.Controls.Add(lblMainVer);
        pnlVer.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlVer.Location = new System.Drawing.Point(0, 244);
        pnlVer.Name = "pnlVer";
        pnlVer.Padding = new System.Windows.Forms.Padding(4, 4, 4, 0);
        pnlVer.Size = new System.Drawing.Size(958, 23);
        pnlVer.TabIndex = 5;
        // 
        // lblSystemType
        // 
        lblSystemType.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        lblSystemType.Location = new System.Drawing.Point(374, 4);
        lblSystemType.Name = "lblSystemType";
        lblSystemType.Size = new System.Drawing.Size(112, 15);
        lblSystemType.TabIndex = 13;
        lblSystemType.Text = "System Type : ";
        lblSystemType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblDBAddress
        // 
        lblDBAddress.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        lblDBAddress.Location = new System.Drawing.Point(122, 4);
        lblDBAddress.Name = "lblDBAddress";
        lblDBAddress.Size = new System.Drawing.Size(244, 15);
        lblDBAddress.TabIndex = 12;
        lblDBAddress.Text = "Database : 127.0.0.1";
        lblDBAddress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblWatchdog
        // 
        lblWatchdog.AutoSize = true;
        lblWatchdog.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        lblWatchdog.ForeColor = System.Drawing.Color.Blue;
        lblWatchdog.Location = new System.Drawing.Point(3, 5);
        lblWatchdog.Name = "lblWatchdog";
        lblWatchdog.Size = new System.Drawing.Size(81, 15);
        lblWatchdog.TabIndex = 11;
        lblWatchdog.Text = "lblWatchdog";
        // 
        // lblLogicVer
        // 
        lblLogicVer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        lblLogicVer.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        lblLogicVer.Location = new System.Drawing.Point(784, 4);
        lblLogicVer.Name = "lblLogicVer";
        lblLogicVer.Size = new System.Drawing.Size(170, 15);
        lblLogicVer.TabIndex = 10;
        lblLogicVer.Text = "lblLogicVer";
        lblLogicVer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        // 
        // lblMainVer
        // 
        lblMainVer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        lblMainVer.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        lblMainVer.Location = new System.Drawing.Point(603, 5);
        lblMainVer.Name = "lblMainVer";
        lblMainVer.Size = new System.Drawing.Size(170, 15);
        lblMainVer.TabIndex = 9;
        lblMainVer.Text = "lblMainVer";
        lblMainVer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        // 
        // lstLog
        // 
        lstLog.BackColor = System.Drawing.Color.WhiteSmoke;
        lstLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
        lstLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { TxnTime, Log });
        lstLog.Font = new System.Drawing.Font("Cascadia Code", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        lstLog.FullRowSelect = true;
        lstLog.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
        lstLog.LabelWrap = false;
        lstLog.Location = new System.Drawing.Point(0, 3);
        lstLog.MultiSelect = false;
        lstLog.Name = "lstLog";
        lstLog.Size = new System.Drawing.Size(956, 214);
        lstLog.TabIndex = 4;
        lstLog.UseCompatibleStateImageBehavior = false;
        lstLog.View = System.Windows.Forms.View.Details;
        // 
        // TxnTime
        // 
        TxnTime.Width = 100;
        // 
        // Log
        // 
        Log.Width = 660;
        // 
        // FrmMain
        // 
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        BackColor = System.Drawing.SystemColors.Window;
        ClientSize = new System.Drawing.Size(972, 565);
        Controls.Add(splitContainer1);
        Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
        MaximizeBox = false;
        Name = "FrmMain";
        Padding = new System.Windows.Forms.Padding(6);
        Text = "FrmMain";
        splitContainer1.Panel1.ResumeLayout(false);
        splitContainer1.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
        splitContainer1.ResumeLayout(false);
        splitContainer2.Panel1.ResumeLayout(false);
        splitContainer2.Panel1.PerformLayout();
        splitContainer2.Panel2.ResumeLayout(false);
        splitContainer2.Panel2.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainer2).EndInit();
        splitContainer2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)grdEQP).EndInit();
        ((System.ComponentModel.ISupportInitialize)grdRPC).EndInit();
        pnlCommander.ResumeLayout(false);
        pnlCommander.PerformLayout();
        pnlVer.ResumeLayout(false);
        pnlVer.PerformLayout();
        ResumeLayout(false);
    }

    private System.Windows.Forms.SplitContainer splitContainer1;
    private System.Windows.Forms.SplitContainer splitContainer2;
    private System.Windows.Forms.Label lblEqpTitle;
    private System.Windows.Forms.DataGridView grdEQP;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.DataGridView grdRPC;
    private System.Windows.Forms.Panel pnlVer;
    private System.Windows.Forms.ColumnHeader TxnTime;
    private System.Windows.Forms.ColumnHeader Log;
    private System.Windows.Forms.Panel pnlCommander;
    private System.Windows.Forms.Label lblMainVer;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label lblWatchdog;
    internal System.Windows.Forms.Label lblLogicVer;
    internal System.Windows.Forms.TextBox txtCommander;
    internal System.Windows.Forms.ListView lstLog;
    private System.Windows.Forms.Label lblDBAddress;
    private System.Windows.Forms.Label lblSystemType;
}
