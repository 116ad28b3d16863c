/*
 * Edits the list of tracker settings stored as rows of one DataTable kept in settings.xml, and
 * turns a row into a tracker object. SettingWindow loads the table, wraps each row in a
 * TrackerSettingsEntry and binds that list to the grid, which edits rows through the wrappers'
 * properties. On closing or on button1, rows with no wrapper in the list are deleted, detached
 * rows from newly added entries are put into the table, and the DataSet is written. MoveTracker
 * reorders an entry by copying its row into a new row placed beside its neighbour, keeping table
 * order and list order in step. TrackerSettingsEntry's static ds and table are shared by all
 * callers, so LoadTable must run before SaveTable or the parameterless constructor can work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace tor2
{
    /// <summary>
    /// Логика взаимодействия для SettingWindow.xaml
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// The grid's source; its order is the display order and, after moves, matches the table's
        /// row order.
        /// </summary>
        List<TrackerSettingsEntry> _data = new List<TrackerSettingsEntry>();
        public SettingWindow()
        {
            InitializeComponent();
            _data.Clear();
            // LoadTable clears the shared DataSet and re-reads it from disk, so any unsaved
            // in-memory changes are discarded here.
            TrackerSettingsEntry.LoadTable();
            foreach (DataRow r in TrackerSettingsEntry.table.Rows)
                _data.Add(new TrackerSettingsEntry(r));
            datagrid1.ItemsSource = _data;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Select() returns a snapshot of the current rows, so deleting inside the loop is
            // allowed. A row with no wrapper in _data was removed in the grid; Delete drops an
            // Added row at once and marks any other row Deleted, so it is left out of the written
            // XML.
            foreach (DataRow _r in TrackerSettingsEntry.table.Select())
            {
                if (!_data.Any(t => t.Row == _r))
                {
                    _r.Delete();
                }
            }
            foreach (TrackerSettingsEntry s in _data)
            {
                // Entries made by the parameterless constructor, for example when the grid adds a
                // line, hold a Detached row that must be added before saving or it is lost.
                if (s.Row.RowState == DataRowState.Detached)
                {
                    TrackerSettingsEntry.table.Rows.Add(s.Row);
                }
            }

            TrackerSettingsEntry.SaveTable();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // The same sync as on closing, so settings can be saved while the window stays open.
            foreach (DataRow _r in TrackerSettingsEntry.table.Select())
            {
                if (!_data.Any(t => t.Row == _r))
                {
                    _r.Delete();
                }
            }
            foreach (TrackerSettingsEntry s in _data)
            {
                if (s.Row.RowState == DataRowState.Detached)
                {
                    TrackerSettingsEntry.table.Rows.Add(s.Row);
                }
            }

            TrackerSettingsEntry.SaveTable();
        }


        private DataRow GetRow(object item)
        {
            // Returns null for no item or for anything that is not an entry, such as the grid's
            // new-item placeholder.
            if (item == null)
                return null;
            if (!(item is TrackerSettingsEntry))
                return null;

            return (item as TrackerSettingsEntry).Row;
        }

        private void ButtonMoveUp_Click(object sender, RoutedEventArgs e)
        {
            // A new MoveTracker is built per click from the current selection; the grid is
            // refreshed only when a move actually happened.
            MoveTracker mt = new MoveTracker(datagrid1.SelectedItem, _data);
            if (mt.MoveUp())
                datagrid1.Items.Refresh();
        }

        private void ButtonMoveDown_Click(object sender, RoutedEventArgs e)
        {
            MoveTracker mt = new MoveTracker(datagrid1.SelectedItem, _data);
            if (mt.MoveDown())
                datagrid1.Items.Refresh();
        }
        /// <summary>
        /// rowIndex is the entry's position in _data, not in the table, and stays -1 unless an
        /// entry is selected and its row is in the table; so with no selection or an unsaved row
        /// both moves return false.
        /// </summary>
        class MoveTracker
        {
            TrackerSettingsEntry _e = null;
            DataRow _r = null;
            int rowIndex = -1;
            List<TrackerSettingsEntry> _data;
            public MoveTracker(object item, List<TrackerSettingsEntry> _data)
            {
                this._data = _data;
                _e = item as TrackerSettingsEntry;
                if (_e != null)
                    _r = _e.Row;
                if (_r != null && TrackerSettingsEntry.table.Rows.IndexOf(_r) >= 0)
                    rowIndex = _data.IndexOf(_e);
            }

            /// <summary>
            /// Copies every column of the selected row into a fresh row and removes the original
            /// from the table. The caller must insert the copy and point the entry's Row at it, or
            /// the entry keeps a row that is no longer in the table.
            /// </summary>
            public DataRow NewRow()
            {
                var newrow = TrackerSettingsEntry.table.NewRow();

                foreach (DataColumn c in TrackerSettingsEntry.table.Columns)
                    newrow[c] = _r[c];

                TrackerSettingsEntry.table.Rows.Remove(_r);
                return newrow;
            }

            public bool MoveUp()
            {
                // Needs an entry above whose row is in the table. Its index is read after the
                // selected row is removed, so inserting there puts the copy just before it.
                // Example: table A,B,C with B selected (rowIndex 1): removing B gives A,C; A is at
                // 0; inserting at 0 gives B,A,C, and the list becomes B,A,C.
                if (rowIndex <= 0 || TrackerSettingsEntry.table.Rows.IndexOf(_data[rowIndex - 1].Row) < 0) return false;

                var newrow = NewRow();
                TrackerSettingsEntry.table.Rows.InsertAt(newrow, TrackerSettingsEntry.table.Rows.IndexOf(_data[rowIndex - 1].Row));

                _data.Remove(_e);
                _data.Insert(rowIndex - 1, _e);

                // From here grid edits go to the copy, which is the row now in the table.
                _e.Row = newrow;
                return true;
            }
            public bool MoveDown()
            {
                if (rowIndex < 0) return false;
                // Needs an entry below whose row is in the table; +1 places the copy just after
                // it. Example: table A,B,C with B selected: removing B gives A,C; C is at 1;
                // inserting at 2 gives A,C,B.
                if (_data.Count <= rowIndex + 1 || TrackerSettingsEntry.table.Rows.IndexOf(_data[rowIndex + 1].Row) < 0) return false;

                var newrow = NewRow();
                TrackerSettingsEntry.table.Rows.InsertAt(newrow, TrackerSettingsEntry.table.Rows.IndexOf(_data[rowIndex + 1].Row) + 1);

                _data.Remove(_e);
                _data.Insert(rowIndex + 1, _e);

                _e.Row = newrow;
                return true;
            }
        }
        private void Datagrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void label1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hands the label's text to Process.Start, which opens it with the shell's default
            // handler, for example a link shown in the label.
            Process.Start((sender as Label).Content.ToString());
        }
    }

    /// <summary>
    /// Базовый класс отображения и обработки данных
    /// </summary>
    public class TrackerSettingsEntry
    {
        /// <summary>
        /// Shared by every instance. After LoadTable, table is the first table of ds; if nothing
        /// was loaded, the first wrapped row's table is used instead.
        /// </summary>
        public static DataSet ds = null;        // таблица, хранящая все данные
        public static DataTable table = null;   // таблица, хранящая все данные
        public DataRow Row = null;              // строка конкретной записи

        public bool Enabled
        {
            // Bool getters read DBNull as false, so a row where the column has no value shows as
            // unchecked.
            get { return Row["Enabled"] != DBNull.Value ? (bool)Row["Enabled"] : false; }
            set { Row["Enabled"] = value; }
        }

        public string Name
        {
            // String getters return an empty string for DBNull, because DBNull.ToString gives an
            // empty string.
            get { return Row["Name"].ToString(); }
            set { Row["Name"] = value; }
        }
        public string SearchTemplate
        {
            get { return Row["SearchTemplate"].ToString(); }
            set { Row["SearchTemplate"] = value; }
        }

        public string LogonSettings_P1_key
        {
            get { return Row["LogonSettings_P1_key"].ToString(); }
            set { Row["LogonSettings_P1_key"] = value; }
        }
        public string LogonSettings_P1_value
        {
            get { return Row["LogonSettings_P1_value"].ToString(); }
            set { Row["LogonSettings_P1_value"] = value; }
        }

        public string LogonSettings_P2_key
        {
            get { return Row["LogonSettings_P2_key"].ToString(); }
            set { Row["LogonSettings_P2_key"] = value; }
        }
        public string LogonSettings_P2_value
        {
            get { return Row["LogonSettings_P2_value"].ToString(); }
            set { Row["LogonSettings_P2_value"] = value; }
        }

        public string LogonSettings_P3_key
        {
            get { return Row["LogonSettings_P3_key"].ToString(); }
            set { Row["LogonSettings_P3_key"] = value; }
        }
        public string LogonSettings_P3_value
        {
            get { return Row["LogonSettings_P3_value"].ToString(); }
            set { Row["LogonSettings_P3_value"] = value; }
        }


        public string LogonSettings_Url
        {
            get { return Row["LogonSettings_Url"].ToString(); }
            set { Row["LogonSettings_Url"] = value; }
        }
        public string LogonSettings_capcha_regex
        {
            get { return Row["LogonSettings_capcha_regex"].ToString(); }
            set { Row["LogonSettings_capcha_regex"] = value; }
        }
        public string LogonSettings_capcha_key
        {
            get { return Row["LogonSettings_capcha_key"].ToString(); }
            set { Row["LogonSettings_capcha_key"] = value; }
        }


        public bool LogonSettings_useProxy
        {
            get { return Row["LogonSettings_useProxy"] != DBNull.Value ? (bool)Row["LogonSettings_useProxy"] : false; }
            set { Row["LogonSettings_useProxy"] = value; }
        }

        public bool categoriesParse_cache
        {
            get { return Row["categoriesParse_cache"] != DBNull.Value ? (bool)Row["categoriesParse_cache"] : false; }
            set { Row["categoriesParse_cache"] = value; }
        }

        public string categoriesParse_startUrl
        {
            get { return Row["categoriesParse_startUrl"].ToString(); }
            set { Row["categoriesParse_startUrl"] = value; }
        }
        public string categoriesParse_parseStart
        {
            get { return Row["categoriesParse_parseStart"].ToString(); }
            set { Row["categoriesParse_parseStart"] = value; }
        }
        public string categoriesParse_parseEnd
        {
            get { return Row["categoriesParse_parseEnd"].ToString(); }
            set
            {
                Row["categoriesParse_parseEnd"] = value;
            }
        }

        public string categoriesParse_parseRegex
        {
            get { return Row["categoriesParse_parseRegex"].ToString(); }
            set { Row["categoriesParse_parseRegex"] = value; }
        }
        public string categoriesParse_replace_url
        {
            get { return Row["categoriesParse_replace_url"].ToString(); }
            set { Row["categoriesParse_replace_url"] = value; }
        }
        public string categoriesParse_replace_url_value
        {
            get { return Row["categoriesParse_replace_url_value"].ToString(); }
            set { Row["categoriesParse_replace_url_value"] = value; }
        }
        public string categoriesParse_template_url
        {
            get { return Row["categoriesParse_template_url"].ToString(); }
            set { Row["categoriesParse_template_url"] = value; }
        }
        public string categoriesParse_template_searchUrl
        {
            get { return Row["categoriesParse_template_searchUrl"].ToString(); }
            set { Row["categoriesParse_template_searchUrl"] = value; }
        }
        public bool categoriesParse_CodeSearchQuery
        {
            get { return Row["categoriesParse_CodeSearchQuery"] != DBNull.Value ? (bool)Row["categoriesParse_CodeSearchQuery"] : false; }
            set { Row["categoriesParse_CodeSearchQuery"] = value; }
        }

        public string torrentsParse_startUrl
        {
            get { return Row["torrentsParse_startUrl"].ToString(); }
            set { Row["torrentsParse_startUrl"] = value; }
        }
        public int torrentsParse_MaxCount
        {
            // An empty MaxCount reads as 50.
            get { return Row["torrentsParse_MaxCount"] != DBNull.Value ? (int)Row["torrentsParse_MaxCount"] : 50; }
            set { Row["torrentsParse_MaxCount"] = value; }
        }
        public string torrentsParse_parseStart
        {
            get { return Row["torrentsParse_parseStart"].ToString(); }
            set { Row["torrentsParse_parseStart"] = value; }
        }
        public string torrentsParse_parseEnd
        {
            get { return Row["torrentsParse_parseEnd"].ToString(); }
            set
            {
                Row["torrentsParse_parseEnd"] = value;
            }
        }

        public string torrentsParse_parseRegex
        {
            get { return Row["torrentsParse_parseRegex"].ToString(); }
            set { Row["torrentsParse_parseRegex"] = value; }
        }
        public string torrentsParse_template_url
        {
            get { return Row["torrentsParse_template_url"].ToString(); }
            set { Row["torrentsParse_template_url"] = value; }
        }
        public string torrentsParse_template_detals
        {
            get { return Row["torrentsParse_template_detals"].ToString(); }
            set { Row["torrentsParse_template_detals"] = value; }
        }
        public string torrentsParse_parseDateFormat
        {
            get { return Row["torrentsParse_parseDateFormat"].ToString(); }
            set { Row["torrentsParse_parseDateFormat"] = value; }
        }


        public string torrentsParse_nextRegex
        {
            get { return Row["torrentsParse_nextRegex"].ToString(); }
            set { Row["torrentsParse_nextRegex"] = value; }
        }
        public string LogoffUrl
        {
            get { return Row["LogoffUrl"].ToString(); }
            set { Row["LogoffUrl"] = value; }
        }

        /// <summary>
        /// Создание экземпляра трекера для рэспарсинга или другой обработки на основе данных таблицы
        /// </summary>
        /// <returns>созданный экземпляр класса TrackerViewClass</returns>
        public TrackerViewClass CreateTracker()
        {
            // Copies each stored column into a new tracker, so later edits to the row do not reach
            // a tracker made earlier. capcha_value always starts empty because it is not a column;
            // the torrent parser also gets the tracker's name.
            var t = new TrackerViewClass(Name);
            t.SearchTemplate = SearchTemplate;
            t.LogoffUrl = LogoffUrl;
            t.setLogon = new TrackerViewClass.LogonSettings()
            {
                Url = LogonSettings_Url,
                P1_value = LogonSettings_P1_value,
                P1_key = LogonSettings_P1_key,
                P2_value = LogonSettings_P2_value,
                P2_key = LogonSettings_P2_key,
                P3_value = LogonSettings_P3_value,
                P3_key = LogonSettings_P3_key,
                capcha_key = LogonSettings_capcha_key,
                capcha_value = "",
                capcha_regex = LogonSettings_capcha_regex,
                useProxy = LogonSettings_useProxy
            };
            t.categoriesParse = new TrackerViewClass.CategoriesParseClass()
            {
                cache = categoriesParse_cache,
                startUrl = categoriesParse_startUrl,
                parseStart = categoriesParse_parseStart,
                parseEnd = categoriesParse_parseEnd,
                parseRegex = categoriesParse_parseRegex,
                replace_url = categoriesParse_replace_url,
                replace_url_value = categoriesParse_replace_url_value,
                template_url = categoriesParse_template_url,
                template_searchUrl = categoriesParse_template_searchUrl,
                CodeSearchQuery = categoriesParse_CodeSearchQuery
            };
            t.torrentsParse = new TrackerViewClass.TorrentsParseClass(t.TrackerName)
            {
                startUrl = torrentsParse_startUrl,
                parseStart = torrentsParse_parseStart,
                parseEnd = torrentsParse_parseEnd,
                parseRegex = torrentsParse_parseRegex,
                parseDateFormat = torrentsParse_parseDateFormat,
                nextRegex = torrentsParse_nextRegex,
                template_url = torrentsParse_template_url,
                template_detals = torrentsParse_template_detals,
                MaxCount = torrentsParse_MaxCount,

            };
            return t;
        }


        /// <summary>
        /// Lock object that serialises writes of settings.xml between threads of this process.
        /// </summary>
        private static Object sincTrackersWrite = new Object();

        /// <summary>
        /// Сохранить таблицу 
        /// </summary>
        public static void SaveTable()
        {
            // Does nothing until a table exists; otherwise the whole DataSet is written to
            // settings.xml, resolved against the current working directory.
            if (table == null) return;
            lock (sincTrackersWrite)
            {
                ds.WriteXml("settings.xml");
            }


        }
        /// <summary>
        /// Загрузка таблицы (если существует файл settings.xml) или создание новой 
        /// </summary>
        public static void LoadTable()
        {
            // Создание таблицы, если она еще не инициирована
            if (ds == null) ds = new DataSet();

            // Если данные были, то удаляем, структура должна остаться, только данные загружаются из файла
            ds.Clear();
            // The column layout comes from settings.xsd; the data file is then read with
            // IgnoreSchema, so only data fitting those columns is loaded.
            ds.ReadXmlSchema("settings.xsd");
            // Если файл существует, то пробуем его загрузить
            if (System.IO.File.Exists("settings.xml"))
            {
                try
                {
                    // If reading fails, the partly loaded data is cleared and the file is copied
                    // to settings.xml.bak, overwriting any earlier backup; the table stays empty,
                    // and the next SaveTable overwrites settings.xml.
                    ds.ReadXml("settings.xml", XmlReadMode.IgnoreSchema);
                }
                // при возникновении ошибок используем пустую таблицу по умолчанию, а файл сохраняем в settings.xml.bak
                catch (Exception) { ds.Clear(); System.IO.File.Copy("settings.xml", "settings.xml.bak", true); }
            }

            table = ds.Tables[0];
        }


        /// <summary>
        /// Создание строки таблицы для последующей записи или обработки
        /// </summary>
        /// <param name="_r">Строка таблицы</param>
        public TrackerSettingsEntry(DataRow _r)
        {
            // Adopts the row's table as the shared table only when none is set yet, so the first
            // wrapped row decides it.
            if ((table == null) && (_r.Table != null))
                table = _r.Table;

            Row = _r;
        }

        /// <summary>
        ///     Создание новой строки в таблице. Если таблица не была задана до вызова конструктора, то возникает исключение<br/>
        ///     Запись в таблице происходит не сразу.
        /// </summary>
        public TrackerSettingsEntry()
        {
            // The new row is Detached: it belongs to the table's schema but is not in the table
            // until it is added, as SettingWindow does when saving.
            if (table == null) throw new Exception("Создать запись невозможно. Не задана таблица по умолчанию.");

            Row = table.NewRow();
        }

    }

}
