/*
 * Extension helpers: batch loading of category lists through the shared load queue, and the string
 * helpers ParseTorrents uses to cut out the listing part of a page and fill in URL templates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;

namespace tor2
{
    public static class extClass
    {
        /// <summary>
        /// Loads every category in the list with the given cookies and baseUrl rather than each
        /// category's own cookies. The loading status is posted after the entry is queued.
        /// </summary>
        public static void Query(this List<CategoryEntry> categories, String baseUrl, CookieCollection cookies)
        {
            foreach (CategoryEntry _entry in categories)
            {
                _entry.torrents.Clear();
                TrackerViewClass.loadQueue.Enqueue(new QueueEntry(_entry.Url, _entry.DownloadCompleted, cookies, _entry.useProxy) { baseUrl = new Uri(baseUrl) });
                TrackerViewClass.mainDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { _entry.Status = "(загрузка)"; _entry.OnPropertyChanged(new PropertyChangedEventArgs("Status")); }));
            }
        }

        /// <summary>
        /// Like Query, but only for categories whose Show is true. Reading Show may load the state
        /// from the filter and raise the show or hide event.
        /// </summary>
        public static void Refresh(this List<CategoryEntry> categories, String baseUrl, CookieCollection cookies)
        {
            foreach (CategoryEntry _entry in categories.FindAll(t => { return t.Show; }))
            {
                _entry.torrents.Clear();
                TrackerViewClass.loadQueue.Enqueue(new QueueEntry(_entry.Url, _entry.DownloadCompleted, cookies, _entry.useProxy) { baseUrl = new Uri(baseUrl) });
                TrackerViewClass.mainDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    _entry.Status = "(загрузка)";
                    _entry.OnPropertyChanged(new PropertyChangedEventArgs("Status"));
                }));
            }
        }

        /// <summary>
        /// Returns the text from the first start marker, inclusive, up to the first end marker
        /// after it, exclusive. An empty or missing marker falls back to the string's start or end.
        /// "aXbYc" with "X" and "Y" gives "Xb".
        /// </summary>
        public static String CutHTML(this String html, String start, String end)
        {
            int indexStart = 0, i = 0, indexEnd = html.Length;
            if (start != "")
            {
                indexStart = html.IndexOf(start);
                if (indexStart > 0)
                    i = indexStart;
            }

            if (end != "")
            {              
                indexStart = html.IndexOf(end, i);
                // An end marker found exactly at the cut start is ignored, so the section then
                // runs to the end of the string.
                if (indexStart > i)
                    indexEnd = indexStart;
            }

            return html.Substring(i, indexEnd - i);
        }

        /// <summary>
        /// An empty template returns the value as it is; otherwise every "::match" is replaced with
        /// it.
        /// </summary>
        public static string ReplaceMatch(this string template, string matchValue)
        {
            if (template == "")
                return matchValue;

            return template.Replace("::match", matchValue);
        }

        /// <summary>
        /// Prefers the first group and then the second, and returns _default when neither matched.
        /// torrent "7" with an unmatched match group and template "id=::match" gives "id=7".
        /// </summary>
        public static string ReplaceMatch(this string template, Group firstValue, Group secondValue, string _default)
        {
            if (!firstValue.Success && !secondValue.Success)
                return _default;

            string value = firstValue.Success ? firstValue.Value : secondValue.Value;
            if (template == "")
                return value;            

            return template.Replace("::match", value);
        }
    }
}
