/*
 * Shows web pages in tabs, one loadTask per tab, and keeps the window position and size in the
 * current user's registry. A tab opened without proxy navigates its WebBrowser straight to the
 * link. A proxied tab downloads the page through TrackerViewClass.loadQueue and strips scripts and
 * inline event handlers. It then downloads the page's style and image files into BrowsingDir,
 * rewrites their references to local file URLs, saves the page as a local file and navigates to
 * it. Navigation waits until the pending download count reaches zero, or until a timer fires after
 * the page file exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.IO;

using System.Net;
using System.Net.Sockets;

using System.IO.Compression;

using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace tor2
{
    public partial class WindowBrowser : Window
    {
        /// <summary>
        /// All four values are stored as strings: browser_x, browser_y, browser_h and browser_w.
        /// </summary>
        private const string RegistryKey = @"HKEY_CURRENT_USER\Software\RutorWatcher";

        /// <summary>
        /// Open tasks. Each loadTask adds itself in its constructor and is removed when its tab
        /// closes, by Ctrl+W or by the tab's close button.
        /// </summary>
        private List<loadTask> _sites = new List<loadTask>();
        /// <summary>
        /// Set only at the end of Window_Loaded. Moves and resizes caused by restoring saved
        /// values, or that happen before loading, are therefore not written back.
        /// </summary>
        private bool loaded;

        public WindowBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The new task is not kept here, because its constructor adds itself to _sites and creates
        /// its own tab.
        /// </summary>
        public void Navigate(string link,bool proxy, System.Net.CookieCollection _cookies, string caption)
        {
            new loadTask(_sites,tabControl1, link,proxy,_cookies,caption);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Control on its own counts; Ctrl+Shift+W does nothing here.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.W && tabControl1.SelectedItem != null)
                {
                    loadTask _t = (tabControl1.SelectedItem as TabItem).Tag as loadTask;
                    if (_t != null && _sites.Contains(_t))
                    {
                        _sites.Remove(_t);
                    }
                    tabControl1.Items.Remove(tabControl1.SelectedItem);
                    // Closing the last tab closes the whole window.
                    if (tabControl1.Items.Count == 0)
                    {
                        this.Close();
                    }
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        private void window_LocationChanged(object sender, EventArgs e)
        {
            if (!loaded)
            {
                return;
            }
            // A zero or negative coordinate is not saved, so a window at the screen edge or beyond
            // it leaves the previous values in place.
            if (this.Left <= 0 || this.Top <= 0)
            {
                return;
            }
            // The cast truncates, so 120.7 is stored as 120.
            Registry.SetValue(RegistryKey, "browser_x", ((int)this.Left).ToString(), RegistryValueKind.String);
            Registry.SetValue(RegistryKey, "browser_y", ((int)this.Top).ToString(), RegistryValueKind.String);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }
            // Sizes are saved only when both are positive; a zero size is not written.
            if (this.ActualHeight <= 0 || this.ActualWidth <= 0)
            {
                return;
            }
            Registry.SetValue(RegistryKey, "browser_h", ((int)this.ActualHeight).ToString(), RegistryValueKind.String);
            Registry.SetValue(RegistryKey, "browser_w", ((int)this.ActualWidth).ToString(), RegistryValueKind.String);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Registry.GetValue returns null when the key is absent. For a missing value it
            // returns the default, which is null for x and y, so those are skipped. int.Parse
            // throws on a stored value that is not an integer.
            object _x = Registry.GetValue(RegistryKey, "browser_x", null);
            if (_x != null && int.Parse(_x.ToString()) > 0)
            {
                this.Left = int.Parse(_x.ToString());
            }

            object _y = Registry.GetValue(RegistryKey, "browser_y", null);
            if (_y != null && int.Parse(_y.ToString()) > 0)
            {
                this.Top = int.Parse(_y.ToString());
            }

            // The default for a missing height or width is the current actual size, so the window
            // keeps its size when nothing was saved.
            object _h = Registry.GetValue(RegistryKey, "browser_h", ((int)this.ActualHeight).ToString());
            if (_h != null && int.Parse(_h.ToString()) > 0)
            {
                this.Height = int.Parse(_h.ToString());
            }

            object _w = Registry.GetValue(RegistryKey, "browser_w", ((int)this.ActualWidth).ToString());
            if (_w != null && int.Parse(_w.ToString()) > 0)
            {
                this.Width = int.Parse(_w.ToString());
            }

            // Set last, so the size and location changes made above do not trigger saves.
            loaded = true;
        }

        private class loadTask
        {
            /// <summary>
            /// Set only for proxied tasks; GetInternalLinks uses it to decide which absolute links
            /// belong to the same site.
            /// </summary>
            private string link;
            /// <summary>
            /// Null until HTMLDownloaded has written the page file. It is read by the timer
            /// callback, which runs on a thread-pool thread, and by TryToBrowser.
            /// </summary>
            volatile private string startFilename;
            private bool proxy;
            private CookieCollection _cookies;

            /// <summary>
            /// Number of resource downloads still pending. HTMLDownloaded and DownloadFileCompleted
            /// change the field with Interlocked, while reads and resets go through the locked
            /// property.
            /// </summary>
            private int _loadCount;
            private int loadCount
            {
                get
                {
                    _rw_loadCount.EnterReadLock();
                    try
                    {
                        return _loadCount;
                    }
                    finally
                    {
                        _rw_loadCount.ExitReadLock();
                    }
                }
                set
                {
                    _rw_loadCount.EnterWriteLock();
                    try
                    {
                        _loadCount = value;
                    }
                    finally
                    {
                        _rw_loadCount.ExitWriteLock();
                    }
                }
            }

            private WebBrowser browser;
            private string _dir = "BrowsingDir";
            private System.Windows.Controls.Label _l;

            private ReaderWriterLockSlim _rw_loadCount = new ReaderWriterLockSlim();

            
            /// <summary>
            /// One-shot timer that first fires 15 s after the page is queued. TimerProc re-arms it
            /// every 5 s until the page file exists.
            /// </summary>
            System.Threading.Timer waitingTimeout;
            /// <summary>
            /// A tab without proxy navigates at once and returns without storing the link or
            /// cookies. A proxied tab gets an empty cookie collection in place of null, creates
            /// BrowsingDir relative to the current directory, queues the page download and starts
            /// the timer. new Uri(link) throws if the link is not absolute.
            /// </summary>
            public loadTask(List<loadTask> _list, TabControl tab, string link, bool proxy, System.Net.CookieCollection _cookies, string caption)
            {
                _list.Add(this);
                CreateUI(_list, tab, caption);
                this.loadCount = 0;
                if (!proxy)
                {
                    this.browser.Navigate(link);
                    this._l.FontWeight = System.Windows.FontWeights.Bold;
                    return;
                }
                this.proxy = proxy;
                if (_cookies == null)
                {
                    _cookies = new System.Net.CookieCollection();
                }
                this._cookies = _cookies;

                this.link = link;

                if (!Directory.Exists(_dir))
                {
                    Directory.CreateDirectory(_dir);
                }

                TrackerViewClass.loadQueue.PriorityEnqueue(new QueueEntry(link, new DownloadDataCompletedEventHandler(this.HTMLDownloaded),
                    _cookies, proxy) { baseUrl = new Uri(link) });
                waitingTimeout =  new System.Threading.Timer(new System.Threading.TimerCallback(TimerProc), null, 15000, System.Threading.Timeout.Infinite);
            }

            /// <summary>
            /// Once the page file exists, the pending count is forced to zero and navigation is
            /// tried. A stalled resource download therefore delays the page by at most the timer
            /// period. Until then the timer re-arms for another 5 s.
            /// </summary>
            private void TimerProc(Object state)
            {
                if (startFilename == null)
                {
                    waitingTimeout = new Timer(new TimerCallback(TimerProc), null, 5000, System.Threading.Timeout.Infinite);
                    return;
                }
                waitingTimeout = null;
                loadCount = 0;
                this.TryToBrowser();
            }

            /// <summary>
            /// Builds the tab header from a caption label and a small close button. The button
            /// removes both the tab and this task from the list. The label turns bold when
            /// navigation starts.
            /// </summary>
            private void CreateUI(List<loadTask> _list, TabControl tab, string caption)
            {
                TabItem _t = new TabItem();
                _t.Tag = this;
                tab.Items.Add(_t);


                Grid _g = new Grid();
               _l = new Label() { Content = caption
                    ,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch
                    ,VerticalAlignment=System.Windows.VerticalAlignment.Stretch
                     ,Margin=new System.Windows.Thickness(0,0,7,0)
                    ,Padding=new System.Windows.Thickness(0)
                    ,VerticalContentAlignment=System.Windows.VerticalAlignment.Center
                };
               _g.Children.Add(_l);

               BitmapImage _source = new BitmapImage();
               _source.BeginInit();
               // A pack URI into this assembly's resources.
               _source.UriSource = new Uri((@"/tor2;component/Images/dialog_close.png"), UriKind.Relative);
               _source.EndInit();

               Image _im = new Image() { Source = _source};

               Button _b = new Button() { Width = 14, Content = _im,
                   HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                   BorderBrush = System.Windows.Media.Brushes.Transparent,
                   Background = System.Windows.Media.Brushes.Transparent,
                   Padding=new System.Windows.Thickness(0),
                   BorderThickness=new System.Windows.Thickness(0),Margin=new System.Windows.Thickness(0,0,-5,0) };
               _b.Click += (a, b) => {
                   tab.Items.Remove(_t);
                   _list.Remove(this);
               };

              _g.Children.Add(_b);

              _t.Header = _g;

                this.browser = new WebBrowser();
              
               _t.Content = browser;
            }

            private void HTMLDownloaded(object sender, DownloadDataCompletedEventArgs e)
            {
                // Order matters: e.Result is read only after Cancelled and Error are checked,
                // because reading Result of a failed operation throws. On failure the tab stays
                // blank.
                if (e.Cancelled || e.Error != null || e.Result.Length == 0)
                {
                    if (waitingTimeout != null)
                        waitingTimeout.Dispose();//страница не загрузилась: ждать её файл незачем
                    return;
                }

                // Decoded as UTF-8 first. If the text mentions windows-1251 anywhere, it is
                // decoded again with code page 1251, and the declared charset is changed to UTF-8
                // to match File.WriteAllText, which writes UTF-8.
                string result = System.Text.Encoding.UTF8.GetString(e.Result);
                if (result.Contains("windows-1251"))
                {
                    result = System.Text.Encoding.GetEncoding(1251).GetString(e.Result);
                    result = result.Replace("windows-1251", "UTF-8");
                }
                
                // Existing NUL characters become spaces, so each NUL left afterwards marks one
                // closing script tag. The next pattern cannot cross a marker, so it removes from
                // each opening tag only up to its own closing tag. Example:
                // <script>a</script>x<script>b</script> becomes x. An opening tag with no closing
                // tag is kept.
                result = System.Text.RegularExpressions.Regex.Replace(result.Replace('\0', ' '), "</script>", "\0", RegexOptions.IgnoreCase);

                result = System.Text.RegularExpressions.Regex.Replace(result, "<script[^\0]+\0", "", RegexOptions.IgnoreCase);
                // Removes inline event attributes such as onclick="..." or onload='...', or an
                // unquoted value up to a space or '>'. A whitespace character must come before the
                // name.
                result = System.Text.RegularExpressions.Regex.Replace(result, "\\son[a-z]+[ ]*=[ ]*(\"[^\"]*\"|'[^']*'|[^ >]+)", "", RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "class=\"hidebody\"", "");
                // Without the textarea tags, their contents are parsed as markup instead of being
                // shown as text. These four replacements are literal and case-sensitive.
                result = System.Text.RegularExpressions.Regex.Replace(result, "<textarea class=\"hidearea\">", "");
                result = System.Text.RegularExpressions.Regex.Replace(result, "</textarea>", "");
                result = System.Text.RegularExpressions.Regex.Replace(result, "class=\"clr\"", "");

                // The timestamp goes down to ten-thousandths of a second, so each page gets its
                // own file unless two are saved in the same tick.
                string _startFilename = DateTime.Now.ToString("yyMMddHHmmssffff") + ".html";

                // Relative links are resolved against the URL the client reports for the response,
                // not against the requested link.
                Uri _rUrl = new Uri((sender as WebClient_fixed).ResponseUrl);
            

                foreach (string _s in GetInternalLinks(result, link))
                {
                    Uri _uri;
                    if (!Uri.TryCreate(_rUrl, _s, out _uri))
                        continue;
                    string _link = _uri.AbsoluteUri;

                    string _cur_filename = _dir + '\\'+GetFilename(_link);

                    try
                    {
                        // A file that already exists and is not empty is reused, and its write
                        // time is only refreshed. Only missing or empty files are downloaded
                        // again.
                        if (!File.Exists(_cur_filename) || new FileInfo(_cur_filename).Length == 0)
                        {
                            
                            // The count is raised before queueing, so a fast completion cannot
                            // decrement it to zero and navigate early.
                            Interlocked.Increment(ref _loadCount);
                            TrackerViewClass.loadQueue.PriorityEnqueue(new QueueEntry(_link, _cur_filename,
                                new AsyncCompletedEventHandler(this.DownloadFileCompleted), _cookies, proxy) { baseUrl = _uri });
                        }
                        else
                        {
                            File.SetLastWriteTime(_cur_filename, System.DateTime.Now);
                        }
                        // Only exact double-quoted values are replaced, and every occurrence of
                        // one is replaced. A link that throws along the way is skipped and keeps
                        // its original reference.
                        result = result.Replace('\"' + _s+'\"', '\"' + "file:///" + Path.GetFullPath(_cur_filename)+'\"');
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                // The page file is written only after all references are rewritten. startFilename
                // is set only after the write, so the timer and TryToBrowser cannot navigate to a
                // file that does not exist yet.
                File.WriteAllText(_dir + '\\' + _startFilename, result);
                startFilename = _startFilename;//только теперь файл страницы есть
                this.TryToBrowser();
            }


            /// <summary>
            /// Called from the timer, the page callback and each resource completion; it navigates
            /// only when nothing is pending and the page file exists. The work is posted to
            /// TrackerViewClass.mainDispatcher because the label and browser are UI objects. Errors
            /// during navigation are swallowed.
            /// </summary>
            private void TryToBrowser()
            {
                if (loadCount == 0 && startFilename != null)
                {
                    TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                        try
                        {
                            _l.FontWeight = System.Windows.FontWeights.Bold;
                            browser.Navigate("file:///" + Path.GetFullPath(_dir + '\\' + startFilename));
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }));
                }
            }
            /// <summary>
            /// A completion is ignored once the count is already zero, for example after TimerProc
            /// forced it, so the count never goes negative. Failed downloads count as done because
            /// e.Error is not checked. The last completion triggers navigation.
            /// </summary>
            private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
            {
                if (loadCount <= 0)
                {
                    return;
                }
                else
                {
                    Interlocked.Decrement(ref _loadCount);
                    this.TryToBrowser();
                }
            }

            private string GetFilename(string url)
            {
                return url.
                    Replace('\\', '_').
                   Replace('/', '_').
                   Replace(':', '_').
                   Replace('?', '_')
                   ;
            }

            private string GetServerName(string url)
            {
                string _r = @"://" + url.Replace('\\', '/') + '/';
                int start = _r.LastIndexOf(@"://") + 3;
                _r = '.' + _r.Substring(start, _r.IndexOf('/', start) - start);
                start = _r.LastIndexOf('.');
                _r = _r.Substring(_r.LastIndexOf('.', start - 1) + 1);
                return _r;
            }

            /// <summary>
            /// Collects distinct double-quoted src or href values that contain one of the listed
            /// extensions anywhere, so a.css?v=2 qualifies. The attribute must follow a space.
            /// </summary>
            private List<string> GetInternalLinks(string html, string link)
            {
                string _serverName = GetServerName(link);
                List<string> _l = new List<string>();
                string[] _exts = new string[] { ".css", ".ico", ".jpg", ".jpeg", ".gif", ".bmp", ".png" };
                foreach (Match m in new Regex(@" (src|href)[ ]*=[ ]*""(?<tag>[^""]+)""", RegexOptions.IgnoreCase
         | RegexOptions.Multiline | RegexOptions.Compiled).Matches(html))
                {
                    if (m.Groups["tag"].Success)
                    {
                        string tag = m.Groups["tag"].Value;
                        // Absolute or protocol-relative links are kept only if they contain the
                        // site name as a substring, which also admits its subdomains. Relative
                        // links are always kept.
                        if (tag.Contains("//") && !tag.Contains(_serverName))//ссылка с адресом сервера (http, https или //)
                        {
                            continue;
                        }
                        if (_exts.Any(t => tag.Contains(t)) && !_l.Contains(tag))
                        {
                            _l.Add(tag);
                        }
                    }
                }

                return _l;
            }
        }
    }
}
