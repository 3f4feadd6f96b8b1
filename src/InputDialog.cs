/*
 * A small prompt window with a caption, a label above one text box, and OK/Cancel buttons whose
 * DialogResult values close the form when clicked; the caller reads InputText after it closes.
 */
using System.Windows.Forms;

namespace Folder_eco
{
    public partial class InputDialog : Form
    {
        private readonly TextBox _tb = new TextBox { Dock = DockStyle.Top, Name = "txtInput" };
        private readonly Button _ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        private readonly Button _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };

        public string InputText => _tb.Text;

        public InputDialog(string title, string label)
        {
            Text = title;
            Width = 420; Height = 140;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

            var lbl = new Label { Text = label, Dock = DockStyle.Top, Padding = new Padding(8), AutoSize = true };
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            panel.Controls.Add(_cancel);
            panel.Controls.Add(_ok);

            // Docked controls are laid out from the last added backward, so the label takes the
            // top edge first, the text box sits under it, and the panel stays at the bottom.
            Controls.Add(panel);
            Controls.Add(_tb);
            Controls.Add(lbl);

            // Enter presses OK and Esc presses Cancel.
            AcceptButton = _ok;
            CancelButton = _cancel;
        }
    }
}
