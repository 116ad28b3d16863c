/*
 * A WPF control that shows one CategoryEntry's torrents and lets the user filter, hide, protect
 * and open them. When Category is set, the control subscribes to that entry's PropertyChanged.
 * Each "torrents" change, and each filter action, queues OnTorrentsListChanged, which rebuilds the
 * visible list through GetFilter and refreshItems. Hide and protect actions change the shared
 * static CategoryEntry.filter. They then always run the same sequence: SetFilter on the category's
 * torrents, SaveUserFiltres, then the queued refresh. Actions that affect other categories are
 * passed outward through two static events.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace tor2.Lib
{
    /// <summary>
    /// Логика взаимодействия для CategoryViewControl.xaml
    /// </summary>
    public partial class CategoryViewControl : UserControl
    {
        #region Refresh definitions
        /// <summary>
        /// These are static, so any instance raising them reaches every subscriber;
        /// Cat_Refresh_Click and Cat_ChangePattern_Click raise them only when a handler is
        /// attached.
        /// </summary>
        public static event NeedRefreshAllDelegate NeedRefreshEvent;
        public static event NeedReloadCategoriesDelegate NeedReloadCategoriesEvent;
        #endregion
        /// <summary>
        /// The change callback is what moves the PropertyChanged subscription to a newly bound
        /// category and redraws the list.
        /// </summary>
        public static DependencyProperty CategoryProperty = DependencyProperty.Register(
                                   "Category", typeof(CategoryEntry),
                                    typeof(CategoryViewControl),
                                     new FrameworkPropertyMetadata(null, OnCategoryChanged));

        public CategoryEntry Category
        {
            get { return (CategoryEntry)GetValue(CategoryProperty); }
            set { SetValue(CategoryProperty, value); }
        }


        /// <summary>
        /// Forwards to the instance overload on the control whose Category changed.
        /// </summary>
        private static void OnCategoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as CategoryViewControl).OnCategoryChanged(e);
        }

        /// <summary>
        /// Unhooks the old category first, so its later "torrents" changes no longer refresh this
        /// control; Draw then hooks the new value, which may be null.
        /// </summary>
        protected virtual void OnCategoryChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is CategoryEntry)
                (e.OldValue as CategoryEntry).PropertyChanged -= _handler;
            Draw();
        }


        /// <summary>
        /// With all five category flags off, every torrent passes. Otherwise a torrent passes when
        /// the URL test holds (URL flag off, or the torrent passes its URL filter) and either the
        /// protected test holds or both the rating and name tests hold. Example: all flags on; the
        /// torrent passes URL and name, is new, and fails rating. The rating test holds through
        /// "new and ShowNew", so the torrent is shown. If the same torrent failed the URL filter it
        /// would be hidden, even if protected.
        /// </summary>
        private Predicate<object> GetFilter()
        {
            var res = new Predicate<object>(t => { return true; });

            if (Category.Visible_PassNameFilter ||
                Category.Visible_PassRatingFilter || Category.Visible_PassUrlFilter ||
                Category.Visible_Protected || Category.Visible_ShowNew)
                //filter
                res = new Predicate<object>(t =>
                {
                    return (
                    (!Category.Visible_PassUrlFilter || (t as TorrentEntry).Visible_PassUrlFilter) && (

                    (Category.Visible_Protected && (t as TorrentEntry).Visible_Protected) ||

                    ((!Category.Visible_PassRatingFilter || ((t as TorrentEntry).Visible_New && Category.Visible_ShowNew)) || (t as TorrentEntry).Visible_PassRatingFilter) &&
                    (!Category.Visible_PassNameFilter || (t as TorrentEntry).Visible_PassNameFilter)));
                });


            return res;
        }


        /// <summary>
        /// One delegate instance is created here and reused, because removing a handler with -=
        /// only works with an equal delegate.
        /// </summary>
        public CategoryViewControl()
        {
            _handler = new PropertyChangedEventHandler(OnRefresh);
            InitializeComponent();
        }

        private void Expander_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }


        PropertyChangedEventHandler _handler;
        /// <summary>
        /// The work is queued at ApplicationIdle on the shared main dispatcher, so it runs after
        /// pending work, and Category is checked only when it runs. Each run saves the category
        /// settings table and re-syncs the list. It then writes the count as shown/total, e.g.
        /// "[12/40]", and sets the SmartHide toggle from defaultFilter.
        /// </summary>
        private void OnTorrentsListChanged()
        {
            TrackerViewClass.mainDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (Category == null) return;
                CategorySettingsEntry.SaveTable();
                refreshItems();
                ui_count.Content = '[' + ui_torrents.Items.Count.ToString() + '/' + Category.torrents.Count.ToString() + ']';
                ui_SmartHide.IsChecked = Category.defaultFilter == HideFilterType.Smart;
            }));
        }
        /// <summary>
        /// Only a "torrents" change raised by the currently bound category triggers a refresh;
        /// other property names are ignored.
        /// </summary>
        private void OnRefresh(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender == Category && e.PropertyName == "torrents")
                OnTorrentsListChanged();
        }

        /// <summary>
        /// Removing before adding keeps the handler attached once, even when Draw runs again for
        /// the same category. The refresh is queued even when Category is null, and it then returns
        /// early.
        /// </summary>
        private void Draw()
        {
            if (Category != null)
            {
                Category.PropertyChanged -= _handler;
                Category.PropertyChanged += _handler;
            }
            OnTorrentsListChanged();
        }

        /// <summary>
        /// The sender's Tag is expected to hold the torrent's URL as a string; any other Tag value
        /// is ignored.
        /// </summary>
        private void DownloadTorrentFile_Click(object sender, RoutedEventArgs e)
        {
            if ((sender is FrameworkElement) && (sender as FrameworkElement).Tag != null)
            {
                var url = (sender as FrameworkElement).Tag as string;
                if (url == null) return;

                Category.DownloadTorrent(url);
            }
        }

        /// <summary>
        /// One static browser window is reused for every details click, and its Closing handler
        /// clears the field so the next click creates a new window. A Tag that is not a
        /// TorrentEntry throws on .detals, and the message box reports it.
        /// </summary>
        private void Detals_Click(object sender, RoutedEventArgs e)
        {
            if (sender != null && sender is FrameworkElement)
            {
                try
                {
                    if (inform == null)
                    {
                        inform = new WindowBrowser();
                        inform.Closing += (_, x) => { inform = null; };
                    }
                    inform.Navigate(((sender as FrameworkElement).Tag as TorrentEntry).detals, Category.useProxy, Category.Cookies, ((sender as FrameworkElement).Tag as TorrentEntry).name);
                    if (inform.Visibility != System.Windows.Visibility.Visible)
                        inform.Show();
                    inform.BringIntoView();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

            }
        }

        /// <summary>
        /// Static, so all CategoryViewControl instances share this one details window.
        /// </summary>
        public static WindowBrowser inform;
        /// <summary>
        /// Time and width of the last accepted resize; Ui_torrents_SizeChanged uses them to
        /// throttle list refreshes.
        /// </summary>
        private DateTime oldChanged = DateTime.Now;
        private int oldWidth = 0;


        #region Filter

        private void UrlHide_Click(object sender, RoutedEventArgs e)
        {
            UseHideFilter(sender, HideFilterType.Url);
        }
        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            UseHideFilter(sender, HideFilterType.Name);
        }
        private void TempHide_Click(object sender, RoutedEventArgs e)
        {
            UseHideFilter(sender, HideFilterType.Temp);
        }

        /// <summary>
        /// Smart hiding is used only while the category's name filter view is on; otherwise it
        /// falls back to URL hiding.
        /// </summary>
        private void SmartHide_Click(object sender, RoutedEventArgs e)
        {
            if (Category.Visible_PassNameFilter)
                UseHideFilter(sender, HideFilterType.Smart);
            else
                UseHideFilter(sender, HideFilterType.Url);
        }
        /// <summary>
        /// Uses the category default, which ToggleButton_Click sets to either Smart or Url.
        /// </summary>
        private void DefHide_Click(object sender, RoutedEventArgs e)
        {
            UseHideFilter(sender, Category.defaultFilter);
        }

        /// <summary>
        /// Works as a toggle. A torrent that already fails the URL filter is un-hidden by removing
        /// every URL filter entry whose key equals its url. Otherwise the dialog may add a filter
        /// of hideType; if it returns false, nothing changes. After either change, the filters are
        /// reapplied, saved and refreshed. The two property notifications make the torrent's
        /// show/hide bindings re-read their state.
        /// </summary>
        private void UseHideFilter(object element, HideFilterType hideType)
        {
            if (element is FrameworkElement && (element as FrameworkElement).Tag != null)
            {
                var torrent = (element as FrameworkElement).Tag as TorrentEntry;
                if (torrent == null) return;

                if (torrent.Visible_PassUrlFilter == false)//Если скрыт, то Снимаем
                {
                    CategoryEntry.filter.filter_urls.RemoveAll(_f => torrent.url == _f.Key);
                    // The torrents list and RatingFilter are passed by ref, so SetFilter may
                    // replace them on the category.
                    CategoryEntry.filter.SetFilter(ref Category.torrents, ref Category.RatingFilter, 4);
                    CategoryEntry.filter.SaveUserFiltres();
                    OnTorrentsListChanged();
                    torrent.OnPropertyChanged(new PropertyChangedEventArgs("BlokUrlShow"));
                    torrent.OnPropertyChanged(new PropertyChangedEventArgs("BlokUrlHide"));
                }
                else//Иначе скрываем
                {
                    if (CategoryEntry.filter.AddFilterDialog(hideType, torrent, Category.torrents))
                    {
                        CategoryEntry.filter.SetFilter(ref Category.torrents, ref Category.RatingFilter, 4);
                        CategoryEntry.filter.SaveUserFiltres();
                        OnTorrentsListChanged();
                        torrent.OnPropertyChanged(new PropertyChangedEventArgs("BlokUrlShow"));
                        torrent.OnPropertyChanged(new PropertyChangedEventArgs("BlokUrlHide"));
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the torrent in the protect list, asking for confirmation only when removing.
        /// </summary>
        private void Lookup_Click(object sender, RoutedEventArgs e)
        {
            if ((sender is FrameworkElement) && (sender as FrameworkElement).Tag != null)
            {
                var torrent = (sender as FrameworkElement).Tag as TorrentEntry;
                if (torrent == null) return;
                if (torrent.Visible_Protected)//Если Protected, Снимаем
                {
                    if (MessageBox.Show("Имя находится в Избранном. Хотите удалить?", "Удаление из Избранного", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        // Removes every protect entry that occurs inside the name. For example,
                        // "Foo Bar 2" with entries "Foo" and "Bar" loses both.
                        CategoryEntry.filter.filter_protect.RemoveAll(_f => torrent.name.Contains(_f));
                        CategoryEntry.filter.SetFilter(ref Category.torrents, ref Category.RatingFilter, 4);
                        CategoryEntry.filter.SaveUserFiltres();
                        OnTorrentsListChanged();
                        torrent.OnPropertyChanged(new PropertyChangedEventArgs("FavFill"));
                        torrent.OnPropertyChanged(new PropertyChangedEventArgs("FavEmpty"));
                    }
                }
                else//Иначе в Protected
                {
                    if (CategoryEntry.filter.AddFilter_ProtectDialog(torrent.name))
                    {
                        CategoryEntry.filter.SetFilter(ref Category.torrents, ref Category.RatingFilter, 4);
                        CategoryEntry.filter.SaveUserFiltres();
                        OnTorrentsListChanged();
                        torrent.OnPropertyChanged(new PropertyChangedEventArgs("FavFill"));
                        torrent.OnPropertyChanged(new PropertyChangedEventArgs("FavEmpty"));
                    }
                }
            }
        }


        /// <summary>
        /// Reapplies the edited filters to this category's torrents and refreshes only this
        /// control.
        /// </summary>
        private void UserFiltres_Click(object sender, RoutedEventArgs e)
        {
            CategoryEntry.filter.EditAllFiltres();
            CategoryEntry.filter.SetFilter(ref Category.torrents, ref Category.RatingFilter, 4);
            OnTorrentsListChanged();
        }

        /// <summary>
        /// Syncs the ListView in place rather than clearing it. Stale items are removed first,
        /// going backwards so the remaining indices stay valid, and then missing items are
        /// appended. Newly passing items therefore appear at the end, not at their position in
        /// Category.torrents.
        /// </summary>
        private void refreshItems()
        {

            var filter = GetFilter();

            var tlist = Category.torrents.FindAll(filter);
            for (int i = ui_torrents.Items.Count - 1; i >= 0; i--)
                if (!tlist.Contains(ui_torrents.Items[i]))
                    ui_torrents.Items.RemoveAt(i);

            foreach (var item in tlist)
            {
                if (!ui_torrents.Items.Contains(item))
                    ui_torrents.Items.Add(item);
            }
        }

        /// <summary>
        /// Ignores events that leave the width unchanged, and accepts at most one width change per
        /// second. A change within that second is dropped without updating oldWidth. The refresh is
        /// queued at Input priority.
        /// </summary>
        private void Ui_torrents_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (oldWidth == (int)ui_torrents.ActualWidth) return;


            if ((DateTime.Now - oldChanged).TotalSeconds > 1)
            {
                oldWidth = (int)ui_torrents.ActualWidth;
                oldChanged = DateTime.Now;
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    refreshItems();
                }));
            }
        }

        /// <summary>
        /// Empties the category's list before asking it to query again.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Category.torrents.Clear();
            Category.Query();
        }

        #endregion

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            Category.CreateUserCategory(ui_search.Text);
        }
        /// <summary>
        /// Sets check marks from the category flags. "Off" is checked only when all five flags are
        /// false and "normal" only when all five are true, so a mixed state checks neither.
        /// </summary>
        private void Sinc_flt()
        {
            foreach (var item in (Resources["ui_Filtres"] as ContextMenu).Items)
            {
                if (item is MenuItem)
                    switch ((item as MenuItem).Name)
                    {
                        case "ui_flt_off":
                            (item as MenuItem).IsChecked = !Category.Visible_PassNameFilter && !Category.Visible_PassRatingFilter && !Category.Visible_PassUrlFilter && !Category.Visible_Protected && !Category.Visible_ShowNew;
                            break;
                        case "ui_flt_normal":
                            (item as MenuItem).IsChecked = Category.Visible_PassNameFilter && Category.Visible_PassRatingFilter && Category.Visible_PassUrlFilter && Category.Visible_Protected && Category.Visible_ShowNew;
                            break;
                        case "ui_flt_Name":
                            (item as MenuItem).IsChecked = Category.Visible_PassNameFilter;
                            break;
                        case "ui_flt_Protected":
                            (item as MenuItem).IsChecked = Category.Visible_Protected;
                            break;
                        case "ui_flt_Rating":
                            (item as MenuItem).IsChecked = Category.Visible_PassRatingFilter;
                            break;
                        case "ui_flt_Url":
                            (item as MenuItem).IsChecked = Category.Visible_PassUrlFilter;
                            break;
                        case "ui_flt_ShowNew":
                            (item as MenuItem).IsChecked = Category.Visible_ShowNew;
                            break;
                    }
            }
        }
        /// <summary>
        /// The menu is synced before it opens so its check marks match the current flags.
        /// </summary>
        private void ChangeFilter_Click(object sender, RoutedEventArgs e)
        {


            Sinc_flt();
            (Resources["ui_Filtres"] as ContextMenu).IsOpen = true;
        }
        /// <summary>
        /// Turns off all five flags, which makes GetFilter accept every torrent.
        /// </summary>
        private void Ui_flt_off_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_PassNameFilter = false;
            Category.Visible_PassRatingFilter = false;
            Category.Visible_PassUrlFilter = false;
            Category.Visible_Protected = false;
            Category.Visible_ShowNew = false;
            Sinc_flt();
            OnTorrentsListChanged();
        }

        /// <summary>
        /// Turns on all five flags, the full filtering combination described at GetFilter.
        /// </summary>
        private void Ui_flt_normal_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_PassNameFilter = true;
            Category.Visible_PassRatingFilter = true;
            Category.Visible_PassUrlFilter = true;
            Category.Visible_Protected = true;
            Category.Visible_ShowNew = true;
            Sinc_flt();
            OnTorrentsListChanged();
        }
        /// <summary>
        /// The rating toggle carries ShowNew and Protected with it. For example, switching rating
        /// on also enables both of them, and switching it off disables both.
        /// </summary>
        private void Ui_flt_Rating_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_PassRatingFilter = !Category.Visible_PassRatingFilter;
            Category.Visible_ShowNew = Category.Visible_PassRatingFilter;
            Category.Visible_Protected = Category.Visible_PassRatingFilter;
            OnTorrentsListChanged();
        }

        private void Ui_flt_Protected_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_Protected = !Category.Visible_Protected;
            OnTorrentsListChanged();
        }

        private void Ui_flt_Name_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_PassNameFilter = !Category.Visible_PassNameFilter;
            OnTorrentsListChanged();
        }

        private void Ui_flt_Url_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_PassUrlFilter = !Category.Visible_PassUrlFilter;
            OnTorrentsListChanged();
        }
        private void Ui_flt_ShowNew_Click(object sender, RoutedEventArgs e)
        {
            Category.Visible_ShowNew = !Category.Visible_ShowNew;
            OnTorrentsListChanged();
        }

        /// <summary>
        /// Stores the current row on the torrent menu's Tag; without a current item, the previous
        /// Tag stays.
        /// </summary>
        private void Ui_torrents_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (ui_torrents.CurrentItem != null)
                (Resources["torrentMenu"] as ContextMenu).Tag = ui_torrents.CurrentItem;
        }

        /// <summary>
        /// "Поиск..." acts as placeholder text. It is cleared on focus and restored on blur when
        /// the box is empty.
        /// </summary>
        private void Ui_search_GotFocus(object sender, RoutedEventArgs e)
        {
            if (ui_search.Text == "Поиск...")
                ui_search.Text = "";
        }

        /// <summary>
        /// Enter creates a user category from real text, never from an empty box or the
        /// placeholder, and then always restores the placeholder.
        /// </summary>
        private void Ui_search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (ui_search.Text != "" && ui_search.Text != "Поиск...")
                    Category.CreateUserCategory(ui_search.Text);
                ui_search.Text = "Поиск...";
            }
        }

        /// <summary>
        /// The delete entry is shown only for user categories.
        /// </summary>
        private void Expander1_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (Category == null) return;
            foreach (var item in (Resources["CategoryMenu"] as ContextMenu).Items)
            {
                if (item is MenuItem)
                    switch ((item as MenuItem).Name)
                    {
                        case "cat_Delete":
                            (item as MenuItem).Visibility = Category.isUserCategory ? Visibility.Visible : Visibility.Collapsed;
                            break;
                    }
            }
        }

        private void Cat_UnShow_Click(object sender, RoutedEventArgs e)
        {
            Category.Show = false;
        }

        private void Cat_Delete_Click(object sender, RoutedEventArgs e)
        {
            Category.Delete();
        }

        /// <summary>
        /// Opens the category URL only when it is absolute http or https; other schemes and
        /// malformed strings are ignored.
        /// </summary>
        private void Cat_browser_Click(object sender, RoutedEventArgs e)
        {
            Uri _uri;
            if (Uri.TryCreate(Category.Url, UriKind.Absolute, out _uri)
                && (_uri.Scheme == Uri.UriSchemeHttp || _uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(_uri.AbsoluteUri);
        }

        private void Cat_Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (NeedRefreshEvent != null)
                NeedRefreshEvent();
        }

        private void Ui_search_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ui_search.Text == "")
                ui_search.Text = "Поиск...";

        }

        /// <summary>
        /// Only Smart and Url can be chosen here, matching the fallback used by SmartHide_Click.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (Category == null) return;
            if (ui_SmartHide.IsChecked == true)
                Category.defaultFilter = HideFilterType.Smart;
            else
                Category.defaultFilter = HideFilterType.Url;
        }

        /// <summary>
        /// The same scheme check applies to the torrent's details link before it is opened.
        /// </summary>
        private void OpenInBrowser_Click(object sender, RoutedEventArgs e)
        {
            Uri _uri;
            if (sender != null && sender is FrameworkElement
                && Uri.TryCreate(((sender as FrameworkElement).Tag as TorrentEntry).detals, UriKind.Absolute, out _uri)
                && (_uri.Scheme == Uri.UriSchemeHttp || _uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(_uri.AbsoluteUri);
        }

        /// <summary>
        /// Fills a modal dialog with the category's parse patterns and, if the dialog sets
        /// needSave, stores the edits on the tracker's settings rows. The patterns are flattened
        /// for single-line editing: CR and LF are removed, tabs become spaces, and ’ becomes '.
        /// </summary>
        private void Cat_ChangePattern_Click(object sender, RoutedEventArgs e)
        {
            if (Category == null) return;

            var f = new tor2.ChangeRegex_Category();
            f.textBox_Url.Text = Category.Url;
            f.textBox_PatternStart.Text = Category.torrentsParse.parseStart.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'");
            f.textBox_PatternEnd.Text = Category.torrentsParse.parseEnd.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'");
            RichTextBoxExt.SetText(f.textBox_Pattern, Category.torrentsParse.parseRegex.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'"));
            f.textBox_Pattern.SelectionBrush = Brushes.Blue;
            f.textBox_baseHTML.Text = Category.HTML;
            f.ShowDialog();
            if (f.needSave == false) return;
            // Loads the tracker settings table lazily if it has not been loaded yet.
            if (TrackerSettingsEntry.table == null) TrackerSettingsEntry.LoadTable();
            // Single quotes are doubled for the DataTable.Select expression syntax; for example,
            // it's becomes 'it''s'. A null tracker name matches an empty name instead.
            foreach (var item in TrackerSettingsEntry.table.Select("Name ='" + (Category.TrackerName ?? "").Replace("'", "''") + "'"))
            {
                // Each matching row is wrapped in an entry object that receives the three edited
                // patterns.
                TrackerSettingsEntry te = new TrackerSettingsEntry(item);
                te.torrentsParse_parseStart = f.textBox_PatternStart.Text;
                te.torrentsParse_parseEnd = f.textBox_PatternEnd.Text;
                te.torrentsParse_parseRegex = RichTextBoxExt.GetText(f.textBox_Pattern);
            }
            // After saving, the reload event is raised so that listeners can rebuild categories
            // with the new patterns.
            TrackerSettingsEntry.SaveTable();
            if (NeedReloadCategoriesEvent != null)
                NeedReloadCategoriesEvent();
        }

        /// <summary>
        /// Does nothing when no category is bound.
        /// </summary>
        private void Cat_Logon_Click(object sender, RoutedEventArgs e)
        {
            if (Category == null) return;
            Category.LogonToTracker();
        }
    }
}
