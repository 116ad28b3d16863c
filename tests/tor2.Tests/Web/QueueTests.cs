/*
 * Checks that entries put on the shared TrackerViewClass.loadQueue are fetched from a local
 * TestServer and that each completion reaches its own handler. Every handler completes a
 * TaskCompletionSource, so the test thread can wait on all of them with one timeout and then
 * inspect both the event arguments and the requests the server recorded. The first test covers a
 * string download, a data download with a relative address, a form post and a file save, using
 * both Enqueue and PriorityEnqueue. The second queues two failing addresses ahead of a good one.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace tor2.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// Timeout in milliseconds for each Task.WaitAll; if a handler never fires, the assertion
        /// fails instead of hanging.
        /// </summary>
        const int wait = 15000;

        [Fact]
        public void EachKindOfEntryReachesTheServerAndItsHandler()
        {
            string file = Path.GetFullPath("queue.torrent");
            // Removes a file left by an earlier run, so the later read can only see content
            // written by this run.
            File.Delete(file);
            using (TestServer server = new TestServer((request, response) => "answer " + request.Url.AbsolutePath))
            {
                CookieCollection cookies = new CookieCollection { new Cookie("sid", "42", "/", "127.0.0.1") };
                TaskCompletionSource<DownloadStringCompletedEventArgs> text = new TaskCompletionSource<DownloadStringCompletedEventArgs>();
                TaskCompletionSource<DownloadDataCompletedEventArgs> data = new TaskCompletionSource<DownloadDataCompletedEventArgs>();
                TaskCompletionSource<UploadValuesCompletedEventArgs> post = new TaskCompletionSource<UploadValuesCompletedEventArgs>();
                TaskCompletionSource<AsyncCompletedEventArgs> saved = new TaskCompletionSource<AsyncCompletedEventArgs>();

                TrackerViewClass.loadQueue.Enqueue(new QueueEntry(server.Url + "text", (sender, e) => text.TrySetResult(e), cookies, false));
                // Only "data" is given as the address; by the Uri rules it replaces the last
                // segment of baseUrl, so ".../category" becomes ".../data".
                TrackerViewClass.loadQueue.Enqueue(new QueueEntry("data", (sender, e) => data.TrySetResult(e), cookies, false) { baseUrl = new System.Uri(server.Url + "category") });
                QueueEntry logon = new QueueEntry(server.Url + "login", (sender, e) => post.TrySetResult(e), cookies, false);
                logon.postParams.Add("login", "user");
                logon.postParams.Add("password", "secret");
                TrackerViewClass.loadQueue.PriorityEnqueue(logon);
                TrackerViewClass.loadQueue.PriorityEnqueue(new QueueEntry(server.Url + "file", file, (sender, e) => saved.TrySetResult(e), cookies, false));

                // WaitAll returns false when the timeout passes before all four handlers have
                // fired.
                Assert.True(Task.WaitAll(new Task[] { text.Task, data.Task, post.Task, saved.Task }, wait));
                Assert.Equal("answer /text", text.Task.Result.Result);
                Assert.Equal("answer /data", Encoding.UTF8.GetString(data.Task.Result.Result));
                Assert.Equal("answer /login", Encoding.UTF8.GetString(post.Task.Result.Result));
                Assert.Null(saved.Task.Result.Error);
                Assert.Equal("answer /file", File.ReadAllText(file));

                // Single also fails if the login entry was sent zero times or more than once.
                TestServer.Seen login = server.Requests.Single(r => r.Path == "/login");
                Assert.Equal("POST", login.Method);
                // The form body keeps the order in which the parameters were added.
                Assert.Equal("login=user&password=secret", login.Body);
                Assert.All(server.Requests.Where(r => r.Path != "/login"), r => Assert.Equal("GET", r.Method));
                Assert.All(server.Requests, r => Assert.Equal("sid=42", r.Cookie));
            }
            // This runs after the server is disposed, and only if every assertion passed.
            File.Delete(file);
        }

        [Fact]
        public void FailedRequestsReachTheHandlerWithAnErrorAndTheQueueGoesOn()
        {
            using (TestServer server = new TestServer((request, response) =>
            {
                if (request.Url.AbsolutePath == "/missing")
                    response.StatusCode = 404;
                return "ok";
            }))
            {
                TaskCompletionSource<DownloadDataCompletedEventArgs>[] done = Enumerable.Range(0, 3).Select(i => new TaskCompletionSource<DownloadDataCompletedEventArgs>()).ToArray();
                // The first address gets a 404, the second is a port with no listener (connection
                // refused), and the third succeeds.
                string[] urls = { server.Url + "missing", "http://127.0.0.1:" + TestServer.FreePort() + "/", server.Url + "next" };
                for (int i = 0; i < urls.Length; i++)
                {
                    // Copies the source to a local: a for loop shares one i across iterations, so
                    // capturing i in the lambda would not give each entry its own source.
                    TaskCompletionSource<DownloadDataCompletedEventArgs> d = done[i];
                    TrackerViewClass.loadQueue.Enqueue(new QueueEntry(urls[i], (sender, e) => d.TrySetResult(e), null, false));
                }

                Assert.True(Task.WaitAll(done.Select(d => (Task)d.Task).ToArray(), wait));
                foreach (DownloadDataCompletedEventArgs failed in new[] { done[0].Task.Result, done[1].Task.Result })
                {
                    Assert.NotNull(failed.Error);
                    // Assert.Empty throws on null, so this also requires a failed entry to report
                    // an empty array rather than null.
                    Assert.Empty(failed.Result);
                }
                // The third entry succeeds, so the two failures before it did not stop the queue.
                Assert.Null(done[2].Task.Result.Error);
                Assert.Equal("ok", Encoding.UTF8.GetString(done[2].Task.Result.Result));
            }
        }
    }
}
