using System.Diagnostics;
using System.Windows.Forms;

namespace DrataVio
{
    /// <summary>
    /// Tells the user that a newer build of the add-in is available and links to Constants.RTD_LINK.
    /// </summary>
    public class UpdateAvailableForm : Form
    {
        public UpdateAvailableForm()
        {
            Text = "DrataVio";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(360, 110);

            Label message = new Label();
            message.Text = "A new version of the add-in is available.";
            message.SetBounds(12, 12, 336, 20);

            LinkLabel link = new LinkLabel();
            link.Text = Constants.RTD_LINK;
            link.SetBounds(12, 38, 336, 20);
            link.LinkClicked += (sender, e) => Process.Start(Constants.RTD_LINK);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(273, 75, 75, 25);

            Controls.Add(message);
            Controls.Add(link);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
