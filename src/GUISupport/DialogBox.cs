using System.Windows.Forms;

namespace ValleTia.GUISupport
{
    public static class DialogBox
    {
        /// <summary>
        /// Shows the control in a modal dialog titled with its Text; the control closes the dialog
        /// through its form.
        /// </summary>
        public static DialogResult Show(Control control)
        {
            using (var form = new Form())
            {
                form.Text = control.Text;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = control.Size;
                control.Dock = DockStyle.Fill;
                form.Controls.Add(control);
                return form.ShowDialog();
            }
        }
    }
}
