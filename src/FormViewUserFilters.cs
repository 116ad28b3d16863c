/*
 * Shows the user's saved filters as editable grids and writes them back to disk. Two DataSets with
 * the same structure are filled from filters.xml and filters_url.xml; a missing file leaves its
 * tables empty. Four tables are bound to grids on separate tabs, so edits and deletions change the
 * DataTables directly. Nothing reaches disk until OK, which commits pending edits and writes both
 * files; Cancel closes without saving.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace tor2
{
    /// <summary>
    /// Просмотр и правка всех сохранённых фильтров пользователя (filters.xml, filters_url.xml).
    /// </summary>
    public class FormViewUserFilters : Form
    {
        /// <summary>
        /// Both sets come from the same GetSaveStruct call, so each holds every table. Only
        /// UserShow, UserHide and UserHideTemp are used from this one; only UserHideUrl is used
        /// from _urls.
        /// </summary>
        DataSet _filters = CategoryEntry.filter.GetSaveStruct();
        DataSet _urls = CategoryEntry.filter.GetSaveStruct();

        public FormViewUserFilters()
        {
            Text = "Фильтры пользователя";
            Width = 600;
            Height = 450;
            StartPosition = FormStartPosition.CenterScreen;

            // IgnoreSchema reads the data into the structure already built by GetSaveStruct,
            // rather than into a schema taken from the file.
            if (File.Exists("filters.xml"))
                _filters.ReadXml("filters.xml", XmlReadMode.IgnoreSchema);
            if (File.Exists("filters_url.xml"))
                _urls.ReadXml("filters_url.xml", XmlReadMode.IgnoreSchema);

            TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
            AddGrid(_tabs, "Избранное", _filters.Tables["UserShow"]);
            AddGrid(_tabs, "Скрыть по имени", _filters.Tables["UserHide"]);
            AddGrid(_tabs, "Скрыть временно", _filters.Tables["UserHideTemp"]);
            AddGrid(_tabs, "Скрытые ссылки", _urls.Tables["UserHideUrl"]);

            FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
            Button _cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel };
            Button _ok = new Button { Text = "OK" };
            // OK has no DialogResult of its own, so saving finishes before the handler sets
            // DialogResult and the form closes.
            _ok.Click += (sender, e) =>
            {
                // Validate commits the cell being edited, and EndCurrentEdit pushes the current
                // row into its table; without these steps a row still being typed would not be
                // written.
                Validate();
                foreach (DataTable _t in _filters.Tables)
                    BindingContext[_t].EndCurrentEdit();
                BindingContext[_urls.Tables["UserHideUrl"]].EndCurrentEdit();
                _filters.WriteXml("filters.xml");
                // Only the url table is written here, so filters_url.xml never holds the other
                // tables of _urls.
                _urls.Tables["UserHideUrl"].WriteXml("filters_url.xml");
                DialogResult = DialogResult.OK;
            };
            _buttons.Controls.Add(_cancel);
            _buttons.Controls.Add(_ok);
            CancelButton = _cancel;

            Controls.Add(_tabs);
            Controls.Add(_buttons);
        }

        void AddGrid(TabControl tabs, string caption, DataTable table)
        {
            TabPage _page = new TabPage(caption);
            _page.Controls.Add(new DataGridView { Dock = DockStyle.Fill, DataSource = table, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill });
            tabs.TabPages.Add(_page);
        }
    }
}
