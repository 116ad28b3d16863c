/*
 * Decides which torrent entries are shown. SetFilter computes a rating threshold from a reference
 * entry's users count and sets each entry's visibility flags by substring matching against lists
 * of names and URLs. The lists are loaded from filters.xml and filters_url.xml at construction and
 * by LoadUserFiltres, grown by the Add* dialog methods, and written back by SaveUserFiltres, which
 * drops temporary entries unused for 25 days. Matching in SetFilter refreshes an entry's usedTime,
 * so filters that still hide something survive the next save. A separate tracker-to-category map
 * is loaded from show.xml and saved again on each ShowSet or ShowUnset call.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;

namespace tor2
{
    public class TorrentsFilterClass
    {
        /// <summary>
        /// Пользовательские фильтры скрытия (надёжные).
        /// </summary>
        public List<string> filter_basic;
        /// <summary>
        /// Name substrings marked as favorites. SetFilter sets Visible_Protected from them, and the
        /// hide dialogs steer their suggestions away from names these entries contain.
        /// </summary>
        public List<string> filter_protect;
        /// <summary>
        /// Временный фильтр скрытия. Собственно, оказалось главным.
        /// </summary>
        public List<FilterTmpEntry> filter_temp;
        /// <summary>
        /// Скрытие определённых ссылок.
        /// </summary>
        public List<FilterTmpEntry> filter_urls;

        /// <summary>
        /// A filter key with the time it last matched. SaveUserFiltres keeps only entries whose
        /// usedTime is less than 25 whole days old.
        /// </summary>
        public class FilterTmpEntry
        {
            public string Key;
            /// <summary>
            /// Defaults to creation time, so a new entry without a stored date is not expired at
            /// the next save.
            /// </summary>
            public DateTime usedTime = DateTime.Now;
        }

        /// <summary>
        /// Changes the flags of the entries in t in place and writes the threshold to RatingFilter.
        /// When t is empty or no entry has seeds or leeches, it returns with both left untouched.
        /// </summary>
        public void SetFilter(ref List<TorrentEntry> t, ref int RatingFilter, double sens = 4)
        {
            if (t == null || t.Count == 0) return;
            if (sens < 1) sens = 1;
            // Для начала определяется минимально допустимый порог видемости сидов.
            List<TorrentEntry> list = t.FindAll(_t => _t.seeds != 0 || _t.leeches != 0);
            if (list.Count == 0) return;
            TorrentEntry rt = null;
            // Picks a reference entry from the list sorted ascending by seeds+leeches. Up to 200
            // entries it takes the median at index Count/2, so 5 entries give index 2. Above 200
            // the expression reduces to Count-100, so 300 entries give index 200, leaving 99
            // busier entries above it.
            if (list.Count <= 200) rt = list.OrderBy(_t => _t.seeds + _t.leeches).ElementAt(list.Count / 2);
            else rt = list.OrderBy(_t => _t.seeds + _t.leeches).ElementAt((list.Count * (list.Count - 100)) / list.Count);
            // The threshold is the reference entry's users count scaled by sens and truncated,
            // e.g. users 10 with sens 4 gives 40.
            RatingFilter = (int)(rt.users * sens);
            // The squared sens is used only for the "new" test below. For example, 4 becomes 16,
            // so with RatingFilter 40 an entry counts as new only below 2.5 users.
            sens *= sens;
            // Определение принадлежности пользовательских фильтров.
            for (int i = 0; i < t.Count; i++)
            {
                // ContainsTmp refreshes usedTime of the matching filter entry, so every SetFilter
                // run extends the life of URL filters that still match.
                t[i].Visible_PassUrlFilter = !ContainsTmp(t[i].url, filter_urls);

                // An entry is hidden by name when any permanent or temporary key is a substring of
                // it. The && short-circuits, so temporary entries are not refreshed when a
                // permanent key already matches.
                t[i].Visible_PassNameFilter = !Contains(t[i].name, filter_basic) && !(ContainsTmp(t[i].name, filter_temp));

                // Protection is computed on its own and does not clear the hide flags set above.
                t[i].Visible_Protected = Contains(t[i].name, filter_protect);

                t[i].Visible_PassRatingFilter = t[i].users > RatingFilter;
                // Compares local calendar dates. The division is floating point because sens is a
                // double.
                t[i].Visible_New = DateTime.Now.Date == t[i].date.Date && t[i].users < (RatingFilter / sens);
            }
        }

        /// <summary>
        /// Пытается найти строку в перечне фильтров.
        /// </summary>
        bool Contains(string s, List<string> keys)
        {
            // Ordinal, case-sensitive substring search that stops at the first key found; an empty
            // key list yields false.
            for (int i = 0; i < keys.Count; i++)
            {
                if (s.Contains(keys[i]))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same search as Contains, but it also stamps the first matching entry with the current
        /// time; later matching entries keep their older time.
        /// </summary>
        bool ContainsTmp(string s, List<FilterTmpEntry> array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                if (s.Contains(array[i].Key))
                {
                    array[i].usedTime = DateTime.Now;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a tracker name to the category URLs stored for it. A tracker stays in the map even
        /// after its last category is removed.
        /// </summary>
        Dictionary<string, List<string>> show;
        /// <summary>
        /// Set while LoadUserShow replays stored rows through ShowSet, so that each row does not
        /// rewrite show.xml.
        /// </summary>
        bool loading;

        /// <summary>
        /// Загузка сохранённого пользователем исключения из фильтра новых раздач.
        /// </summary>
        void LoadUserShow()
        {
            loading = true;
            show = new Dictionary<string, List<string>>();
            DataSet dataSet = new DataSet("Settings");
            DataTable dataTable = new DataTable("Show");
            dataSet.Tables.Add(dataTable);
            dataTable.Columns.Add("Tracker");
            dataTable.Columns.Add("Category");
            // A missing file leaves the map empty. A read error is swallowed and keeps only the
            // rows added before it.
            if (System.IO.File.Exists("show.xml"))
            {
                try
                {
                    // IgnoreSchema reads only data that fits the Show table and the two columns
                    // built above.
                    dataSet.ReadXml("show.xml", XmlReadMode.IgnoreSchema);
                    foreach (DataRow _dataRow in dataTable.Rows)
                    {
                        ShowSet(_dataRow["Tracker"].ToString(), _dataRow["Category"].ToString());
                    }
                }
                catch (Exception)
                {
                }
            }
            loading = false;
        }

        /// <summary>
        /// Static, so writes to show.xml from every instance are serialized. ShowSet takes it and
        /// SaveUserShow takes it again; the monitor is reentrant, so the nested lock does not
        /// block.
        /// </summary>
        static object sincSettingsWrite = new object();
        /// <summary>
        /// Сохранение.
        /// </summary>
        void SaveUserShow()
        {
            // Rebuilds the whole table from the map, one row per tracker/category pair, and
            // overwrites show.xml.
            DataSet dataSet = new DataSet("Settings");
            DataTable dataTable = new DataTable("Show");
            dataSet.Tables.Add(dataTable);
            dataTable.Columns.Add("Tracker");
            dataTable.Columns.Add("Category");
            DataRow row;
            foreach (var items in show.Keys)
            {
                foreach (var items2 in show[items])
                {
                    row = dataTable.NewRow();
                    row["Tracker"] = items;
                    row["Category"] = items2;
                    dataTable.Rows.Add(row);
                }
            }

            lock (sincSettingsWrite)
            {
                dataSet.WriteXml("show.xml");
            }
        }

        /// <summary>
        /// Adds the pair once, creating the tracker list on first use. Duplicates are ignored, but
        /// outside loading the file is still rewritten.
        /// </summary>
        public void ShowSet(string tracker, string categoryUrl)
        {
            if (!show.ContainsKey(tracker)) show.Add(tracker, new List<string>());
            if (!show[tracker].Contains(categoryUrl)) show[tracker].Add(categoryUrl);
            if (!loading)
            {
                lock (sincSettingsWrite)
                {
                    SaveUserShow();
                }
            }
        }
        /// <summary>
        /// Removing an absent pair changes nothing yet still rewrites the file.
        /// </summary>
        public void ShowUnset(string tracker, string categoryUrl)
        {
            if (show.ContainsKey(tracker) && show[tracker].Contains(categoryUrl)) show[tracker].Remove(categoryUrl);
            if (!loading) SaveUserShow();
        }
        /// <summary>
        /// True only for an exact tracker and category match.
        /// </summary>
        public bool ShowGet(string tracker, string categoryUrl)
        {
            if (show.ContainsKey(tracker) && show[tracker].Contains(categoryUrl)) return true;
            return false;
        }

        /// <summary>
        /// Both loaders tolerate missing or unreadable files, so construction then succeeds with
        /// empty lists and an empty map.
        /// </summary>
        public TorrentsFilterClass()
        {
            LoadUserFiltres();
            LoadUserShow();
        }

        /// <summary>
        /// Для временных фильтров скрытия будет устанавливаться специальная дата.
        /// </summary>
        public void LoadUserFiltres()
        {
            // Every call replaces all four lists, discarding in-memory additions not yet written
            // by SaveUserFiltres.
            filter_basic = new List<string>();
            filter_protect = new List<string>();
            filter_temp = new List<FilterTmpEntry>();
            filter_urls = new List<FilterTmpEntry>();
            if (System.IO.File.Exists("filters.xml"))
            {
                try
                {
                    // The shared structure defines which tables and columns IgnoreSchema accepts.
                    DataSet dataSet = GetSaveStruct();
                    dataSet.ReadXml("filters.xml", XmlReadMode.IgnoreSchema);
                    // Tables are read in order. An exception aborts the rest of the file but keeps
                    // the lists already filled.
                    foreach (DataRow row in dataSet.Tables["UserShow"].Rows)
                    {
                        filter_protect.Add(row[0].ToString());
                    }
                    foreach (DataRow row in dataSet.Tables["UserHide"].Rows)
                    {
                        filter_basic.Add(row[0].ToString());
                    }
                    DataTable tmp = dataSet.Tables["UserHideTemp"];
                    foreach (DataRow _dataRow in tmp.Rows)
                    {
                        // Without a valTmp column or value the entry gets the current time, which
                        // gives it a fresh 25-day life.
                        filter_temp.Add(new FilterTmpEntry()
                        {
                            Key = _dataRow["keyTmp"].ToString(),
                            usedTime = !(tmp.Columns.Contains("valTmp")) || _dataRow["valTmp"] == System.DBNull.Value ? DateTime.Now : (DateTime)_dataRow["valTmp"]
                        });
                    }
                }
                catch (Exception)
                {
                }
            }

            // URL filters come from a separate file, with the same tolerance for absence and
            // errors.
            if (System.IO.File.Exists("filters_url.xml"))
            {
                try
                {
                    DataSet dataSet = GetSaveStruct();
                    dataSet.ReadXml("filters_url.xml", XmlReadMode.IgnoreSchema);
                    foreach (DataRow _dataRow in dataSet.Tables["UserHideUrl"].Rows)
                    {
                        filter_urls.Add(new FilterTmpEntry()
                        {
                            Key = _dataRow["urlFilter"].ToString(),
                            usedTime = !_dataRow.Table.Columns.Contains("valTmpUrl") || _dataRow["valTmpUrl"] == System.DBNull.Value ? DateTime.Now : (DateTime)_dataRow["valTmpUrl"]
                        });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// SaveUserFiltres addresses these tables and columns by position, so the order 0 to 3 must
        /// stay.
        /// </summary>
        public DataSet GetSaveStruct()
        {
            DataSet dataSet = new DataSet("filters");
            dataSet.Tables.Add(new DataTable("UserShow"));
            dataSet.Tables[0].Columns.Add("protect");
            dataSet.Tables.Add(new DataTable("UserHide"));
            dataSet.Tables[1].Columns.Add("filter");
            dataSet.Tables.Add(new DataTable("UserHideTemp"));
            dataSet.Tables[2].Columns.Add("keyTmp");
            dataSet.Tables[2].Columns.Add("valTmp", typeof(DateTime));
            dataSet.Tables.Add(new DataTable("UserHideUrl"));
            dataSet.Tables[3].Columns.Add("urlFilter");
            dataSet.Tables[3].Columns.Add("valTmpUrl", typeof(DateTime));
            return dataSet;
        }
        public void SaveUserFiltres()
        {
            DataSet dataSet = GetSaveStruct();
            DataRow row;
            foreach (string items in filter_protect)
            {
                row = dataSet.Tables[0].NewRow();
                row[0] = items;
                dataSet.Tables[0].Rows.Add(row);
            }
            foreach (string items in filter_basic)
            {
                row = dataSet.Tables[1].NewRow();
                row[0] = items;
                dataSet.Tables[1].Rows.Add(row);
            }
            foreach (FilterTmpEntry items in filter_temp)
            {
                // Age is truncated to whole days. For example, 24.9 days gives 24 and the entry is
                // kept, while 25.0 gives 25 and it is dropped.
                if ((int)(DateTime.Now - items.usedTime).TotalDays < 25)
                {
                    row = dataSet.Tables[2].NewRow();
                    row[0] = items.Key;
                    row[1] = items.usedTime;
                    dataSet.Tables[2].Rows.Add(row);
                }
            }
            // Written before the URL rows are added, so filters.xml holds an empty UserHideUrl
            // table.
            dataSet.WriteXml("filters.xml");

            foreach (FilterTmpEntry items in filter_urls)
            {
                if ((int)(DateTime.Now - items.usedTime).TotalDays < 25)
                {
                    row = dataSet.Tables[3].NewRow();
                    row[0] = items.Key;
                    row[1] = items.usedTime;
                    dataSet.Tables[3].Rows.Add(row);
                }
            }
            // Only table 3 goes to filters_url.xml, and LoadUserFiltres reads it back through the
            // same structure.
            dataSet.Tables[3].WriteXml("filters_url.xml");
        }
        #region Добавление фильтров.
        /// <summary>
        /// Builds a short filter suggestion. With start &gt; 0 and a '/', '\\' or '|' after the
        /// first character, the name is cut at that first separator instead of at start. After
        /// trimming, "- " and ". " also count as separators, e.g. "Foo - Bar [x]" becomes "Foo".
        /// </summary>
        static string GetNameFilter_Short(string name, int start = 0)
        {
            if (start > 0 && name.IndexOfAny(new char[] { '/', '\\', '|' }) > 0)
            {
                name = name.Substring(name.IndexOfAny(new char[] { '/', '\\', '|' }));
            }
            else name = name.Substring(start);
            name = name.Trim('/', '\\', '|', '[', ']', '(', ')', ':', ';', ' ');
            string res = name.Replace("- ", "/").Replace(". ", "/");
            int index = res.IndexOfAny(new char[] { '/', '\\', '|', '[', '(', ':', ';' });
            // The index is found in the replaced copy, but the cut is taken from name. When no
            // separator remains, the replaced copy is returned with its slashes.
            if (index > 0) res = name.Substring(0, index).Trim(); // Обрезка длинного имени перед указателями на файлы.
            return res;
        }
        /// <summary>
        /// Works like GetNameFilter_Short but does not treat "- ", ". ", ':' or ';' as cut points,
        /// so "Foo: Bar (x)" gives "Foo: Bar" here but "Foo" there.
        /// </summary>
        static string GetNameFilter(string name, int start = 0)
        {
            if (start > 0 && name.IndexOfAny(new char[] { '/', '\\', '|' }) > 0)
                name = name.Substring(name.IndexOfAny(new char[] { '/', '\\', '|' }));
            else
                name = name.Substring(start);
            name = name.Trim('/', '\\', '|', '[', ']', '(', ')', ':', ';', ' ');
            string res = name;
            int index = res.IndexOfAny(new char[] { '/', '\\', '|', '[', '(' });
            if (index > 0) res = name.Substring(0, index).Trim(); // Обрезка длинного имени перед указателями на файлы.
            return res;
        }
        public bool AddFilter_ProtectDialog(string name)
        {
            // The *_up names come from the start of the title. The other two pass start =
            // name_medium_up.Length, which moves past the first separator, so "Foo / Bar (x)"
            // yields "Foo" and "Bar".
            string name_short_up = GetNameFilter_Short(name);
            string name_medium_up = GetNameFilter(name);
            string name_short = GetNameFilter_Short(name, name_medium_up.Length);
            string name_medium = GetNameFilter(name, name_medium_up.Length);

            using (SetFilterForm f = new SetFilterForm("Добавить в Избранное", "", name_medium_up, name_medium, name_short_up, name_short, name))
            {
                f.ShowDialog();
                string filter = f.ResultFilter;
                // An empty result means no filter was chosen. The list is changed only in memory
                // here.
                if (filter == "") return false;
                if (!filter_protect.Contains(filter)) filter_protect.Add(filter);
                return true;
            }
        }
        public bool AddFilterDialog(string name, string url)
        {
            string name_short_up = GetNameFilter_Short(name);
            string name_medium_up = GetNameFilter(name);
            string name_short = GetNameFilter_Short(name, name_medium_up.Length);
            string name_medium = GetNameFilter(name, name_medium_up.Length);

            // If a favorite contains the short suggestion, the short slot takes the medium name
            // instead, or the full title when a favorite also contains the medium one.
            if (filter_protect.Any(t => t.Contains(name_short_up)))
            {
                if (filter_protect.Any(t => t.Contains(name_medium_up))) name_medium_up = name;
                name_short_up = name_medium_up;
            }
            using (SetFilterForm f = new SetFilterForm("Добавление фильтра", url, name_medium_up, name_medium, name_short_up, name_short, name))
            {
                f.ShowDialog();
                if (f.ResultFilter == "") return false;
                string filter = f.ResultFilter;
                if (!filter_basic.Contains(filter)) filter_basic.Add(filter);
                return true;
            }
        }
        /// <summary>
        /// Добавление во временный фильтр должно закончится добавлением во временный фильтр.
        /// </summary>
        public bool AddFilter_TempDialog(string name, string url)
        {
            string name_short_up = GetNameFilter_Short(name);
            string name_medium_up = GetNameFilter(name);
            string name_short = GetNameFilter_Short(name, name_medium_up.Length);
            string name_medium = GetNameFilter(name, name_medium_up.Length);

            if (filter_protect.Any(t => t.Contains(name_short_up)))
            {
                if (filter_protect.Any(t => t.Contains(name_medium_up))) name_medium_up = name;
                name_short_up = name_medium_up;
            }
            using (SetFilterForm f = new SetFilterForm("Добавление временного фильтра", url, name_medium_up, name_medium, name_short_up, name_short, name))
            {
                f.ShowDialog();
                if (f.ResultFilter == "") return false;
                // AddFilter_Temp always returns true, so any non-empty result reports success.
                return AddFilter_Temp(f.ResultFilter);
            }
        }
        bool AddFilter_Temp(string ResultFilter)
        {
            // A new key is skipped when an existing key is already a substring of it, since that
            // key hides every name the new one would.
            if (!filter_temp.Any(t => ResultFilter.Contains(t.Key))) filter_temp.Add(new FilterTmpEntry { Key = ResultFilter, usedTime = DateTime.Now });
            return true;
        }
        public bool AddFilter_SmartDialog(TorrentEntry trt, List<TorrentEntry> list_trt)
        {
            string name_short_up = GetNameFilter_Short(trt.name);
            string name_medium_up = GetNameFilter(trt.name);
            string name_short = GetNameFilter_Short(trt.name, name_medium_up.Length);
            string name_medium = GetNameFilter(trt.name, name_medium_up.Length);

            if (filter_protect.Any(t => t.Contains(name_short_up)))
            {
                if (filter_protect.Any(t => t.Contains(name_medium_up))) name_medium_up = trt.name;
                name_short_up = name_medium_up;
            }
            using (SetFilterForm f = new SetFilterForm("Добавление временного фильтра", trt.url, name_medium_up, name_medium, name_short_up, name_short, trt.name))
            {
                f.justHide = trt.Visible_Protected || !trt.Visible_PassNameFilter; // Выбор типа реакции на нажатие кнопки фильтра раздачи. Уже скрытые или избранные раздачи сразу же добавляются в бан ссылок.
                // The else belongs to the inner if. Without an earlier hide, the dialog opens only
                // when more than one listed name contains the short suggestion; otherwise the
                // torrent is hidden by URL.
                if (!f.justHide) if (list_trt.Count(t => t.name.Contains(name_short_up)) > 1) f.ShowDialog(); else f.justHide = true;
                // justHide is read after the dialog as well, so the form's state decides between a
                // URL ban and a temporary name filter.
                if (f.justHide) return AddUrlFilter(trt);
                if (f.ResultFilter == "") return false;
                return AddFilter_Temp(f.ResultFilter);
            }
        }
        /// <summary>
        /// Deduplicates by exact URL and clears the entry's flag at once, so it disappears without
        /// another SetFilter run. Returns true even when the URL is already listed.
        /// </summary>
        public bool AddUrlFilter(TorrentEntry trt)
        {
            if (!filter_urls.Any(_t => _t.Key == trt.url))
            {
                filter_urls.Add(new FilterTmpEntry { Key = trt.url, usedTime = DateTime.Now });
                trt.Visible_PassUrlFilter = false;
            }
            return true;
        }

        /// <summary>
        /// Any HideFilterType value not handled by the switch falls through to false.
        /// </summary>
        public bool AddFilterDialog(HideFilterType filter, TorrentEntry trt, List<TorrentEntry> list_trt)
        {
            switch (filter)
            {
                case HideFilterType.Smart: return AddFilter_SmartDialog(trt, list_trt);
                case HideFilterType.Name: return AddFilterDialog(trt.name, trt.url);
                case HideFilterType.Temp: return AddFilter_TempDialog(trt.name, trt.url);
                case HideFilterType.Url: return AddUrlFilter(trt);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Reloads from disk after the form closes, so the lists reflect the files and unsaved
        /// in-memory additions are dropped.
        /// </summary>
        public void EditFiltersDialog()
        {
            using (FormViewUserFilters f = new FormViewUserFilters())
            {
                f.ShowDialog();
                LoadUserFiltres();
            }
        }
        /// <summary>
        /// Behaves exactly like EditFiltersDialog.
        /// </summary>
        public void EditAllFiltres()
        {
            using (FormViewUserFilters f = new FormViewUserFilters())
            {
                f.ShowDialog();
                LoadUserFiltres();
            }
        }
    }
}
