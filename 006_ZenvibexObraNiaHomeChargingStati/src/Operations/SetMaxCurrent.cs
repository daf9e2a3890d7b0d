/*
 * Form that turns the typed value into MaxCurrent when its OK-result button is clicked, so the
 * property is set before the dialog closes.
 */
using System;
using System.Windows.Forms;
namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    public partial class SetMaxCurrent : Form
    {
        public SetMaxCurrent()
        {
            InitializeComponent();
        }
        private void btnSetCurrent_Click(object sender, EventArgs e)
        {
            int intMaxCur = 0;
            try
            {
                // Zero, negative or non-numeric text (e.g. "abc" throws) leaves MaxCurrent at 0;
                // "16" gives 16.
                intMaxCur = int.Parse(txtMaxCurrent.Text);
                if (intMaxCur > 0)
                    MaxCurrent = (ushort)intMaxCur;
                else
                    MaxCurrent = 0;
            }
            catch { MaxCurrent = 0; }
        }
        public ushort MaxCurrent { get; private set; }
    }
}
