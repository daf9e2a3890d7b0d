namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    partial class SetMaxCurrent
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
            this.label1 = new System.Windows.Forms.Label();
            this.txtMaxCurrent = new System.Windows.Forms.TextBox();
            this.btnSetCurrent = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(3, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 20);
            this.label1.Text = "Set to: ";
            // 
            // txtMaxCurrent
            // 
            this.txtMaxCurrent.Location = new System.Drawing.Point(54, 10);
            this.txtMaxCurrent.Name = "txtMaxCurrent";
            this.txtMaxCurrent.Size = new System.Drawing.Size(100, 23);
            this.txtMaxCurrent.TabIndex = 1;
            this.txtMaxCurrent.Text = "9";
            // 
            // btnSetCurrent
            // 
            this.btnSetCurrent.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSetCurrent.Location = new System.Drawing.Point(4, 48);
            this.btnSetCurrent.Name = "btnSetCurrent";
            this.btnSetCurrent.Size = new System.Drawing.Size(150, 20);
            this.btnSetCurrent.TabIndex = 2;
            this.btnSetCurrent.Text = "Set Max Current";
            this.btnSetCurrent.Click += new System.EventHandler(this.btnSetCurrent_Click);
            // 
            // SetMaxCurrent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.btnSetCurrent);
            this.Controls.Add(this.txtMaxCurrent);
            this.Controls.Add(this.label1);
            this.Name = "SetMaxCurrent";
            this.Text = "SetMaxCurrent";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtMaxCurrent;
        private System.Windows.Forms.Button btnSetCurrent;
    }
}
