using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

namespace tor2
{
    public static class ProxyCoreClass
    {
        private static ProxyItem _CurrentServer = null;
        public static List<ProxyItem> ServerList;

        private static List<CheckProxyThread> ProxyThreadList = new List<CheckProxyThread>();

        public static void Refresh()
        {
            CurrentServer = null;
            Proxy = null;

            if (ServerList == null) ServerList = new List<ProxyItem>();else ServerList.Clear();
            Refresh_hidemyass();
          
            _alive = null;

            lock (sync)
                RequestProxy(40);
            while (_alive == null && (ProxyThreadList.Count > 0 || ServerQueue.Count > 0))
                Thread.Sleep(500);//ждем пока закончится тест или не закончатся потоки

            if (ServerList != null && ServerList.Count > 0)
                CurrentServer = ServerList[0];
        }

        public static void Refresh_hidemyass()
        {
            CookieCollection cookies = new CookieCollection();//отправлять всегда новыми куками, чтобы получить подходящий язык для интерфейса
            WebClient_fixed wc = new WebClient_fixed(cookies, false);

            System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
            nvc.Add("p", "");
            nvc.Add("pr[]", "0");
            nvc.Add("a[]", "0");
            nvc.Add("a[]", "1");
            nvc.Add("a[]", "2");
            nvc.Add("a[]", "3");
            nvc.Add("a[]", "4");
            nvc.Add("sp[]", "3");
            nvc.Add("ct[]", "3");
            nvc.Add("s", "0");
            nvc.Add("o", "0");
            nvc.Add("pp", "2");//отображать 100 проксей     
            nvc.Add("sortBy", "date");//показать прокси, обновленные недавно

            byte[] buffer;
            string baseHTML = "";
            try
            {
                buffer = wc.UploadValues("http://proxylist.hidemyass.com/", "POST", nvc);
                baseHTML = Encoding.UTF8.GetString(buffer);
            }
            catch (Exception) { return; }//не удалось получить список прокси серверов

            if (baseHTML.Contains("windows-1251"))
                baseHTML = Encoding.GetEncoding(1251).GetString(buffer);

                List<string> tag_display_empty = new List<string>();
                foreach (Match m in Regex.Matches(baseHTML, @".(?<tag>[A-z0-9\-]+){display:none}", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
                    if (m.Groups["tag"].Success)
                        tag_display_empty.Add(m.Groups["tag"].Value);

                foreach (string tag in tag_display_empty) 
                    baseHTML = baseHTML.Replace("class=\"" + tag + "\"", "style=\"display:none\"");
                baseHTML = Regex.Replace(baseHTML, @"<span style=""display:none"">[0-9.]+</span>", "");
                baseHTML = Regex.Replace(baseHTML, @"<div style=""display:none"">[0-9.]+</div>", "");
                baseHTML = Regex.Replace(baseHTML, @"<div style=""display: inline"">(?<tag>[0-9.]+)</div>", "$1");
                baseHTML = Regex.Replace(baseHTML, @"<span style=""display: inline"">(?<tag>[0-9.]+)</span>", "$1");
                baseHTML = Regex.Replace(baseHTML, @"<span[^>]*>(?<tag>[^<]*)</span>", "$1");

                string proxyPattern = @"</style>(?<url>[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3})+[^>]+>[^<]+[^<]+[^>]+>[^0-9]+(?<port>[0-9]{2,5})[^>]+>[^>]+>[^>]+>[^>]+>(?<place>[^<]+)";
                int proxy_count = 0;
                foreach (Match m in Regex.Matches(baseHTML, proxyPattern.Replace("\r", "").Replace("\n", ""), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
                {
                    if (m.Groups["url"].Success && m.Groups["port"].Success && m.Groups["place"].Success && !m.Groups["place"].Value.Contains("Russia"))
                    {
                        ProxyItem proxy = new ProxyItem(m.Groups["url"].Value + ':' + m.Groups["port"].Value, m.Groups["place"].Value.Replace('(', ' ').Trim());
                        ServerQueue.Enqueue(proxy);
                        proxy_count++;
                    }
                }
                if (proxy_count == 0)//если регулярка не работает, то открыть окно с HTML и текущей регуляркой 
                {
                    ChangeRegex_Category changeW = new ChangeRegex_Category();
                    changeW.b_Cancel.Visibility = System.Windows.Visibility.Hidden;
                    changeW.b_Save.Visibility = System.Windows.Visibility.Hidden;
                    changeW.textBox_baseHTML.Text = baseHTML;
                    changeW.textBox_Pattern.SetText(proxyPattern.Replace("\r", "").Replace("\n", ""));
                    changeW.Show();
                }
        }             
        public static void Refresh_spys()//загрузить список прокси которые не особо нуждаются в обходе защиты от роботов
        {
            System.Windows.Forms.WebBrowser _w = null;

            DispatcherTimer waitTimer = new DispatcherTimer();
            waitTimer.Tick += delegate
            {
                waitTimer.Stop();

                if (_w == null) return;
                string baseHTML = "";
                try
                {
                    baseHTML = _w.Document.GetElementFromPoint(new System.Drawing.Point(0, 0)).OuterText;
                    if (!baseHTML.Contains("*NOA")) baseHTML = "";//не выключай переводчик
                    else { _w.Dispose(); _w = null; }
                }
                catch (Exception) { }

                if (baseHTML == "") { waitTimer.Start(); return; }
                waitTimer = null;

                string proxyPattern = @" (?<url>[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}:[0-9]{2,5})(HTTP|HTTPS)(ANM|HIA)(?<place>[^0-9,^)]+)";
                foreach (Match m in Regex.Matches(baseHTML, proxyPattern.Replace("\r", "").Replace("\n", ""), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
                {
                    if (m.Groups["url"].Success && m.Groups["place"].Success && !m.Groups["place"].Value.Contains("Russia"))
                    {
                        ProxyItem proxy = new ProxyItem(m.Groups["url"].Value, m.Groups["place"].Value.Replace('(', ' '));
                        ServerQueue.Enqueue(proxy);
                    }
                }
            };
            waitTimer.Interval = new TimeSpan(0, 0, 1);//период проверки окончания страницы

            _w = new System.Windows.Forms.WebBrowser();
            _w.Navigated += delegate
            {
                waitTimer.Start();
            };
            _w.Navigate("http://spys.ru/en/anonymous-proxy-list/");

            Refresh_hidemyass();
            while (waitTimer != null)//ждем, чтобы при завершении работы функции не вырубить браузер
            {
                Application.DoEvents();//браузер и таймер работают через очередь сообщений этого потока
                Thread.Sleep(100);
            }
        }


        public static ProxyItem CurrentServer
        {
            get
            {
                return _CurrentServer;
            }
            set
            {
                if (value != null && ServerList != null && ServerList.Contains(value))
                {
                    _CurrentServer = value;
                    if (_CurrentServer != null) Proxy = new WebProxy(_CurrentServer.url);
                    else Proxy = null;
                }
                else
                {
                    _CurrentServer = null;
                    Proxy = null;
                }
            }
        }

        #region Loader
        private static readonly object sync = new object();
        private delegate void DownloadCompletedCallback(CheckProxyThread sender, bool complete);
        private static void DownloadCompleted(CheckProxyThread sender, bool complete)
        {
            lock (sync)
                try
                {                    
                    if (complete)
                    {
                        if (_alive == null) 
                            _alive = sender.proxy;//нашли первый доступный сервер
                        if (ServerList != null) 
                            ServerList.Add(sender.proxy);//добавить сервер, если к нему можно подключиться
                    }
                    if (ProxyThreadList.Contains(sender)) ProxyThreadList.Remove(sender);//задание выполнено

                    if (_alive == null) RequestProxy(20);//еще не нашли подключение, поэтому добавить 20 прокси
                    else RequestProxy(10);//подключение уже найдено, поэтому проверять до 10 прокси
                }
                catch (Exception)
                {//не удалось получить количество серверов                   
                }
        }
        
        class CheckProxyThread
        {
            public Thread thread;
            private DownloadCompletedCallback OnCompleted;
            public event DownloadCompletedCallback OnDownloadCompleted
            {
                add { OnCompleted += value; }
                remove { OnCompleted -= value; }
            }

            public ProxyItem proxy { get; set; }
            private WebProxy webProxy { get { return new WebProxy(proxy.url); } }

            public void Start()
            {//тест подключения к proxy
                WebRequest webRequest = WebRequest.Create("http://rutor.INFO/");
                HttpWebRequest httpWebRequest = webRequest as HttpWebRequest;
                try
                {
                    httpWebRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; rv:21.0) Gecko/20100101 Firefox/21.0";
                    httpWebRequest.AllowAutoRedirect = false; //для обработки 302 редиректа
                    httpWebRequest.Proxy = webProxy;
                    httpWebRequest.Timeout = 10000;//10 sec
                    using (WebResponse webResponse = httpWebRequest.GetResponse())//подключение к прокси
                    {
                        byte[] buffer = new byte[256];
                        int readed = 0, part;
                        while (readed < buffer.Length && (part = webResponse.GetResponseStream().Read(buffer, readed, buffer.Length - readed)) > 0)
                            readed += part;
                        if (buffer.Length != readed)
                            throw new Exception("Из потока прочиталось " + readed + " из 256 байт ");
                        webResponse.Close();
                    }

                    if (OnCompleted != null)
                        OnCompleted(this, true);
                }
                catch (Exception)
                {
                    if (OnCompleted != null)
                        OnCompleted(this, false);
                }
            }
        }

        public class ProxyItem
        {
            public string url { get; private set; }
            public string place { get; private set; }

            public ProxyItem(string url, string place)
            {
                this.url = url;
                this.place = place;
            }
        }

        public static WebProxy Proxy { get; private set; }

        private static ProxyItem _alive = null;
        private static Queue<ProxyItem> ServerQueue = new Queue<ProxyItem>();
        #endregion

        #region Work
        private static void RequestProxy(int count)
        {            
            while (ServerQueue.Count > 0 && ProxyThreadList.Count < count)
            {
                CheckProxyThread thread = new CheckProxyThread();
                thread.proxy = ServerQueue.Dequeue();
                thread.thread = new Thread(thread.Start);
                thread.OnDownloadCompleted += DownloadCompleted;
                ProxyThreadList.Add(thread);
                thread.thread.Start();
            }
        }

        private static ProxyItem CheckAlive(ProxyItem proxy)
        {
            _alive = null;
            ServerQueue.Clear();            
            ServerQueue.Enqueue(proxy);
            foreach (var p in ServerList)
                if (p != proxy) ServerQueue.Enqueue(p);//лучшим цоставляем самые первые, остальные будут потом


            if (ServerList.Count < 5) Refresh_hidemyass();
            
            ServerList.Clear();


            lock (sync)
                RequestProxy(20);
            while (_alive == null && (ProxyThreadList.Count > 0 || ServerQueue.Count > 0))
                Thread.Sleep(500);//ждем пока закончится тест или не закончатся потоки
            return _alive;
        }
        #endregion
    }
}
