/*
 * Base of the add-in's dialogs. A subclass passes its caption to the constructor and calls AddRow
 * once per field, which puts a label, the field and an optional browse button into a three-column
 * table above the OK and Cancel buttons. OK runs the subclass's OnOk, which decides whether to
 * close. Cancel and Close only set the DialogResult of the form that hosts the control, so they do
 * nothing while the control sits on no form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValleTia.GUISupport
{
    /// <summary>
    /// Content of a dialog shown through DialogBox: labelled rows above OK and Cancel.
    /// </summary>
    public abstract class DialogCtrl : UserControl
    {
        readonly TableLayoutPanel _rows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Padding = new Padding(8) };

        protected DialogCtrl(string caption)
        {
            Text = caption;
            Size = new Size(480, 150);
            // The label and browse columns size to their content, and the field column takes all
            // remaining width, so fields stretch with the dialog.
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var ok = new Button { Name = "OK", Text = "OK" };
            // OK does not close the dialog by itself. The subclass's OnOk must call Close, which
            // lets it keep the dialog open on bad input.
            ok.Click += (s, e) => OnOk();
            var cancel = new Button { Name = "Cancel", Text = "Cancel" };
            cancel.Click += (s, e) => Close(DialogResult.Cancel);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            // With right-to-left flow, the first button added sits rightmost, so Cancel ends up to
            // the right of OK.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            Controls.Add(_rows);
            Controls.Add(buttons);
        }

        protected abstract void OnOk();

        /// <summary>
        /// Adds a label and its field; a folder field gets a button that browses for the folder.
        /// </summary>
        protected void AddRow(string label, Control field, bool folder)
        {
            field.Dock = DockStyle.Fill;
            // The table fills cell by cell across three columns, so each call must add exactly
            // three controls to keep later rows aligned. That is why the browse button is always
            // added and is only hidden when the field is not a folder.
            _rows.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            _rows.Controls.Add(field);
            var browse = new Button { Text = "...", Width = 30, Visible = folder };
            browse.Click += (s, e) =>
            {
                // The chosen path replaces the field's text, and cancelling the browser leaves the
                // text unchanged.
                using (var dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        field.Text = dialog.SelectedPath;
                }
            };
            _rows.Controls.Add(browse);
        }

        protected void Close(DialogResult result)
        {
            // Setting DialogResult on a modally shown form closes that form.
            var form = FindForm();
            if (form != null)
                form.DialogResult = result;
        }
    }
}
