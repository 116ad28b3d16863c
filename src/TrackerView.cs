/*
 * Holds one tracker's logon settings, cookies, category parse rules and category list, and drives
 * logon, category loading and user search categories. All downloads and posts go through the
 * shared static loadQueue, and their completion handlers post follow-up work through
 * mainDispatcher. slowGetCategoryList first calls Logon when not logged on, and a successful logon
 * calls slowGetCategoryList again. Categories then come from the settings table, the
 * TrackerName.cache file, or a download of startUrl parsed by ParseCategories. Every fetched page
 * passes through ReplaceUnicode, which can re-download it when its script sets cookies.
 */
namespace tor2
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Windows;
    using System.Windows.Threading;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;



    public class TrackerViewClass
    {
        /// <summary>
        /// Logon rules: up to three key/value form fields posted to Url, plus two regexes used on
        /// the login page, one for captcha fields and one for the captcha image.
        /// </summary>
        public class LogonSettings
        {
            /// <summary>
            /// Set true after a successful post, or at once when Url is empty; cleared by Logoff.
            /// </summary>
            public bool Logon;
            public string Url;
            public string P1_value;
            public string P1_key;
            public string P2_value;
            public string P2_key;
            public string P3_value;
            public string P3_key;

            /// <summary>
            /// Must capture a named group "url"; GetCapchaLink returns the first such match.
            /// </summary>
            public string capcha_regex;
            /// <summary>
            /// Pattern with named groups "param" and "value" that collects page fields for the
            /// logon post; a field captured with an empty value is sent with the captcha text typed
            /// by the user.
            /// </summary>
            public string capcha_key;
            public string capcha_value;

            /// <summary>
            /// Passed to every WebClient_fixed and QueueEntry this class creates.
            /// </summary>
            public bool useProxy;

            public LogonSettings()
            {
                Logon = false;
                Url = "";
                P1_value = "";
                P1_key = "";
                P2_value = "";
                P2_key = "";
                P3_value = "";
                P3_key = "";
            }
        }

        /// <summary>
        /// Rules for turning the startUrl page into CategoryEntry objects.
        /// </summary>
        public class CategoriesParseClass
        {
            public string startUrl;
            /// <summary>
            /// When true, categories are first taken from the settings table or the
            /// TrackerName.cache file, and every fresh download is written to that file.
            /// </summary>
            public bool cache;
            /// <summary>
            /// Must capture named groups "name" and "url"; each match becomes one category.
            /// </summary>
            public string parseRegex;
            /// <summary>
            /// Passed with parseEnd to extClass.CutHTML before parseRegex is run.
            /// </summary>
            public string parseStart;
            public string parseEnd;
            /// <summary>
            /// Regex applied to each captured url with replace_url_value as the replacement before
            /// the template is filled; an empty pattern leaves the url unchanged.
            /// </summary>
            public string replace_url;
            public string replace_url_value;
            public string template_url;
            /// <summary>
            /// Per-category search template in which "::categorryId" is replaced by the captured
            /// url; when empty, the tracker-wide SearchTemplate is used.
            /// </summary>
            public string template_searchUrl;
            /// <summary>
            /// When true, the search text is percent-encoded byte by byte through QuotedPrintable
            /// before it goes into the search URL.
            /// </summary>
            public bool CodeSearchQuery;

            public CategoriesParseClass()
            {
                startUrl = "";
                parseRegex = "";
                parseStart = "";
                parseEnd = "";
                template_url = "";
                template_searchUrl = "";
            }
        }

        /// <summary>
        /// Torrent-list parse rules, built with the tracker name in the constructor.
        /// </summary>
        public class TorrentsParseClass
        {
            public string Name { get; set; }
            public int MaxCount;
            public string startUrl;
            public string parseRegex;
            public string parseStart;
            public string parseEnd;
            public string parseDateFormat;
            public string template_url;
            public string template_detals;
            public string nextRegex;

            public TorrentsParseClass(string Name)
                : base()
            {
                this.Name = Name;
                startUrl = "";
                parseRegex = "";
                parseStart = "";
                parseEnd = "";
                parseDateFormat = "";
                template_detals = "";
                nextRegex = "";
            }
        }

        /// <summary>
        /// Raised with null after ParseCategories replaces the whole list, through the dispatcher,
        /// and with the new entry, called directly, after a user category is added.
        /// </summary>
        public event CategoryShowDelegate CategoryShowEvent;
        /// <summary>
        /// Static and shared by all trackers: the first constructor to run stores its thread's
        /// dispatcher, and later instances keep it.
        /// </summary>
        public static Dispatcher mainDispatcher;


        public string TrackerName { get; private set; }

        public string LogoffUrl;
        public LogonSettings setLogon;

        public string SearchTemplate;

        /// <summary>
        /// Replaced by the posting client's collection after a successful logon post;
        /// ReplaceUnicode may also add cookies to it.
        /// </summary>
        public CookieCollection Cookies { get; private set; }

        public CategoriesParseClass categoriesParse;
        public TorrentsParseClass torrentsParse;


        /// <summary>
        /// Writers lock this list while they change it.
        /// </summary>
        public List<CategoryEntry> categories;

        /// <summary>
        /// One queue for every tracker instance; the logon post uses PriorityEnqueue, while page
        /// downloads use Enqueue.
        /// </summary>
        public static LoadQueueClass loadQueue = new LoadQueueClass(4);

        /// <summary>
        /// Name/value pairs found on the login page by GetCapchaLink and appended to the next logon
        /// post.
        /// </summary>
        private List<string[]> _uploadParams = new List<string[]>();


        public TrackerViewClass(string TrackerName)
        {
            if (mainDispatcher == null)
            {
                mainDispatcher = Dispatcher.CurrentDispatcher;
            }


            this.TrackerName = TrackerName;

            Cookies = new CookieCollection();
            categories = new List<CategoryEntry>();
            torrentsParse = new TorrentsParseClass(TrackerName);
            categoriesParse = new CategoriesParseClass();

            setLogon = new LogonSettings();
        }


        #region Logon

        /// <summary>
        /// Decodes the page as UTF-8, or as code page 1251 when the text mentions windows-1251, and
        /// normalizes it. It then refills _uploadParams from capcha_key matches and returns the
        /// first "url" group of capcha_regex. It returns "" when there is no page, no captcha
        /// regex, no match, or any regex error.
        /// </summary>
        public string GetCapchaLink(byte[] result)
        {
            _uploadParams.Clear();
            // The parameter list is already cleared, so an early return leaves the next logon post
            // with only the P1–P3 fields.
            if (result == null || result.Length == 0 || setLogon.capcha_regex == "")
                return "";
            string html = UTF8Encoding.UTF8.GetString(result);
            if (html.Contains("windows-1251"))
                html = System.Text.Encoding.GetEncoding(1251).GetString(result);

            // ReplaceUnicode may synchronously re-download setLogon.Url here if the page sets
            // cookies by script; this call is outside the try below.
            html = ReplaceUnicode(html, Cookies, setLogon.Url, setLogon.useProxy).Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace('’', '\'');
            try
            {
                foreach (Match m in Regex.Matches
                    (
                        html,
                        setLogon.capcha_key.Replace("\r", "").Replace("\n", "").Replace('’', '\''),
                        RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase
                    ))
                {
                    if (m.Groups["param"].Success)
                    {
                        // Duplicate names keep their first position but take the last value:
                        // "sid"="a" then "sid"="b" leaves one pair ["sid","b"].
                        if (_uploadParams.Any(_t => _t[0] == m.Groups["param"].Value))
                            _uploadParams.First(_t => _t[0] == m.Groups["param"].Value)[1] = m.Groups["value"].Value;
                        else
                            _uploadParams.Add(new String[] { m.Groups["param"].Value, m.Groups["value"].Value });
                    }
                }

                foreach (Match m in Regex.Matches
                    (
                        html,
                        setLogon.capcha_regex.Replace("\r", "").Replace("\n", "").Replace('’', '\''),
                        RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase
                    ))
                {
                    if (m.Groups["url"].Success)
                    {
                        return m.Groups["url"].Value;
                    }

                }
            }
            catch (Exception er) { };
            return "";

        }

        /// <summary>
        /// Finds document.cookie='name=value; max-age=N; path=P' assignments in the page and
        /// creates or updates matching cookies. Domain is set to the host of url and expiry to now
        /// plus N seconds. Returns true only if some cookie was new or changed value. Any
        /// exception, such as a non-integer max-age or a bad url, returns false, and cookies
        /// changed before it stay changed. Example: "document.cookie='a=1; max-age=60; path=/'"
        /// with no cookie "a" adds a=1 expiring in 60 s and returns true; the same page again
        /// returns false.
        /// </summary>
        static public bool SetCookiesParams(string html, CookieCollection cookies, string url)
        {
            try
            {
                bool cookieChange = false;
                foreach (Match m in Regex.Matches
                    (
                        html.Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace('’', '\'')
                        , "document.cookie='(?<paramName>[^=]+)=(?<paramValue>[^;]+); max-age=(?<paramLive>[^;]+); path=(?<paramPath>[^';]+)"
                        , RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase
                    ))
                {
                    Cookie cookie = null;
                    // If several cookies share the name, the last one in the collection is the one
                    // updated.
                    foreach (Cookie c in cookies)
                        if (c.Name == m.Groups["paramName"].Value)
                            cookie = c;

                    cookieChange = cookieChange || cookie == null || cookie.Value != m.Groups["paramValue"].Value;//перезагрузка нужна только для новой или изменённой куки
                    if (cookie == null)
                    {
                        cookie = new Cookie(m.Groups["paramName"].Value, m.Groups["paramValue"].Value);
                        cookies.Add(cookie);
                    }
                    else
                        cookie.Value = m.Groups["paramValue"].Value;

                    cookie.Path = m.Groups["paramPath"].Value;
                    cookie.Domain = (new Uri(url)).Host;
                    cookie.Expires = DateTime.Now.AddSeconds(Int32.Parse(m.Groups["paramLive"].Value));
                }
                return cookieChange;
            }
            catch (Exception) { };
            return false;
        }



        /// <summary>
        /// Shows the logon dialog when a required value is missing or a captcha is present, stores
        /// the entered values, then queues the POST of all fields to setLogon.Url. If the dialog is
        /// cancelled, nothing is posted and Logon stays false.
        /// </summary>
        private void UploadLogonParams(string capchaLink, bool _fast)
        {
            // A captcha always forces the dialog, because its text is cleared after every post and
            // never stored.
            if
            (
                (
                    (setLogon.P1_key != "" && setLogon.P1_value == "")
                    || (setLogon.P2_key != "" && setLogon.P2_value == "")
                    || (setLogon.P3_key != "" && setLogon.P3_value == "")
                    || (setLogon.capcha_key != "" && capchaLink != "")
                )
            )//если поля не заполнены - запросим значения у пользователя.
            {
                LogonWindows parametrs = new LogonWindows
                {
                    Title = "Авторизация на " + TrackerName,
                    l_tracker = { Content = TrackerName },
                    param1_name = { Text = setLogon.P1_key },
                    param2_name = { Text = setLogon.P2_key },
                    param3_name = { Text = setLogon.P3_key },
                    param1_value = { Text = setLogon.P1_value },
                    param2_value = { Text = setLogon.P2_value },
                    param3_value = { Text = setLogon.P3_value },

                    capcha_value = { Visibility = capchaLink != "" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden }
                };

                // The image is saved in the Capcha folder under the current directory, named after
                // the last path segment cut before the first '?', '&' or '=':
                // ".../img/cap.php?id=5" gives "cap.php". A failed download leaves the dialog
                // without an image.
                if (capchaLink != "")
                {
                    using (WebClient_fixed web = new WebClient_fixed(Cookies, setLogon.useProxy))
                        try
                        {
                            string fname = capchaLink.Substring(capchaLink.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                            var pos = fname.IndexOfAny(new char[] { '?', '&', '=' });
                            fname = Path.GetFullPath("Capcha") + "\\" + (pos > 0 ? fname.Substring(0, pos) : fname);
                            web.DownloadFile(capchaLink, fname);
                            parametrs.capcha_img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("file:///" + fname));
                        }
                        catch (Exception er) { }
                }

                parametrs.ShowDialog();
                if (parametrs.isAccepted)
                {
                    setLogon.P1_value = parametrs.param1_value.Text;
                    setLogon.P2_value = parametrs.param2_value.Text;
                    setLogon.P3_value = parametrs.param3_value.Text;
                    setLogon.capcha_value = parametrs.capcha_value.Text;

                    // The settings table is loaded on first use; tracker names are matched with
                    // single quotes doubled for the filter syntax. Only P1–P3 are given to the
                    // rows, not the captcha text.
                    if (TrackerSettingsEntry.table == null)
                    {
                        TrackerSettingsEntry.LoadTable();
                    }

                    foreach (System.Data.DataRow row in TrackerSettingsEntry.table.Select("Name ='" + (TrackerName ?? "").Replace("'", "''") + "'"))
                    {
                        TrackerSettingsEntry tracker = new TrackerSettingsEntry(row);
                        tracker.LogonSettings_P1_value = parametrs.param1_value.Text;
                        tracker.LogonSettings_P2_value = parametrs.param2_value.Text;
                        tracker.LogonSettings_P3_value = parametrs.param3_value.Text;
                    }
                    TrackerSettingsEntry.SaveTable();
                }
                else
                    return;

            }
            // The completion handler returns with Logon still false on error or cancel. If the
            // response shows another captcha, it reopens the dialog on the dispatcher thread.
            // Otherwise it marks the tracker logged on, takes the client's cookies and reloads
            // categories unless _fast is set.
            QueueEntry q = new QueueEntry
            (
                setLogon.Url,
                new UploadValuesCompletedEventHandler
                (
                    delegate(object sender, UploadValuesCompletedEventArgs e)
                    {
                        if (e.Cancelled || e.Error != null)
                            return;//запрос входа не прошёл: трекер не авторизован
                        string _capcha = GetCapchaLink(e.Result);
                        if (_capcha != "")
                            mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => UploadLogonParams(_capcha, _fast)));
                        else//trackerlogon of capcha code
                        {
                            setLogon.Logon = true;
                            Cookies = (sender as WebClient_fixed).Cookies;

                            if (!_fast)
                                slowGetCategoryList(true);
                        }
                    }
                ),
                Cookies,
                setLogon.useProxy
            );

            // Fields with empty keys are not posted.
            if (setLogon.P1_key != "")
                q.postParams.Add(setLogon.P1_key, setLogon.P1_value);
            if (setLogon.P2_key != "")
                q.postParams.Add(setLogon.P2_key, setLogon.P2_value);
            if (setLogon.P3_key != "")
                q.postParams.Add(setLogon.P3_key, setLogon.P3_value);

            // Page fields whose names equal a P key are skipped so they are not posted twice.
            // Empty values get the captcha text: [["code",""],["sid","x"]] with captcha "abc"
            // posts code=abc and sid=x.
            foreach (String[] s in _uploadParams)
                if (s.Length == 2 && s[0] != setLogon.P1_key && s[0] != setLogon.P2_key && s[0] != setLogon.P3_key)
                    q.postParams.Add(s[0], s[1] == "" ? setLogon.capcha_value : s[1]);

            // Cleared so a later post never resends an old captcha answer.
            setLogon.capcha_value = "";

            loadQueue.PriorityEnqueue(q);
        }

        /// <summary>
        /// Starts logon: first logs off if needed, then posts credentials (fetching the captcha
        /// page first when capcha_key is set) or, without a logon Url, treats the current cookies
        /// as enough. _fast is always false here, so a successful logon always triggers
        /// slowGetCategoryList(true).
        /// </summary>
        public void Logon()
        {
            if (setLogon.Logon)
            {
                // With a LogoffUrl, Logon stays true until the queued logoff completes, and its
                // handler calls Logon again, so this call stops here.
                Logoff(true);
                if (setLogon.Logon)
                    return;//выход идёт запросом на LogoffUrl, вход повторится после него
            }

            bool _fast = false;

            if (!String.IsNullOrEmpty(setLogon.Url)) //авторизация POST
            {
                // The captcha and its hidden fields are read from the category start page, not
                // from setLogon.Url; the result goes back to the dispatcher thread before the
                // dialog is shown.
                if (setLogon.capcha_key != "")
                {
                    loadQueue.Enqueue
                    (
                        new QueueEntry
                        (
                            categoriesParse.startUrl,
                            new DownloadDataCompletedEventHandler
                            (
                                delegate(object sender, DownloadDataCompletedEventArgs e)
                                {
                                    mainDispatcher.BeginInvoke
                                    (
                                        DispatcherPriority.Background,
                                        new Action
                                        (
                                            () => UploadLogonParams(GetCapchaLink(e.Result), _fast)
                                        )
                                    );
                                })
                            , Cookies
                            , setLogon.useProxy
                        )
                    );
                }
                else
                    UploadLogonParams("", _fast);
            }
            else //авторизация GET'ом или кукисами.
            {
                // No request is made; any existing cookies are taken as the logon.
                setLogon.Logon = true;
                if (!_fast)
                    slowGetCategoryList(true);
            }


        }

        /// <summary>
        /// With a LogoffUrl, the flag is cleared only when the queued request completes, whether or
        /// not it failed, and Logon runs again if logon is true. Without one, the flag is cleared
        /// at once.
        /// </summary>
        public void Logoff(bool logon = false)
        {


            if (LogoffUrl != "" && LogoffUrl != null)
            {
                QueueEntry q = new QueueEntry
                (LogoffUrl,
                    new UploadValuesCompletedEventHandler
                    (
                        delegate(object sender, UploadValuesCompletedEventArgs e)
                        {
                            setLogon.Logon = false;
                            if (logon)
                                Logon();
                        }
                    ),
                    Cookies,
                    setLogon.useProxy
                );

                loadQueue.Enqueue(q);
            }
            else
                setLogon.Logon = false;
        }

        #endregion

        #region Work With Categories

        /// <summary>
        /// Takes the stored categories for this tracker; an empty result returns false so the
        /// caller falls back to the cache file or a download.
        /// </summary>
        private bool fastGetCategoryList()
        {
            List<CategoryEntry> f = CategorySettingsEntry.GetCategories(this);
            if (f.Count > 0)
            {
                lock (categories)
                {
                    categories.Clear();
                    categories.AddRange(f);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order of sources: logon first (whose success calls back here), then the settings table,
        /// then the cache file, then a download of startUrl. getFast false, or cache off, always
        /// downloads.
        /// </summary>
        public void slowGetCategoryList(bool getFast = true)
        {

            if (!setLogon.Logon)
            {
                Logon();//после входа список категорий загрузится сам
                return;
            }

            if (getFast && categoriesParse.cache && fastGetCategoryList())
                return;

            // The cache file is read and parsed on the calling thread, not through the queue.
            if (getFast && categoriesParse.cache && File.Exists(TrackerName + ".cache"))
            {
                String html = File.ReadAllText(TrackerName + ".cache");
                ParseCategories(html, categoriesParse);
            }
            else
            {
                //загружаем список категорий для отслеживания
                loadQueue.Enqueue
                (
                    new QueueEntry
                    (
                        categoriesParse.startUrl,
                        new DownloadDataCompletedEventHandler
                        (
                            delegate(object sender, DownloadDataCompletedEventArgs e)
                            {
                                // A failed, cancelled or empty download leaves the current list
                                // unchanged.
                                if (e.Cancelled || e.Error != null || e.Result.Length == 0)
                                    return;
                                string html = UTF8Encoding.UTF8.GetString(e.Result);
                                if (html.Contains("windows-1251"))
                                    html = System.Text.Encoding.GetEncoding(1251).GetString(e.Result);

                                // The cache holds the decoded page before ReplaceUnicode, so
                                // reading it later repeats that step.
                                if (categoriesParse.cache)
                                    File.WriteAllText(TrackerName + ".cache", html);

                                ParseCategories(html, categoriesParse);
                            }
                        ),
                        Cookies,
                        setLogon.useProxy
                    )
                );
            }

        }

        /// <summary>
        /// Last normalized page seen by ParseCategories; when still empty, the raw cache file text
        /// is loaded on first read.
        /// </summary>
        public string HTML
        {
            get
            {
                if (String.IsNullOrEmpty(_HTML) && File.Exists(TrackerName + ".cache"))
                    _HTML = File.ReadAllText(TrackerName + ".cache");
                return _HTML;
            }

            private set
            {
                _HTML = value;
            }
        }
        String _HTML;

        /// <summary>
        /// Applies the optional regex replacement to the captured url, then fills template_url
        /// through extClass.ReplaceMatch. Example: url "cat-12", pattern "cat-", value "" gives
        /// "12" before the template step.
        /// </summary>
        private string GetURL(string template_url, string url, string pattern, string value)
        {
            if (pattern == "")
            {
                return extClass.ReplaceMatch(template_url, url);
            }
            else
            {
                return extClass.ReplaceMatch(template_url, Regex.Replace(url, pattern.Replace("\r", "").Replace("\n", "").Replace('’', '\''), value, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline));
            }
        }

        /// <summary>
        /// Normalizes the page, keeps it in HTML, cuts the parse region and builds a category for
        /// every parseRegex match. The list is then replaced as a whole under the lock, and the
        /// event is posted with null. A regex error shows a message box, and the list is still
        /// replaced with the matches gathered before the error, which may be none.
        /// </summary>
        public void ParseCategories(string html, CategoriesParseClass s)
        {
            html = ReplaceUnicode(html, Cookies, categoriesParse.startUrl, setLogon.useProxy).Replace("\r", "").Replace("\n", "").Replace("\t", " ").Replace('’', '\'');
            HTML = html;
            html = extClass.CutHTML(html, s.parseStart, s.parseEnd);
            List<CategoryEntry> _categories = new List<CategoryEntry>();

            try
            {
                foreach (Match m in Regex.Matches(html, s.parseRegex.Replace("\r", "").Replace("\n", "").Replace('’', '\''), RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    // Example: template_searchUrl "s.php?c=::categorryId&q=" with url group "7"
                    // gives the search template "s.php?c=7&q=".
                    _categories.Add(new CategoryEntry(m.Groups["name"].Value, GetURL(s.template_url, m.Groups["url"].Value, s.replace_url, s.replace_url_value), this, null) { SearchTemplate = s.template_searchUrl == "" ? SearchTemplate : s.template_searchUrl.Replace("::categorryId", m.Groups["url"].Value) });
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Ошибка при разборе списка категорий:\r\n" + e.Message);
            }

            lock (categories)
            {
                categories.Clear();
                categories.AddRange(_categories);
            }

            if (CategoryShowEvent != null)
                mainDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => CategoryShowEvent(null)));
        }

        /// <summary>
        /// Percent-encodes every byte of the text in the system default encoding, plain letters
        /// included: "a b" gives "%61%20%62".
        /// </summary>
        private string QuotedPrintable(string s)
        {
            StringBuilder v = new StringBuilder();
            foreach (Byte b in System.Text.Encoding.Default.GetBytes(s))
                v.Append('%' + b.ToString("X2"));
            return v.ToString();
        }

        /// <summary>
        /// Builds the search URL from the parent's template and, if no category has that URL,
        /// stores a new user category row with all Visible_ flags false. It then saves the table,
        /// adds the category to the list, shows it and raises the event synchronously. An empty URL
        /// does nothing; an existing URL just shows that category.
        /// </summary>
        public void CreateUserCategory(CategoryEntry parentCategory, string search)
        {
            string url = extClass.ReplaceMatch(parentCategory.SearchTemplate, search);
            // With CodeSearchQuery set, the plain URL built above is discarded and rebuilt from
            // the encoded text.
            if (categoriesParse.CodeSearchQuery)
                url = extClass.ReplaceMatch(parentCategory.SearchTemplate, QuotedPrintable(search));

            if (url == "")
                return;

            if (!categories.Any(t => t.Url == url))
            {

                CategorySettingsEntry n = new CategorySettingsEntry
                {
                    isUserCategory = true,
                    Name = search,
                    TrackerName = TrackerName,
                    Url = url,
                    Visible_PassNameFilter = false,
                    Visible_PassRatingFilter = false,
                    Visible_PassUrlFilter = false,
                    Visible_Protected = false,
                    Visible_ShowNew = false,
                    SearchTemplate = parentCategory.SearchTemplate
                };

                // The new settings row is attached to the table only if it is not already in it,
                // before the table is saved.
                if (n.Row.RowState == System.Data.DataRowState.Detached)
                    CategorySettingsEntry.table.Rows.Add(n.Row);

                CategoryEntry _c = new CategoryEntry(this, n.Row);
                CategorySettingsEntry.SaveTable();

                // Checked again because the new entry's Url comes from the stored row.
                if (!categories.Any(t => t.Url == _c.Url))
                    lock (categories)
                        categories.Add(_c);
                _c.Show = true;

                if (CategoryShowEvent != null)
                    CategoryShowEvent(_c);
            }
            else
                categories.First(t => t.Url == url).Show = true;
        }

        /// <summary>
        /// Same as the overload above but with the tracker-wide SearchTemplate; when a category
        /// with this URL already exists, nothing is shown or changed.
        /// </summary>
        public void CreateUserCategory(string search)
        {
            string url = extClass.ReplaceMatch(SearchTemplate, search);
            if (categoriesParse.CodeSearchQuery)
                url = extClass.ReplaceMatch(SearchTemplate, QuotedPrintable(search));

            if (url == "")
                return;

            if (!categories.Any(t => t.Url == url))
            {
                CategorySettingsEntry n = new CategorySettingsEntry
                {
                    isUserCategory = true,
                    Name = search,
                    TrackerName = TrackerName,
                    Url = url,
                    Visible_PassNameFilter = false,
                    Visible_PassRatingFilter = false,
                    Visible_PassUrlFilter = false,
                    Visible_Protected = false,
                    Visible_ShowNew = false,
                    SearchTemplate = SearchTemplate
                };

                if (n.Row.RowState == System.Data.DataRowState.Detached)
                    CategorySettingsEntry.table.Rows.Add(n.Row);

                CategoryEntry _c = new CategoryEntry(this, n.Row);
                CategorySettingsEntry.SaveTable();

                lock (categories)
                    categories.Add(_c);//не проверяя на дубликаты
                _c.Show = true;

                if (CategoryShowEvent != null)
                    CategoryShowEvent(_c);
            }
        }

        /// <summary>
        /// Hides the category first, removes its settings row and list entry only when it is in
        /// this tracker's list, and saves the table in every case.
        /// </summary>
        public void DeleteCategory(CategoryEntry c)
        {
            if (c.Show)
                c.Show = false;

            if (categories.Contains(c))
            {
                lock (categories)
                {
                    CategorySettingsEntry.table.Rows.Remove(c.Row);
                    categories.Remove(c);
                }
            }

            CategorySettingsEntry.SaveTable();
        }
        #endregion

        #region convertHTMLUnicode

        /// <summary>
        /// Replaces &amp;quot;, &amp;nbsp;, &amp;amp;, en dashes and &lt;wbr&gt;, then decodes
        /// decimal character references. If the page sets cookies by script, it downloads url again
        /// with those cookies and repeats on the new page, for as long as each reload brings a new
        /// or changed cookie.
        /// </summary>
        static public string ReplaceUnicode(string html, CookieCollection cookies, string url, bool useProxy)
        {
            List<string> codes = new List<string>();

            // &amp; is replaced after &quot;, so "&amp;quot;" stays as "&quot;", while "&amp;#65;"
            // becomes "&#65;" and then "A" in the loop below.
            string _html = html.Replace("&quot;", "\"").Replace("&nbsp;", " ").Replace("&amp;", "&").Replace('–', '-').Replace("<wbr>", "");
            foreach (Match m in Regex.Matches(_html, "&#(?<code>[0-9]+);", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (m.Groups["code"].Success && !codes.Contains(m.Groups["code"].Value))
                    codes.Add(m.Groups["code"].Value);
            }

            // Each distinct code is replaced once across the whole text; a value that is not a
            // valid code point, such as a surrogate, throws, and that reference is left in place.
            foreach (String c in codes)
            {
                try
                {
                    _html = _html.Replace("&#" + c + ";", Char.ConvertFromUtf32(Int32.Parse(c)));
                }
                catch (Exception) { };
            }

            // The reload is synchronous on the calling thread, and download errors are not caught
            // in this method.
            if (SetCookiesParams(_html, cookies, url))
            {
                byte[] _new;
                using (WebClient_fixed web = new WebClient_fixed(cookies, useProxy))
                    _new = web.DownloadData(url);
                // Same decoding rule as the other downloads: UTF-8 unless the text mentions
                // windows-1251.
                string html2 = UTF8Encoding.UTF8.GetString(_new);
                if (html2.Contains("windows-1251"))
                    html2 = System.Text.Encoding.GetEncoding(1251).GetString(_new);
                html2 = ReplaceUnicode(html2, cookies, url, useProxy);


                return html2;
            }
            else
                return _html;
        }
        #endregion
    }
}
