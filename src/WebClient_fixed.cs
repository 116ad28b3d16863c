using System;
using System.Collections.Specialized;
using System.Net;
using System.Threading;

namespace tor2
{
    /// <summary>
    /// WebClient that keeps cookies across its requests and uses the shared proxy when asked. It
    /// runs each async operation on its own thread and raises its own completion events.
    /// </summary>
    class WebClient_fixed : WebClient
    {
        /// <summary>
        /// One container per client. Cookies passed in are seeded here, and every response to this
        /// client adds to it.
        /// </summary>
        readonly CookieContainer m_container = new CookieContainer();
        private bool useProxy = false;

        public WebClient_fixed(CookieCollection cookies, bool useProxy)
        {
            this.useProxy = useProxy;
            if (cookies != null)
                m_container.Add(cookies);

            // A null shared proxy leaves the default proxy in place. The check is repeated per
            // request in GetWebRequest.
            if (useProxy && ProxyCoreClass.Proxy != null)
                Proxy = ProxyCoreClass.Proxy;
        }

        public CookieCollection Cookies
        {
            get;
            private set;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest wr = null;
            WebRequest webRequest = null;
            try
            {
                webRequest = base.GetWebRequest(address);
                wr = webRequest as HttpWebRequest;
                if (wr != null)
                {
                    wr.UserAgent = "Mozilla/5.0 (Windows NT 6.1; rv:21.0) Gecko/20100101 Firefox/21.0";
                    // Redirects are followed up to 10 times. ResponseUrl then reports the final
                    // address.
                    wr.MaximumAutomaticRedirections = 10;
                    wr.AllowAutoRedirect = true;

                    // Sharing the container makes cookies from earlier responses go out on later
                    // requests of this client.
                    wr.CookieContainer = m_container;
                    // Bodies are decompressed before the results are built, so callers get plain
                    // content.
                    wr.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                    if (useProxy && ProxyCoreClass.Proxy != null)
                        wr.Proxy = ProxyCoreClass.Proxy;
                }
            }
            catch (Exception)
            { throw; }
            return webRequest;
        }

        /// <summary>
        /// Both overloads read cookies, so ResponseUrl and Cookies are set whether the base class
        /// fetches synchronously or asynchronously.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            WebResponse webResponse = base.GetWebResponse(request, result);
            this.ReadCookies(webResponse);
            return webResponse;
        }


        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse webResponse = base.GetWebResponse(request);
            this.ReadCookies(webResponse);
            return webResponse;
        }

        /// <summary>
        /// Non-HTTP responses leave ResponseUrl and Cookies unchanged. Cookies holds every
        /// container cookie matching the final URI, not only the ones this response set.
        /// </summary>
        private void ReadCookies(WebResponse r)
        {
            var response = r as HttpWebResponse;
            if (response != null)
            {
                ResponseUrl = response.ResponseUri.ToString();
                Cookies = m_container.GetCookies(response.ResponseUri);
            }
        }

        public String ResponseUrl
        {
            get;
            private set;
        }


        /// <summary>
        /// Holds only the most recently started worker thread.
        /// </summary>
        Thread _tempThread;
        /// <summary>
        /// Hides the base method, so it is reached only through a WebClient_fixed reference. With
        /// no handler attached nothing is downloaded. The handler runs on the worker thread, so UI
        /// code must marshal back itself.
        /// </summary>
        public void DownloadFileAsync(Uri address, string fileName)
        {
            if (DownloadFileCompleted == null)
                return;

            _tempThread = new Thread(() =>
            {
                try
                {
                    this.DownloadFile(address, fileName);
                    // Success is reported with a null Error.
                    this.DownloadFileCompleted(this, new AsyncCompletedEventArgs(null, false, new Object()));
                }
                catch (Exception ex)
                {
                    this.DownloadFileCompleted(this, new AsyncCompletedEventArgs(ex, false, new Object()));
                }
            });
            _tempThread.Start();
            return ;
        }

        public void DownloadDataAsync(Uri address)
        {
            if (DownloadDataCompleted == null)
                return ;

            _tempThread = new Thread(() =>
            {
                try
                {
                    byte[] d = this.DownloadData(address);

                    this.DownloadDataCompleted(this, new DownloadDataCompletedEventArgs(d, null, false, new Object()));
                }
                catch (Exception ex)
                {
                    // On failure Result is an empty array, never null, so check Error to tell a
                    // failure from an empty body.
                    this.DownloadDataCompleted(this, new DownloadDataCompletedEventArgs(new byte[0], ex, false, new Object()));
                }
            });
            _tempThread.Start();
            return;
        }

        public void UploadValuesAsync(Uri address, string method, NameValueCollection data)
        {
            if (UploadValuesCompleted == null)
                return;

            _tempThread = new Thread(() =>
            {
                try
                {
                    byte[] d = this.UploadValues(address, method, data);

                    this.UploadValuesCompleted(this, new UploadValuesCompletedEventArgs(d, null, false, new Object()));
                }
                catch (Exception ex)
                {
                    this.UploadValuesCompleted(this, new UploadValuesCompletedEventArgs(new byte[0], ex, false, new Object()));
                }
            });
            _tempThread.Start();
            return;
        }

        public void DownloadStringAsync(Uri address)
        {
            if (DownloadStringCompleted == null)
                return;
            _tempThread = new Thread(() =>
            {
                try
                {
                    string d = this.DownloadString(address);

                    this.DownloadStringCompleted(this, new DownloadStringCompletedEventArgs(d, null, false, new Object()));
                }
                catch (Exception ex)
                {
                    // On failure Result is an empty string. Error tells a failure apart from an
                    // empty page.
                    this.DownloadStringCompleted(this, new DownloadStringCompletedEventArgs("", ex, false, new Object()));
                }
            });
            _tempThread.Start();
            return;
        }

        private void ClearThread()
        {
            if (_tempThread != null)
            {
                _tempThread.Abort();
                _tempThread = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// These hide the base events, so handlers attached here are raised only by the methods
        /// above, never by WebClient's own async machinery.
        /// </summary>
        public new event AsyncCompletedEventHandler DownloadFileCompleted;
        public new event DownloadDataCompletedEventHandler DownloadDataCompleted;
        public new event UploadValuesCompletedEventHandler UploadValuesCompleted;
        public new event DownloadStringCompletedEventHandler DownloadStringCompleted;
    }


    /// <summary>
    /// Outcome of one operation. Error is null on success, and Cancelled is always false as raised
    /// by WebClient_fixed.
    /// </summary>
    public class AsyncCompletedEventArgs : EventArgs
    {
        private readonly Exception error;
        private readonly bool cancelled;
        private readonly object userState;

        /// <summary>
        /// Whether the asynchronous event was cancelled before it completed,
        /// either as a result of calling the respective CancelAsync() method,
        /// or as a result of an internal condition.
        /// </summary>
        public bool Cancelled
        {
            get { return cancelled; }
        }

        /// <summary>
        /// An exception generated during the asynchronous event, if applicable.
        /// </summary>
        public Exception Error
        {
            get { return error; }
        }

        /// <summary>
        /// A token used to correlate asynchronous operations.
        /// </summary>
        public object UserState
        {
            get { return userState; }
        }

        /// <summary>
        /// Creates an empty event argument object.
        /// </summary>
        public AsyncCompletedEventArgs()
            : this(null, false, null)
        {
        }

        /// <summary>
        /// Creates an instance of <see cref="AsyncCompletedEventArgs"/> to encapsulate additional parameters
        /// required by a former submitted asynchronous operation.
        /// </summary>
        /// <param name="error">An exception generated during the asynchronous operation.</param>
        /// <param name="cancelled">A flag indicating a cancellation, if any, of the asynchronous operation.</param>
        /// <param name="userState">A token used to correleate asynchronous operations.</param>
        public AsyncCompletedEventArgs(Exception error, bool cancelled, object userState)
        {
            this.error = error;
            this.cancelled = cancelled;
            this.userState = userState;
        }

        /// <summary>
        /// Does nothing, so the Result getters never throw. Callers must check Error themselves.
        /// </summary>
        protected void RaiseExceptionIfNecessary()
        {
        }
    }

    public class DownloadDataCompletedEventArgs : AsyncCompletedEventArgs
    {
        private byte[] m_Result;

        /// <summary>
        /// Gets a value that represents the resource that was downloaded.
        /// </summary>
        public byte[] Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return m_Result;
            }
        }

        /// <summary>
        /// Initializes a <see cref="DownloadDataCompletedEventArgs"/> instance for a pending
        /// download operation.
        /// </summary>
        /// <param name="result">An array of type <see cref="System.Byte"/>
        /// that receives the downloaded resource.</param>
        /// <param name="exception">An exception.</param>
        /// <param name="cancelled">A value that indicates whether the download was canceled before
        /// it completed.</param>
        /// <param name="userToken">An optional identifier that allows asynchronous operations
        /// to be tracked when completed.</param>
        public DownloadDataCompletedEventArgs(byte[] result, Exception exception, bool cancelled, object userToken)
            : base(exception, cancelled, userToken)
        {
            m_Result = result;
        }
    }

    public class UploadValuesCompletedEventArgs : AsyncCompletedEventArgs
    {
        private byte[] m_Result;

        /// <summary>
        /// Gets a value that represents the response to the upload.
        /// </summary>
        public byte[] Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return m_Result;
            }
        }

        /// <summary>
        /// Initializes a <see cref="UploadValuesCompletedEventArgs"/> instance for a pending
        /// upload operation.
        /// </summary>
        /// <param name="result">An array of type <see cref="System.Byte"/>
        /// that receives the responce.</param>
        /// <param name="exception">An exception.</param>
        /// <param name="cancelled">A value that indicates whether the upload was canceled before
        /// it completed.</param>
        /// <param name="userToken">An optional identifier that allows asynchronous operations
        /// to be tracked when completed.</param>
        public UploadValuesCompletedEventArgs(byte[] result, Exception exception, bool cancelled, object userToken)
            : base(exception, cancelled, userToken)
        {
            m_Result = result;
        }
    }

    public class DownloadStringCompletedEventArgs : AsyncCompletedEventArgs
    {
        private string m_Result;

        /// <summary>
        /// Gets a value that represents the resource that was downloaded.
        /// </summary>
        public string Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return m_Result;
            }
        }

        /// <summary>
        /// Initializes a <see cref="DownloadStringCompletedEventArgs"/> instance for a pending
        /// download operation.
        /// </summary>
        /// <param name="result">The downloaded resource as a string.</param>
        /// <param name="exception">An exception.</param>
        /// <param name="cancelled">A value that indicates whether the download was canceled before
        /// it completed.</param>
        /// <param name="userToken">An optional identifier that allows asynchronous operations
        /// to be tracked when completed.</param>
        public DownloadStringCompletedEventArgs(string result, Exception exception, bool cancelled, object userToken)
            : base(exception, cancelled, userToken)
        {
            m_Result = result;
        }
    }
}
