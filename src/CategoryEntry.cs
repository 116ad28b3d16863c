/*
 * Represents one category page of a tracker: it loads the page through the shared load queue,
 * parses the torrent rows with the tracker's regex settings, follows next-page links and hands the
 * result to WPF bindings through the main dispatcher. BindTracker copies the proxy flag, cookies
 * and parse settings from the tracker and wires the private delegates to the tracker's handlers.
 * Query starts a load, and DownloadCompleted passes each page to ParseTorrents. Rows collect in
 * temp_torrents across pages and are merged into torrents only after the last page. The show/hide
 * state lives in the static filter shared by all categories. DownloadTorrent opens magnet links or
 * downloads .torrent files.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Data;
using System.Threading;

namespace tor2
{
    public class CategoryEntry : CategorySettingsEntry, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns Hidden rather than Collapsed, so the sign keeps its layout space. It reads the
        /// plain useProxy field, so no change notification follows when that field changes.
        /// </summary>
        public System.Windows.Visibility useProxySign
        {
            get
            {
                if (useProxy == false)
                    return System.Windows.Visibility.Hidden;
                return System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Copied from the tracker's logon settings in BindTracker and passed to every queue entry
        /// this category creates.
        /// </summary>
        public Boolean useProxy = false;

        /// <summary>
        /// Passed by ref to filter.SetFilter after each complete load. TorrentEntry.FontSize
        /// divides row users by this value and treats 0 as no scaling.
        /// </summary>
        public Int32 RatingFilter;

        /// <summary>
        /// Per-instance delegates that BindTracker wires to the tracker's handlers;
        /// CreateUserCategory and Delete invoke them only when they are set.
        /// </summary>
        private CreateUserCategoryDelegate CreateUserCategoryEvent;
        private DeleteCategoryDelegate DeleteCategoryEvent;

        /// <summary>
        /// Hides the base Name only so that a change raises PropertyChanged; the value itself is
        /// still stored in the base class.
        /// </summary>
        public new String Name
        {
            set
            {
                base.Name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
            get
            {
                return base.Name;
            }
        }

        /// <summary>
        /// An auto property with no notification, so every writer below raises
        /// PropertyChanged("Status") by hand after setting it on the dispatcher thread.
        /// </summary>
        public String Status {get; set;}

        public new Boolean Expanded
        {
            // Every set, even one with an unchanged value, raises the notification and persists
            // through SaveTable.
            set { base.Expanded = value; OnPropertyChanged(new PropertyChangedEventArgs("Expanded")); SaveTable(); }
            get { return base.Expanded; }
        }

        /// <summary>
        /// Null until the first read or write, so the first assignment always runs the setter body,
        /// even when it only writes back the value just read from the filter.
        /// </summary>
        private Nullable<Boolean> _Show = null;
        public Boolean Show
        {
            set 
            {
                // Acts only on the first assignment or on a real change: it records the state in
                // the shared filter, keyed by the parse settings Name and the category Url, raises
                // the static show or hide event, caches the value and notifies bindings.
                if (!_Show.HasValue || _Show.Value != value)
                {
                    if (value)
                        filter.ShowSet(torrentsParse.Name, this.Url);
                    else
                        filter.ShowUnset(torrentsParse.Name, this.Url);

                    if (value == true && CategoryShowEvent != null)
                        CategoryShowEvent(this);
              
                    if (value == false && CategoryHideEvent != null)
                        CategoryHideEvent(this);

                    _Show = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Show"));
                }
            }
            get 
            {
                // The first read loads the stored state and assigns it through the setter, which
                // writes it back to the filter and raises CategoryShowEvent or CategoryHideEvent
                // as a side effect of the read.
                if (!_Show.HasValue)
                    Show = filter.ShowGet(this.torrentsParse.Name, Url);
                return _Show.Value; 
            }
        }

        /// <summary>
        /// Assigned from the tracker in BindTracker. It supplies the regexes, date format and
        /// MaxCount used by ParseTorrents, and its Name serves as the filter key.
        /// </summary>
        public TrackerViewClass.TorrentsParseClass torrentsParse { get; private set; }

        /// <summary>
        /// Must run before Show is touched, because Show reads torrentsParse.Name. Each tracker
        /// cookie is rebuilt with only its name, value, path, domain and expiry, so this category
        /// holds its own collection.
        /// </summary>
        private void BindTracker(TrackerViewClass tracker)
        {
            this.useProxy = tracker.setLogon.useProxy;
            this.CreateUserCategoryEvent += new CreateUserCategoryDelegate(tracker.CreateUserCategory);
            this.DeleteCategoryEvent += new DeleteCategoryDelegate(tracker.DeleteCategory);
            this.CategoryLogonEvent += new CategoryLogonDelegate(tracker.Logon);

            this.Cookies = new CookieCollection();
            if (tracker.Cookies != null)
            {
                foreach (Cookie c in tracker.Cookies)
                {
                    Cookie cookie = new Cookie(c.Name, c.Value, c.Path, c.Domain);
                    cookie.Expires = c.Expires;
                    this.Cookies.Add(cookie);
                }
            }
            this.torrentsParse = tracker.torrentsParse;
            this.TrackerName = tracker.TrackerName;
        }

        public void CreateUserCategory(String search)
        {
            if (CreateUserCategoryEvent != null)
                CreateUserCategoryEvent(this, search);
        }

        public void Delete()
        {
            if (DeleteCategoryEvent != null)
                DeleteCategoryEvent(this);
        }

        /// <summary>
        /// Static events: listeners subscribe once for all categories and get the category as the
        /// argument.
        /// </summary>
        public static event CategoryHideDelegate CategoryHideEvent;
        public static event CategoryShowDelegate CategoryShowEvent;

        /// <summary>
        /// One filter shared by every category, holding the show state and applying the rating
        /// filter to loaded lists.
        /// </summary>
        public static TorrentsFilterClass filter = new TorrentsFilterClass();

        private CategoryLogonDelegate CategoryLogonEvent;
        public void LogonToTracker()
        {
            if (CategoryLogonEvent != null)
                CategoryLogonEvent();
        }

        public CookieCollection Cookies;
        public String HTML { get; private set; }
        /// <summary>
        /// Gathers rows across the pages of one load. Null between loads; it is reset on a failed
        /// download and after the merge into torrents. Null or empty also marks the first page in
        /// ParseTorrents.
        /// </summary>
        List<TorrentEntry> temp_torrents = null;
        public List<TorrentEntry> torrents;

        /// <summary>
        /// Each constructor binds the tracker first, then assigns Show. Because _Show is still
        /// null, this always raises either the show or the hide event for the new category.
        /// </summary>
        public CategoryEntry(String Name, String Url, TrackerViewClass tracker, DataRow _r) : base(Name, Url, _r)
        {
            this.BindTracker(tracker);
            this.torrents = new List<TorrentEntry>();
            this.Show = CategoryEntry.filter.ShowGet(this.torrentsParse.Name, Url);
        }

        public CategoryEntry(TrackerViewClass tracker, DataRow _r)
            : base(_r)
        {
            this.BindTracker(tracker);
            this.torrents = new List<TorrentEntry>();
            this.Show = CategoryEntry.filter.ShowGet(this.torrentsParse.Name, Url);
        }

        /// <summary>
        /// Returns " HH:mm" for the current time, or an empty string if fewer than 2 minutes have
        /// passed since Window1.refreshTime. Refresh at 10:00 with the page done at 10:01 gives "";
        /// done at 10:05 gives " 10:05".
        /// </summary>
        private String GetTimeStr()
        {
            String postfix = " " + DateTime.Now.ToString("HH:mm");
            if ((DateTime.Now - Window1.refreshTime).TotalMinutes < 2)
                postfix = "";
            return postfix;
        }

        /// <summary>
        /// A cancelled, failed or empty download drops any pages gathered so far and posts an error
        /// status. Status is set on the dispatcher because the WPF bindings read it.
        /// </summary>
        public void DownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null || e.Result.Length == 0)
            {
                temp_torrents = null;
                TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    Status = "(ошибка" + GetTimeStr() + ")";
                    OnPropertyChanged(new PropertyChangedEventArgs("Status"));
                }));
                return;
            }

            // The bytes are decoded as UTF-8 first only to look for the code page name; if it is
            // present, the raw bytes are decoded again with code page 1251.
            String html = System.Text.Encoding.UTF8.GetString(e.Result);
            
            if (html.Contains("windows-1251"))
                html = System.Text.Encoding.GetEncoding(1251).GetString(e.Result);

            String NextPage;
            ParseTorrents(html, torrentsParse, out NextPage);

            // A next page is queued with this same callback, so temp_torrents keeps filling until
            // ParseTorrents returns an empty nextPage. baseUrl is the category Url.
            if (NextPage != "")
                TrackerViewClass.loadQueue.Enqueue(new QueueEntry(NextPage, DownloadCompleted, Cookies, useProxy) { baseUrl = new Uri(Url) });
        }

        /// <summary>
        /// Clears the current list at once, posts a loading status and queues the first page; the
        /// rows come back later through DownloadCompleted.
        /// </summary>
        public void Query()
        {
            this.torrents.Clear();
            TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                Status = "(загрузка)";
                OnPropertyChanged(new PropertyChangedEventArgs("Status"));
            }));
            TrackerViewClass.loadQueue.Enqueue(new QueueEntry(this.Url, DownloadCompleted, Cookies, useProxy) { baseUrl = new Uri(this.Url) });
        }

        /// <summary>
        /// Trims the text and returns 0 for anything Int32.Parse rejects, including an empty group
        /// value. " 15 " gives 15, "1,234" gives 0.
        /// </summary>
        Int32 TryParseInt(String value)
        {
            try { return Int32.Parse(value.Trim()); }
            catch (Exception) { }
            return 0;
        }

        public void ParseTorrents(String html, TrackerViewClass.TorrentsParseClass s, out String nextPage)
        {
            // Line breaks are removed, tabs become spaces and the typographic apostrophe becomes a
            // plain one. The same normalisation is applied to parseRegex below, so a pattern
            // written over several lines still matches.
            html = TrackerViewClass.ReplaceUnicode(html, Cookies, this.Url, useProxy);
            html = html.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'");

            // Keeps the HTML of the first page of a load only.
            if (temp_torrents == null || temp_torrents.Count == 0)
                this.HTML = html;

            Boolean nextLoad = true;
            if (temp_torrents == null)
                temp_torrents = new List<TorrentEntry>();

            try
            {
                // CutHTML narrows the search to the text between parseStart and parseEnd. The
                // pattern supplies the named groups date, torrent, match, magnet, detals, size,
                // name, seeds and leeches.
                foreach (Match m in Regex.Matches(html.CutHTML(s.parseStart, s.parseEnd), s.parseRegex.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace("’", "'"), RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled))
                {
                    // MaxCount caps the total across all pages of one load, not the count per
                    // page.
                    if (temp_torrents.Count >= s.MaxCount)
                        break;

                    DateTime temp = DateTime.Now;

                    // Lowercases the date and strips "uploaded ", bold tags and " mins ago". The
                    // English words for today and yesterday become MM-dd, and the Russian ones
                    // become the date in parseDateFormat.
                    String sDate = m.Groups["date"].Value.ToLower().Replace("uploaded ", "").Replace("y-day", DateTime.Now.AddDays(-1).ToString("MM-dd")).Replace("today", DateTime.Now.ToString("MM-dd")).Replace("<b>", "").Replace("</b>", "").Replace(" mins ago", "").Replace("сегодня", DateTime.Now.ToString(this.torrentsParse.parseDateFormat)).Replace("вчера", DateTime.Now.AddDays(-1).ToString(this.torrentsParse.parseDateFormat)).Trim();
                    Int32 minutesAgo;
                    // A numeric leftover of one or two characters counts as minutes ago: "15 mins
                    // ago" becomes "15", then the time 15 minutes back in parseDateFormat.
                    if (sDate.Length < 3 && Int32.TryParse(sDate, out minutesAgo))
                        sDate = DateTime.Now.AddMinutes(-minutesAgo).ToString(this.torrentsParse.parseDateFormat);
                    try
                    {
                        // Any text the format cannot parse falls back to the current time, so a
                        // row is never dropped for its date.
                        temp = DateTime.ParseExact(sDate, this.torrentsParse.parseDateFormat, null);
                    }
                    catch (Exception) 
                    {
                        temp = DateTime.Now;
                    }

                    // url comes from template_url with the torrent group, else the match group,
                    // else the magnet value. With a template "dl?id=::match" and torrent "123",
                    // url becomes "dl?id=123".
                    temp_torrents.Add(new TorrentEntry()
                    {
                        url = s.template_url.ReplaceMatch(m.Groups["torrent"], m.Groups["match"], m.Groups["magnet"].Value),
                        magnet = m.Groups["magnet"].Success ? m.Groups["magnet"].Value : "",
                        detals = s.template_detals.ReplaceMatch(m.Groups["detals"], m.Groups["match"], ""),
                        size = m.Groups["size"].Value,
                        name = m.Groups["name"].Value.Trim(),
                        seeds = TryParseInt(m.Groups["seeds"].Value),
                        leeches = TryParseInt(m.Groups["leeches"].Value),
                        date = temp,
                        ParentCategory = this
                    });
                }
            }
            catch (Exception e)
            {
                // A regex or parse failure stops paging; rows gathered before the error are still
                // merged below.
                nextLoad = false;
                MessageBox.Show("Ошибка при разборе списка торрентов:\r\n" + e.Message);
            }

            // Paging goes on only if nextRegex is set, at least one row has been gathered in this
            // load and the MaxCount cap is not reached.
            nextLoad = nextLoad && torrentsParse.nextRegex != "" && temp_torrents.Count > 0;
            nextLoad = nextLoad && temp_torrents.Count < torrentsParse.MaxCount;

            nextPage = "";

            if (nextLoad)
            {
                // Only the first match is used; if it lacks a url group, nextPage stays empty and
                // the load ends.
                MatchCollection nextMC = Regex.Matches(html, s.nextRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
                foreach (Match m in nextMC)
                {
                    if (m.Groups["url"].Success)
                        nextPage = m.Groups["url"].Value;
                    else
                        nextPage = "";
                    break;
                }
            }

            if (nextPage == "")
            {
                // Last page reached: all pages are sorted together, newest date first.
                this.temp_torrents.Sort((TorrentEntry a, TorrentEntry b) => { return b.date.CompareTo(a.date); });

                Boolean entered = false;
                try
                {
                    // Locks on the list itself; the ref flag makes sure Exit runs only if the lock
                    // was really taken.
                    Monitor.Enter(torrents, ref entered);
                    torrents.AddRange(temp_torrents);
                }
                finally
                {
                    if (entered == true)
                        Monitor.Exit(torrents);
                }

                // Cleared so that the next Query starts with a new list and a new first-page HTML.
                temp_torrents = null;
                // Both the list and RatingFilter go by ref, so SetFilter may replace either one.
                filter.SetFilter(ref this.torrents, ref this.RatingFilter, 4);
                TrackerViewClass.mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Within 2 minutes of the refresh time the status is left blank; otherwise it
                    // shows the updated marker with the time.
                    if (GetTimeStr() == "")
                        Status = "";
                    else
                        Status = "(обновлено" + GetTimeStr() + ")";

                    OnPropertyChanged(new PropertyChangedEventArgs("Status"));
                    // Raising "torrents" makes bound views read the list again.
                    OnPropertyChanged(new PropertyChangedEventArgs("torrents"));
                }
                ));
            }
        }

        /// <summary>
        /// For the two hosts checked below, the cookies are cloned and a bb_dl cookie is added. Its
        /// value is everything after the first '=' in the url, so "...?t=42" gives "42".
        /// </summary>
        public void DownloadTorrent(String url)
        {
            CookieCollection request_cookies = this.Cookies;
            if (url.Contains(".rutracker.org"))
            {
                request_cookies = new CookieCollection();
                request_cookies.Add(Cookies);
                request_cookies.Add(new Cookie("bb_dl", url.Substring(url.IndexOf('=') + 1), "/forum/", ".rutracker.org"));
            }
            if (url.Contains("pornolab.net"))
            {
                request_cookies = new CookieCollection();
                request_cookies.Add(Cookies);
                request_cookies.Add(new Cookie("bb_dl", url.Substring(url.IndexOf('=') + 1), "/forum/", ".pornolab.net"));
            }

            // A url that starts with "magnet:?" is handed to the shell. Any other url is
            // downloaded through PriorityEnqueue.
            if (url.IndexOf("magnet:?") == 0)
            {
                try
                {
                    System.Diagnostics.Process.Start(url);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
            else
                TrackerViewClass.loadQueue.PriorityEnqueue(new QueueEntry(url, (object sender, DownloadDataCompletedEventArgs e) =>
                    {
                        if (e.Cancelled || e.Error != null || e.Result.Length == 0)
                            return;

                        // The file name is taken from the final response URL after its last '/',
                        // '=' or '?', with ".torrent" added when missing: "...dl.php?t=42" gives
                        // "42.torrent". It is written to the working directory and then opened.
                        String filename_torrent = ((WebClient_fixed)sender).ResponseUrl;
                        filename_torrent = filename_torrent.Substring(filename_torrent.LastIndexOfAny(new char[] { '/', '=', '?' }) + 1);
                        if (!filename_torrent.EndsWith(".torrent"))
                            filename_torrent += ".torrent";

                        File.WriteAllBytes(filename_torrent, e.Result);
                        try
                        {
                            System.Diagnostics.Process.Start(filename_torrent);
                        }
                        catch (Exception p)
                        {
                            MessageBox.Show(p.Message);
                        }
                    }, request_cookies, useProxy));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public so that extClass can raise the Status notification after setting Status.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
    }
}
