/*
 * Keeps per-tracker category settings as rows of one static DataTable, which is loaded from
 * categories.xsd and categories.xml in the working directory and written back to categories.xml.
 * Each instance wraps one row through BindRow, which either adopts the table of a row passed in,
 * loads the table on first use, or appends a fresh row when none is given. Properties read and
 * write columns directly, and all but one boolean flag read an unset (DBNull) column as true.
 * GetCategories and SaveTable work on the same shared table under the same lock as row creation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;

namespace tor2
{
    public class CategorySettingsEntry
    {
        /// <summary>
        /// Shared by every instance; table is set once, either from the first bound row's table or
        /// by LoadTable, and later rows are created in it.
        /// </summary>
        public static DataSet ds;
        public static DataTable table;
        public DataRow Row;

        public string TrackerName
        {
            get { return Row["TrackerName"].ToString(); }
            set { Row["TrackerName"] = value; }
        }
        public string Name
        {
            get { return Row["Name"].ToString(); }
            set { Row["Name"] = value; }
        }
        public string SearchTemplate
        {
            get { return Row["SearchTemplate"].ToString(); }
            set { Row["SearchTemplate"] = value; }
        }
        public string Url
        {
            get { return Row["Url"].ToString(); }
            set { Row["Url"] = value; }
        }

        public bool isUserCategory
        {
            // Unlike the other flags, an unset value here reads as false.
            get { return Row["isUserCategory"] != DBNull.Value && (bool)Row["isUserCategory"]; ; }
            set { Row["isUserCategory"] = value; }
        }

        public bool Expanded
        {
            get { return Row["Expanded"] == DBNull.Value || (bool)Row["Expanded"]; ; }
            // The setter does nothing when no row is bound or the table lacks an Expanded column,
            // so it never throws for a missing column.
            set { if (Row != null && Row.Table.Columns.Contains("Expanded")) Row["Expanded"] = value; }
        }

        public HideFilterType defaultFilter
        {
            get
            {
                // A missing row, DBNull or an empty value falls back to Smart; otherwise the
                // unboxing cast below needs the stored value to be an int.
                if (Row == null || Row["defaultFilter"] == DBNull.Value || Row["defaultFilter"].ToString() == "")
                    return HideFilterType.Smart;

                switch ((int)Row["defaultFilter"])
                {
                    case 0:
                        return HideFilterType.Smart;
                    case 1:
                        return HideFilterType.Url;
                    case 2:
                        return HideFilterType.Name;
                    case 3:
                        return HideFilterType.Temp;
                    default:
                        return HideFilterType.Smart;
                }
            }
            set
            {
                // Any value outside these four cases leaves the stored column unchanged.
                switch (value)
                {
                    case HideFilterType.Smart:
                        Row["defaultFilter"] = 0;
                        break;
                    case HideFilterType.Url:
                        Row["defaultFilter"] = 1;
                        break;
                    case HideFilterType.Name:
                        Row["defaultFilter"] = 2;
                        break;
                    case HideFilterType.Temp:
                        Row["defaultFilter"] = 3;
                        break;
                }
            }
        }

        public bool Visible_PassNameFilter
        {
            // An unset column reads as true, so the item counts as visible until the flag is
            // explicitly cleared.
            get { return Row["Visible_PassNameFilter"] == DBNull.Value || (bool)Row["Visible_PassNameFilter"]; }
            set { Row["Visible_PassNameFilter"] = value; }
        }
        public bool Visible_Protected
        {
            get { return Row["Visible_Protected"] == DBNull.Value || (bool)Row["Visible_Protected"]; }
            set { Row["Visible_Protected"] = value; }
        }
        public bool Visible_PassUrlFilter
        {
            get { return Row["Visible_PassUrlFilter"] == DBNull.Value || (bool)Row["Visible_PassUrlFilter"]; }
            set { Row["Visible_PassUrlFilter"] = value; }
        }
        public bool Visible_PassRatingFilter
        {
            get { return Row["Visible_PassRatingFilter"] == DBNull.Value || (bool)Row["Visible_PassRatingFilter"]; }
            set { Row["Visible_PassRatingFilter"] = value; }
        }
        public bool Visible_ShowNew
        {
            get { return Row["Visible_ShowNew"] == DBNull.Value || (bool)Row["Visible_ShowNew"]; }
            set { Row["Visible_ShowNew"] = value; }
        }

        public CategorySettingsEntry()
        {
            BindRow(null);
        }
        public CategorySettingsEntry(DataRow _r)
        {
            BindRow(_r);
        }

        /// <summary>
        /// With a null row this creates a new row in the shared table before Name and Url are
        /// written to it.
        /// </summary>
        public CategorySettingsEntry(string Name, string Url, DataRow _r)
        {
            BindRow(_r);

            this.Name = Name;
            this.Url = Url;
        }

        private void BindRow(DataRow _r)
        {
            // Creating the row under the lock keeps concurrent constructors and GetCategories from
            // loading the table twice or adding rows while it is read.
            lock (sincCategoriesWrite)
            {
                // A passed row's table becomes the shared default only when none is set yet; later
                // rows from other tables are bound but not adopted.
                if (table == null && _r != null && _r.Table != null)
                    table = _r.Table;

                if (table == null)
                    LoadTable();

                if (table != null && _r == null)
                {
                    _r = table.NewRow();
                    table.Rows.Add(_r);
                }
            }

            // Reached only when no table was available to create the row in.
            if (_r == null)
                throw new Exception("Создать запись невозможно. Не задана таблица по умолчанию.");

            Row = _r;
        }

        private static object sincCategoriesWrite = new object();
        private static object sincSettingsWrite = new object();

        public static List<CategoryEntry> GetCategories(TrackerViewClass tracker)
        {
            List<CategoryEntry> lst = new List<CategoryEntry>();
            DataRow[] dt;
            CategoryEntry e;

            lock (sincCategoriesWrite)
            {
                if (table == null)
                    LoadTable();

                // Single quotes are doubled to escape them in the Select filter, so a name a'b
                // becomes 'a''b'; a null tracker name matches rows with an empty name.
                dt = table.Select("TrackerName = '" + (tracker.TrackerName ?? "").Replace("'", "''") + "'");

                foreach (DataRow dr in dt)
                {
                    e = new CategoryEntry(tracker, dr);
                    lst.Add(e);
                }
            }
            return lst;
        }

        public static void SaveTable()
        {
            // Nothing is written until the table has been loaded or adopted.
            if (table == null) return;
            lock (sincCategoriesWrite)
            {
                // Saves the whole DataSet, not only the category table, overwriting the file in
                // the current working directory.
                ds.WriteXml("categories.xml");
            }
        }

        private static void LoadTable()
        {
            if (ds == null) ds = new DataSet();

            // Clearing first keeps a repeated load from duplicating rows.
            ds.Clear();

            ds.ReadXmlSchema("categories.xsd");
            if (File.Exists("categories.xml"))
            {
                try
                {
                    // IgnoreSchema reads the data against the schema just loaded from the xsd
                    // instead of any schema embedded in the file.
                    ds.ReadXml("categories.xml", XmlReadMode.IgnoreSchema);
                }
                catch (Exception) { File.Copy("categories.xml", "categories.xml.bak", true); }//следующее сохранение перезапишет файл: сохраняем его
            }
            // The category table is expected to be the first table the schema defines.
            table = ds.Tables[0];
        }
    }
}
