/*
 * Builds and shows a modal, fixed-size dialog with a title row, a read-only scrolling message and
 * a right-aligned button row, and returns the dialog's result. The primary button returns OK and
 * is also the Enter-key button. A Cancel button, which is also the Escape-key button, is added
 * only for OKCancel. The theme is applied before the window is shown, and the window chrome is
 * applied once it appears.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Xt660 {
    public static class Prompt {
        public static DialogResult Show(IWin32Window owner, string message,
            string title, MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) {
            using (Form window = new Form {
                Text = "XT660 · " + title, ClientSize = new Size(600, 420),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, Font = Theme.Body(11f),
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ShowIcon = false
            }) {
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 3, ColumnCount = 1 };
                // The title row is 48 px and the button row is 44 px, so the message takes the
                // rest of the fixed 600×420 area and scrolls when it is long.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

                root.Controls.Add(new Label { Text = title, Font = Theme.Display(20), Dock = DockStyle.Fill, UseCompatibleTextRendering = true });
                root.Controls.Add(new RichTextBox { Text = message, ReadOnly = true, BorderStyle = BorderStyle.None, Tag = "muted", Font = Theme.Body(11f), Dock = DockStyle.Fill, ScrollBars = RichTextBoxScrollBars.Vertical, TabStop = false, DetectUrls = false });

                // With right-to-left flow, the first control added (the primary button) sits at
                // the far right, and Cancel sits to its left.
                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                // The title "Confirm write" relabels the primary button as "Write ECU"; any other
                // title gives "OK".
                ModernButton primary = new ModernButton { Text = title == "Confirm write" ? "Write ECU" : "OK", Primary = true, Width = 125, Height = 36, DialogResult = DialogResult.OK };
                actions.Controls.Add(primary);
                window.AcceptButton = primary;
                if (buttons == MessageBoxButtons.OKCancel) {
                    ModernButton cancel = new ModernButton { Text = "Cancel", Width = 100, Height = 36, DialogResult = DialogResult.Cancel, Margin = new Padding(0,0,12,0) };
                    actions.Controls.Add(cancel);
                    window.CancelButton = cancel;
                    // Focus is set in Shown because a control that is not yet visible cannot take
                    // focus.
                    if (defaultButton == MessageBoxDefaultButton.Button2) window.Shown += delegate { cancel.Focus(); };
                }
                root.Controls.Add(actions);
                window.Controls.Add(root);
                Theme.Apply(window);
                window.Shown += delegate { Theme.Chrome(window); };
                return window.ShowDialog(owner);
            }
        }
    }
}
