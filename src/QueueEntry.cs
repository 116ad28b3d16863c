/*
 * Describes one queued request: its address, cookies, proxy flag, and one completion handler whose
 * type decides which WebClient_fixed operation LoadQueueClass starts. Each constructor sets one
 * handler and leaves the others null. baseUrl and postParams contents are filled in by the caller
 * before the entry is enqueued.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Windows;

namespace tor2
{
    public class QueueEntry
    {
        public Uri baseUrl;
        public String url;
        public bool useProxy;
        public NameValueCollection postParams;
        public CookieCollection cookies;
        public String filename;

        public Uri uri { get{
            if(baseUrl != null)
                return new Uri(baseUrl, url);
            return new Uri(url);
        } }

        public DownloadStringCompletedEventHandler DownloadComplete
        {
            get;
            private set;
        }
        public DownloadDataCompletedEventHandler DownloadDataComplete
        {
            get;
            private set;
        }
        public UploadValuesCompletedEventHandler UploadComplete
        {
            get;
            private set;
        }
        public AsyncCompletedEventHandler FileDownloadComplete
        {
            get;
            private set;
        }

        /// <summary>
        /// Shared setup for the constructors. It is called before the specific handler is assigned,
        /// so that assignment is not overwritten.
        /// </summary>
        private void Init(String url, CookieCollection cookies, bool useProxy)
        {
            this.url = url;
            this.useProxy = useProxy;
            this.cookies = cookies;

            DownloadComplete = null;
            DownloadDataComplete = null;
            UploadComplete = null;
        }

        public QueueEntry(String url, DownloadStringCompletedEventHandler DownloadString, CookieCollection cookies, bool useProxy)
        {
            Init(url, cookies, useProxy);
            this.DownloadComplete = DownloadString;
        }

        public QueueEntry(String url, DownloadDataCompletedEventHandler DownloadDataComplete, CookieCollection cookies, bool useProxy)
        {
            Init(url, cookies, useProxy);
            this.DownloadDataComplete = DownloadDataComplete;
        }

        /// <summary>
        /// filename is the local path the download is written to.
        /// </summary>
        public QueueEntry(String url, String filename, AsyncCompletedEventHandler FileDownloadComplete, CookieCollection cookies, bool useProxy)
        {         
            this.filename = filename;
            Init(url, cookies, useProxy);
            this.FileDownloadComplete = FileDownloadComplete;
        }

        /// <summary>
        /// postParams starts empty. Values added to it before dispatch are sent as the form body of
        /// a POST.
        /// </summary>
        public QueueEntry(String url, UploadValuesCompletedEventHandler UploadValues, CookieCollection cookies, bool useProxy)
        {
            Init(url, cookies, useProxy);

            this.UploadComplete = UploadValues;
            this.postParams = new NameValueCollection();
        }
    }
}
