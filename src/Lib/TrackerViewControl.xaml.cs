/*
 * Shows one tracker's name and category list, and lets the user add, open, delete and reload
 * categories and edit the category-parsing pattern. Setting the Tracker dependency property runs
 * OnTrackerChanged, which calls Draw to fill the name label and bind the category list; expanding
 * the expander redraws as well. The search box holds a placeholder text that Search and the focus
 * handlers swap in and out, and any other text becomes a user category. The category context menu
 * is one shared resource whose Tag carries the category picked when it opened, and its item
 * handlers read that Tag back. After a pattern is saved, the static NeedReloadTrackersEvent asks
 * subscribers to rebuild trackers.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace tor2.Lib
{
    /// <summary>
    /// Логика взаимодействия для TrackerViewControl.xaml
    /// </summary>
    public partial class TrackerViewControl : UserControl
    {
        public TrackerViewClass Tracker 
        { 
            get { return (TrackerViewClass)GetValue(TrackerProperty); }
            set { SetValue(TrackerProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Tracker.  This enables animation, styling, binding, etc...
        public static DependencyProperty TrackerProperty = DependencyProperty.Register(
            "Tracker", 
            typeof(TrackerViewClass), 
            typeof(TrackerViewControl),
            new FrameworkPropertyMetadata(null, OnTrackerChanged));

        /// <summary>
        /// Static callback named in the property metadata; it forwards to the instance's virtual
        /// overload, which a subclass may override.
        /// </summary>
        private static void OnTrackerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TrackerViewControl).OnTrackerChanged(e);
        }

        protected virtual void OnTrackerChanged(DependencyPropertyChangedEventArgs e)
        {
            this.Draw();
        }
        /// <summary>
        /// Returns early while no tracker is set, so the control keeps its XAML defaults. The list
        /// is given the tracker's categories collection itself, so in-place changes such as the
        /// Clear in the refresh handler act on what is displayed.
        /// </summary>
        public void Draw()
        {
            if (Tracker == null) return;

            ui_trackerName.Content = Tracker.TrackerName;  
            ui_categories.ItemsSource = Tracker.categories;
          

        }
        /// <summary>
        /// Static, so one subscription covers every instance; it is raised only from
        /// Tracker_ChangePattern_Click, after the settings are saved.
        /// </summary>
        public static event NeedReloadTrackersDelegate NeedReloadTrackersEvent;
        public TrackerViewControl()
        {
            InitializeComponent();
        }


        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            
        }

      


        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            Search();
        }

        private void Ui_Search_GotFocus(object sender, RoutedEventArgs e)
        {

            // Clears the placeholder on focus so typing starts in an empty box; text the user
            // typed earlier is left alone.
            if (ui_search.Text == "Поиск...")
                ui_search.Text = "";
        }

        private void Ui_Search_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter runs the same path as the search button.
            if (e.Key == Key.Return)
                Search();
        }

        private void Search()
        {
            // Only text that is neither empty nor the placeholder becomes a user category; the box
            // is then reset to the placeholder in every case.
            if (ui_search.Text != "" && ui_search.Text != "Поиск...")
            {
                Tracker.CreateUserCategory(ui_search.Text);
            }

            ui_search.Text = "Поиск...";

        }

        private void Ui_search_LostFocus(object sender, RoutedEventArgs e)
        {
            
            // Puts the placeholder back when the box is left empty.
            if (ui_search.Text == "")
                ui_search.Text = "Поиск...";
        }

        private void ToggleButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Each category button carries its CategoryEntry in Tag. Copying it to the shared
            // menu's Tag before the menu opens is what lets the menu's Click handlers know the
            // target; the cat_Delete item is shown only for user categories.
            if (sender is ToggleButton && (sender as ToggleButton).Tag != null)
            {
                CategoryEntry c = (sender as ToggleButton).Tag as CategoryEntry;
                if (c == null) return;

                (Resources["CategoryMenu"] as ContextMenu).Tag = c;
                foreach (object item in (Resources["CategoryMenu"] as ContextMenu).Items)
                {
                    if ((item is MenuItem) && ((item as MenuItem).Name == "cat_Delete"))
                        (item as MenuItem).Visibility = c.isUserCategory? Visibility.Visible: Visibility.Collapsed;

                }
            }
        }

        private void Cat_browser_Click(object sender, RoutedEventArgs e)
        {
            CategoryEntry c = (Resources["CategoryMenu"] as ContextMenu).Tag as CategoryEntry;
            if (c == null) return;
            Uri _uri;
            // Only absolute http or https URLs reach Process.Start; a relative URL or one with
            // another scheme, such as ftp, does nothing.
            if (Uri.TryCreate(c.Url, UriKind.Absolute, out _uri)
                && (_uri.Scheme == Uri.UriSchemeHttp || _uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(_uri.AbsoluteUri);
        }

        private void Cat_Delete_Click(object sender, RoutedEventArgs e)
        {
            CategoryEntry c = (Resources["CategoryMenu"] as ContextMenu).Tag as CategoryEntry;
            if (c == null) return;

            // After the entry's Delete, the category settings table is written and the list
            // re-reads its source so the view matches.
            c.Delete();
            CategorySettingsEntry.SaveTable();
            ui_categories.Items.Refresh();
        }

        private void Tracker_RefreshCategories_Click(object sender, RoutedEventArgs e)
        {
            // Empties the in-memory list and removes every category settings row for this tracker;
            // single quotes are doubled so a name such as a'b gives the filter TrackerName
            // ='a''b'. The table is saved before slowGetCategoryList(false) is asked to rebuild
            // the list.
            Tracker.categories.Clear();
            foreach(var s in CategorySettingsEntry.table.Select("TrackerName ='" + (Tracker.TrackerName ?? "").Replace("'", "''") + "'"))
            {
                CategorySettingsEntry.table.Rows.Remove(s);
            }
            CategorySettingsEntry.SaveTable();
            Tracker.slowGetCategoryList(false);
        }

        private void Tracker_ChangePattern_Click(object sender, RoutedEventArgs e)
        {
            if (Tracker == null) return;

            ChangeRegex_Category d = new ChangeRegex_Category();
            d.textBox_Url.Text = Tracker.categoriesParse.startUrl;
            // Strips CR and LF, turns tabs into spaces and the typographic apostrophe into a plain
            // one, so a multi-line pattern shows on one line in the dialog.
            d.textBox_PatternStart.Text = Tracker.categoriesParse.parseStart.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'");
            d.textBox_PatternEnd.Text = Tracker.categoriesParse.parseEnd.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'");
            d.textBox_Pattern.SetText(Tracker.categoriesParse.parseRegex.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'"));
            d.textBox_baseHTML.Text = Tracker.HTML;
            d.ShowDialog();
            // needSave comes from the dialog; the table is loaded first if nothing has loaded it
            // yet. Only the start, end and regex boxes are written back, to every row whose Name
            // matches the tracker.
            if (d.needSave)
            {

                if (TrackerSettingsEntry.table == null) TrackerSettingsEntry.LoadTable();
                foreach (var s in TrackerSettingsEntry.table.Select("Name ='" + (Tracker.TrackerName ?? "").Replace("'", "''") + "'"))
                {
                    // The wrapper's setters write straight into the DataRow, so no separate commit
                    // step is needed before SaveTable.
                    var entry = new TrackerSettingsEntry(s);

                    entry.categoriesParse_parseStart = d.textBox_PatternStart.Text;
                    entry.categoriesParse_parseEnd = d.textBox_PatternEnd.Text;
                    entry.categoriesParse_parseRegex = d.textBox_Pattern.GetText();

                }
                TrackerSettingsEntry.SaveTable();
                // Raised after SaveTable, so subscribers that rebuild trackers see the new
                // patterns.
                if (NeedReloadTrackersEvent != null)
                    NeedReloadTrackersEvent();
            }
        }

        private void Expander0_Expanded(object sender, RoutedEventArgs e)
        {
            Draw();
        }

      
    }
}
