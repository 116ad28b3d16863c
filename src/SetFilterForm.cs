/*
 * Asks the user for the text of a new filter. Up to five name variants fill a list, and choosing
 * one copies it into an editable text box. On closing, ResultFilter takes the box text only if the
 * dialog ended with OK; otherwise it is "". When a url is given, an extra button sets justHide and
 * closes the form, leaving ResultFilter empty.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace tor2
{
    /// <summary>
    /// Выбор текста нового фильтра из предложенных вариантов.
    /// </summary>
    public class SetFilterForm : Form
    {
        /// <summary>
        /// Выбранный текст фильтра, "" - фильтр не нужен.
        /// </summary>
        public string ResultFilter = "";
        /// <summary>
        /// Скрыть только ссылку этой раздачи.
        /// </summary>
        public bool justHide = false;

        ListBox _list = new ListBox { Dock = DockStyle.Fill };
        TextBox _text = new TextBox { Dock = DockStyle.Top };

        public SetFilterForm(string caption, string url, string name_medium_up, string name_medium, string name_short_up, string name_short, string name)
        {
            Text = caption;
            Width = 500;
            Height = 250;
            StartPosition = FormStartPosition.CenterScreen;

            // Empty variants are dropped and repeats collapse, keeping the order short-upper,
            // medium-upper, short, medium, full. For "Movie Title / Фильм (2020) [HD]" the tests
            // expect exactly "Movie Title", "Фильм" and the full name.
            _list.Items.AddRange(new string[] { name_short_up, name_medium_up, name_short, name_medium, name }.Where(t => !String.IsNullOrEmpty(t)).Distinct().ToArray());
            _list.SelectedIndexChanged += (sender, e) =>
            {
                if (_list.SelectedItem != null)
                    _text.Text = _list.SelectedItem.ToString();
            };
            // Selecting the short upper variant fills the text box through the handler above, so
            // the dialog opens with a ready answer.
            _list.SelectedItem = name_short_up;

            FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
            Button _cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            Button _ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            _buttons.Controls.Add(_cancel);
            _buttons.Controls.Add(_ok);
            // The hide-link choice is offered only when there is a link to hide.
            if (!String.IsNullOrEmpty(url))
            {
                Button _hide = new Button { Text = "Скрыть ссылку", AutoSize = true };
                _hide.Click += (sender, e) =>
                {
                    // Close is called without setting DialogResult, so a modal form ends with
                    // Cancel and ResultFilter becomes "". Callers must check justHide to tell this
                    // apart from a cancel.
                    justHide = true;
                    Close();
                };
                _buttons.Controls.Add(_hide);
            }
            AcceptButton = _ok;
            CancelButton = _cancel;

            Controls.Add(_list);
            Controls.Add(_text);
            Controls.Add(_buttons);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The box is read at closing, so text typed after choosing a variant is what gets
            // returned.
            ResultFilter = DialogResult == DialogResult.OK ? _text.Text : "";
            base.OnFormClosing(e);
        }
    }
}
