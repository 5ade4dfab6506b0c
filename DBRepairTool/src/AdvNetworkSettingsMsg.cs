/*
 * Builds a fixed-size modal dialog that shows a message above Yes and No buttons. ShowDialog
 * returns OK for Yes or Enter, and Cancel for No, Escape or the window's close box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DBRepairTool
{
    /// <summary>
    /// Shows a message with Yes and No; Yes answers OK.
    /// </summary>
    public class AdvNetworkSettingsMsg : Form
    {
        public AdvNetworkSettingsMsg(string message)
        {
            Text = "Company File Repair Tool";
            ClientSize = new Size(520, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // AutoSize is off for a Label made in code, so the message wraps inside this 496 by
            // 170 area above the buttons.
            Controls.Add(new Label { Text = message, Location = new Point(12, 12), Size = new Size(496, 170) });
            Button yes = new Button { Text = "Yes", DialogResult = DialogResult.OK, Location = new Point(340, 190) };
            Button no = new Button { Text = "No", DialogResult = DialogResult.Cancel, Location = new Point(430, 190) };
            Controls.Add(yes);
            Controls.Add(no);
            // Enter presses Yes and Escape presses No, so the keyboard gives the same results as
            // the buttons.
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
