/*
 * Main window that builds tracker objects from a settings table, logs each one on, and lists the
 * categories marked for display. It refreshes those categories on a 15-minute timer, and the
 * tracker and category controls can ask for a refresh or a full rebuild. Startup first clears
 * temporary files. Window position and size go to the HKEY_CURRENT_USER\Software\RutorWatcher
 * registry key, and the loaded flag keeps them from being saved until Window1_Loaded has restored
 * them. Closing disposes the load queue, logs every tracker off and saves filters and category
 * settings. The proxy button builds a context menu from ProxyCoreClass.ServerList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using tor2.Lib;

namespace tor2
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1
    {
        /// <summary>
        /// InitializeComponent must come first, because FirstRunInit subscribes to events of the
        /// named controls and fills the list controls it creates.
        /// </summary>
        public Window1()
		{
			InitializeComponent();
			
		    FirstRunInit();
		}

        /// <summary>
        /// Static, so other code can read it; it is set at each logon round and at each refresh.
        /// </summary>
        public static DateTime refreshTime { get; private set; }

        /// <summary>
        /// Created only once, on the first RestartTrackers call that has at least one tracker;
        /// later restarts keep using it.
        /// </summary>
        Timer mainRefreshTimer;
        /// <summary>
        /// While true, timer ticks skip the refresh entirely.
        /// </summary>
        bool IsBusy;

        void FirstRunInit()
        {
            // Both reload events run the same rebuild-then-logon sequence as startup.
            CategoryViewControl.NeedRefreshEvent += () => Refresh();
            CategoryViewControl.NeedReloadCategoriesEvent += () =>
            {
                CreateTracker();
                RestartTrackers(this, new EventArgs());
            };

            TrackerViewControl.NeedReloadTrackersEvent += () =>
            {
                CreateTracker();
                RestartTrackers(this, new EventArgs());
            };

            // Удаление временных файлов
            foreach (string file in Directory.GetFiles(Environment.CurrentDirectory, "*.torrent"))
            {
                // Failures are ignored, so a locked file does not stop startup.
                try { File.Delete(file); }
                catch (Exception) { }
            }
            if (!Directory.Exists(Environment.CurrentDirectory + @"\Capcha"))
                Directory.CreateDirectory(Environment.CurrentDirectory + @"\Capcha");
            foreach (string file in Directory.GetFiles(Environment.CurrentDirectory + @"\Capcha", "*.jpg"))
            {
                try { File.Delete(file); }
                catch (Exception) { }
            }
            {
                // HTML files are always removed; any other file goes if it was last accessed more
                // than 10 days ago or is empty. A non-empty file accessed 9 days ago stays, and
                // one accessed 11 days ago is deleted.
                string browserDirectoryPath = Environment.CurrentDirectory + @"\BrowsingDir";
                if (!Directory.Exists(browserDirectoryPath))
                    Directory.CreateDirectory(browserDirectoryPath);
                foreach (string file in Directory.GetFiles(browserDirectoryPath, "*.html"))
                {
                    try { File.Delete(file); }
                    catch (Exception) { }
                }
                foreach (string file in Directory.GetFiles(browserDirectoryPath, "*.*"))
                {
                    try
                    {
                        if (File.GetLastAccessTime(file) < DateTime.Now.AddDays(-10)
                            || new FileInfo(file).Length == 0)
                            File.Delete(file);
                    }
                    catch (Exception) { }
                }
            }

            // CreateTracker fills trackers before the proxy check reads it, and the proxy list is
            // refreshed before any tracker logs on.
            CreateTracker();
            // Если есть хоть одна проксированная категория, то собираем список работающих прокси
            if (trackers.Any(t => t.setLogon.useProxy))
            {
                ProxyCoreClass.Refresh();
            }
            
            // Перезапускаем логон
            RestartTrackers(this, new EventArgs());
        }

        // Перезапуск трекеров и логон
        private void RestartTrackers(object sender, EventArgs e)
        {
            // Logs on every tracker, stamps the time into the title and starts the refresh timer
            // if it is not yet running.
            foreach (TrackerViewClass tracker in trackers)
            {
                tracker.Logon();
            }

            refreshTime = DateTime.Now;

            Title = "Обзор трекеров (обновлено " + refreshTime.ToString("HH:mm") + ')';

            // Due time 0 fires the first tick at once, so a refresh follows the logon right away;
            // the period of 900000 ms is 15 minutes. The callback runs on a thread-pool thread, so
            // Refresh is sent to mainDispatcher because it touches Title and the list controls.
            if (mainRefreshTimer == null && trackers.Count > 0)
            {
                // Настраиваем таймер обновления главной таблицы
                mainRefreshTimer = new Timer(state =>
                {
                    // Если была ошибка (а значит, были вызваны какие то окна), то пропускаем цикл
                    if (IsBusy) return;
                    TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(() => Refresh()));
                }, null, 0,
                  900000);
            }
        }

        // Запрашивает обновления сводных данных по обозначенным категориям
        void Refresh()
        {
            // With a time of 14:05 the title ends in "(обновлено 14:05)". Only items of type
            // CategoryEntry in ui_showCategories are queried; other items are skipped.
            refreshTime = DateTime.Now;
            Title = "Обзор трекеров (обновлено " + refreshTime.ToString("HH:mm") + ')';

            foreach (var item in ui_showCategories.Items)
                if (item is CategoryEntry)
                    (item as CategoryEntry).Query();


        }

        // Инициализировать каждую вкладку каждого трекера
        private void CreateTracker()
        {
            trackers = new List<TrackerViewClass>();
            cat = new List<CategoryEntry>();

            // Reloads the settings table. Only rows whose Enabled is true produce a tracker.
            TrackerSettingsEntry.LoadTable();

            trackers = new List<TrackerViewClass>();
            foreach (DataRow item in TrackerSettingsEntry.table.Rows)
            {
                TrackerSettingsEntry tset = new TrackerSettingsEntry(item);
                if (tset.Enabled)
                    trackers.Add(tset.CreateTracker());
            }

            ui_selectCategories.Items.Clear();
            foreach (var _t in trackers)
            {
                TrackerViewClass t = _t;
                // Removing the tracker and inserting it back at the same index makes the list
                // redraw its entry. The handler uses t, so it refers to the tracker it was
                // attached to.
                t.CategoryShowEvent += c =>
                    {
                        int i = ui_selectCategories.Items.IndexOf(t);
                        ui_selectCategories.Items.RemoveAt(i);
                        ui_selectCategories.Items.Insert(i, t);
                    };
                ui_selectCategories.Items.Add(t);
            }

            // Отображение вынесенных категорий

            // Загружаем категории
            ui_showCategories.Items.Clear();
            // Collects every category with Show set, tracker by tracker, into both cat and the
            // display list, in the same order.
            foreach (List<CategoryEntry> a in trackers.Select(t => t.categories.FindAll(_c => _c.Show)))
                foreach (CategoryEntry category in a)
                {
                    cat.Add(category);
                    ui_showCategories.Items.Add(category);
                }

            // The event is static, so each CreateTracker call adds one more handler. The Contains
            // check makes the second and later handler for the same category return early. cat
            // changes at once, but the list change waits for ApplicationIdle.
            CategoryEntry.CategoryHideEvent += c =>
            {
                if (!cat.Contains(c))
                    return;
                cat.Remove(c);
                TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new Action(() => ui_showCategories.Items.Remove(c)));
            };
            CategoryEntry.CategoryShowEvent += c =>
            {
                if (cat.Contains(c))
                    return;
                cat.Add(c);
                // The category is queried as soon as it is shown, before its list entry is added.
                c.Query();
                TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new Action(() => ui_showCategories.Items.Add(c)));
            };
        }

        List<CategoryEntry> cat;
        List<TrackerViewClass> trackers;
        /// <summary>
        /// Gates the registry writes in the location and size handlers.
        /// </summary>
        bool loaded = false;

        #region Events

        /// <summary>
        /// After the modal settings dialog closes, trackers are rebuilt. The proxy list is
        /// refreshed only if it is null or empty and at least one tracker uses a proxy, and then
        /// all trackers log on again.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SettingWindow sw = new SettingWindow();
            sw.ShowDialog();
            CreateTracker();
            // Если есть хоть одна проксированная категория
            if (ProxyCoreClass.ServerList == null || ProxyCoreClass.ServerList.Count == 0)
            {
                if (trackers.Any(t => t.setLogon.useProxy))
                    ProxyCoreClass.Refresh();
            }
            RestartTrackers(this, new EventArgs());
        }

        // Сохранение координат окна
        private void window1_LocationChanged(object sender, EventArgs e)
        {
            // Skipped until Window1_Loaded finishes, so the position changes made while restoring
            // do not overwrite the stored values.
            if (!loaded)
                return;

            // Non-positive coordinates are not saved, e.g. Left = -1500 on a monitor left of the
            // main one. Stored values are truncated to whole numbers and kept as strings.
            if (Left <= 0 || Top <= 0)
                return;

            Registry.SetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "x", ((int)Left).ToString(), RegistryValueKind.String);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "y", ((int)Top).ToString(), RegistryValueKind.String);
        }
        // Размер окна
        private void Window1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Same gating as the location handler, applied to the actual size.
            if (!loaded)
                return;

            if (ActualHeight <= 0 || ActualWidth <= 0)
                return;

            Registry.SetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "h", ((int)ActualHeight).ToString(), RegistryValueKind.String);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "w", ((int)ActualWidth).ToString(), RegistryValueKind.String);
        }


        // Размер и позиция окна
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            // x and y default to null, so a missing value leaves the position unchanged. int.Parse
            // throws if a stored value is not a number.
            object o = Registry.GetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "x", null);
            if (o != null && int.Parse(o.ToString()) > 0)
            {
                Left = int.Parse(o.ToString());
            }
            o = Registry.GetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "y", null);
            if (o != null && int.Parse(o.ToString()) > 0)
            {
                Top = int.Parse(o.ToString());
            }
            // h and w default to the current actual size, so a missing value sets the size to what
            // it already is. Values of 0 or less are ignored.
            o = Registry.GetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "h", ((int)ActualHeight).ToString());
            if (o != null && int.Parse(o.ToString()) > 0)
            {
                Height = int.Parse(o.ToString());
            }
            o = Registry.GetValue(@"HKEY_CURRENT_USER\Software\RutorWatcher", "w", ((int)ActualWidth).ToString());
            if (o != null && int.Parse(o.ToString()) > 0)
            {
                Width = int.Parse(o.ToString());
            }
            // Set last, so saving starts only after every value is restored.
            loaded = true;
        }

        /// <summary>
        /// Errors from disposing the queue are swallowed so that closing goes on to log off and
        /// save.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Очищаем очередь врешении запросов
            if (TrackerViewClass.loadQueue != null)
                try { TrackerViewClass.loadQueue.Dispose(); }
                catch { }
            // Закрываем сессии
            if (trackers != null)
                foreach (TrackerViewClass item in trackers)
                    item.Logoff(false);

            // Сохраняем сохранения
            CategoryEntry.filter.SaveUserFiltres();
            CategorySettingsEntry.SaveTable();
        }
        /// <summary>
        /// Set when the menu opens. A click on the button while it is true only clears it and
        /// returns, so the menu is not rebuilt and opened again.
        /// </summary>
        bool contextOpened = false;
        #endregion

        // Проверка того, что все выбранные категории отображаются в "поле выбора категорий"
        private void ExpanderTrackers_Expanded(object sender, RoutedEventArgs e)
        {
            // The loop runs backwards so RemoveAt does not shift indices not yet visited. Casting
            // trackers to IEnumerable<object> lets Contains take the untyped list items. Missing
            // trackers are then appended at the end.
            for (int j = ui_selectCategories.Items.Count - 1; j >= 0; j--)
                if (!((IEnumerable<object>)trackers).Contains(ui_selectCategories.Items[j]))
                    ui_selectCategories.Items.RemoveAt(j);
            foreach (TrackerViewClass t in trackers)
                if (!ui_selectCategories.Items.Contains(t))
                    ui_selectCategories.Items.Add(t);
        }

        ContextMenu _proxyMenu;
        private void ButtonProxy_Click(object sender, RoutedEventArgs e)
        {
            // Запрет повторного открытия меню - остался с дебильной формы, где обычное меню заменяется ContextMenu
            if (contextOpened)
            {
                contextOpened = false;
                return;
            }

            // The menu is made once and attached to the button; later clicks only clear its items
            // and refill them.
            if (_proxyMenu == null)
            {
                _proxyMenu = new ContextMenu();
                ButtonProxy.ContextMenu = _proxyMenu;
            }
            else
                _proxyMenu.Items.Clear();

            // A null list becomes empty, so the menu then holds just the separator and the refresh
            // item.
            if (ProxyCoreClass.ServerList == null)
                ProxyCoreClass.ServerList = new List<ProxyCoreClass.ProxyItem>();

            foreach (ProxyCoreClass.ProxyItem s in ProxyCoreClass.ServerList)
            {
                // The URL label is 120 wide at the left, and the bold place label is 90 wide
                // starting at offset 120.
                Grid g = new Grid();
                g.Children.Add(new Label
                {
                    Content = s.url,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 90, 0),
                    Width = 120
                });
                g.Children.Add(new Label
                {
                    Content = s.place,
                    Padding = new Thickness(0),
                    Margin = new Thickness(120, 0, 0, 0),
                    Width = 90,
                    FontWeight = FontWeights.Bold
                });

                // A server item is checked when that server is CurrentServer. The Checked handler
                // turns the item's menu index into a ServerList index, which matches because the
                // server items are added first and in list order.
                MenuItem temp = new MenuItem { Header = g, IsCheckable = true, IsChecked = s == ProxyCoreClass.CurrentServer };
                temp.Checked += (itemSender, itemArgs) =>
                {
                    contextOpened = false;
                    if (itemSender is MenuItem)
                        ProxyCoreClass.CurrentServer = ProxyCoreClass.ServerList[_proxyMenu.Items.IndexOf(itemSender as MenuItem)];
                };
                _proxyMenu.Items.Add(temp);
            }

            _proxyMenu.Items.Add(new Separator());
            {
                MenuItem temp = new MenuItem
                {
                    Header =
                        new Label
                        {
                            Content = "Обновить",
                            Padding = new Thickness(0)
                        }
                };
                // The menu is not rebuilt here; the refreshed list shows on the next click.
                temp.Click += (itemSender, itemArgs) => ProxyCoreClass.Refresh();
                _proxyMenu.Items.Add(temp);
            }

            // Opening is queued at Background priority on the current dispatcher, so it runs after
            // the current click handling ends.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    contextOpened = true;
                    ButtonProxy.ContextMenu.IsOpen = true;
                }));
        }
    }
}
