using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
	{
	/// <summary>
	/// An empty window with no controls; it only sets its size, title and maximized state.
	/// </summary>
	public class ModbusSimulatorForm : Form
		{
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose (bool disposing)
			{
			// components stays null unless the designer adds components, so the check avoids a
			// null dereference.
			if (disposing && (components != null))
				{
				components.Dispose();
				}
			base.Dispose (disposing);
			}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
			{
			// Layout is suspended while the properties are set and resumed without forcing an
			// immediate layout pass.
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF (96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size (638, 455);
			this.Name = "ModbusSimulatorForm";
			this.Text = "Modbus simulator control";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.ResumeLayout (false);
			}

		#endregion Windows Form Designer generated code

		private System.ComponentModel.IContainer components = null;

		public ModbusSimulatorForm ()
			{
			InitializeComponent();
			}
		}
	}
