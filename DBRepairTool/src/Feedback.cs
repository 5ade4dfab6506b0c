/*
 * Builds a fixed-size dialog with a multi-line text box; Send hands the trimmed text, tagged
 * "Feedback" and the running assembly's version, to the background sender in
 * FDTUploadDataToQuickbase and then closes, while Cancel just closes.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace DBRepairTool
{
    /// <summary>
    /// Takes the user's words and sends them as a feedback record.
    /// </summary>
    public class Feedback : Form
    {
        private readonly TextBox FeedbackText = new TextBox();

        public Feedback()
        {
            Text = "Send feedback";
            ClientSize = new Size(420, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Controls.Add(new Label { Text = "Tell us about your experience with the tool:", Location = new Point(12, 12), AutoSize = true });
            FeedbackText.Multiline = true;
            FeedbackText.Location = new Point(12, 36);
            FeedbackText.Size = new Size(396, 130);
            Controls.Add(FeedbackText);
            Button send = new Button { Text = "Send", Location = new Point(252, 180) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 180) };
            send.Click += SendButton_Click;
            cancel.Click += (sender, e) => Close();
            Controls.Add(send);
            Controls.Add(cancel);
            // Setting CancelButton makes the Escape key press the Cancel button, so Escape also
            // closes the dialog.
            CancelButton = cancel;
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            // Text that is empty or only whitespace sends nothing, but the dialog still closes
            // below.
            if (FeedbackText.Text.Trim().Length > 0)
            {
                // The record is queued on a pool thread, so Close runs at once without waiting,
                // and a failed send shows up only in the log.
                new FDTUploadDataToQuickbase.FDTUploadDataToQuickbase().LogToolLaunchAndFeedbackToQuickbaseAsync("Feedback",
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(), FeedbackText.Text.Trim());
            }
            Close();
        }
    }
}
