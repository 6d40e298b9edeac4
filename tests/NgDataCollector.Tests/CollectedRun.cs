using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using Xunit;

namespace NgDataCollector.Tests
{
    [CollectionDefinition("Stand-ins")]
    public class StandInsCollection : ICollectionFixture<CollectedRun> { }

    /// <summary>
    /// Starts the stand-ins from stubs/ the way the README's start command does, then runs the
    /// program's CollectAllData once and keeps what BuildFinalUrl makes of it.
    /// </summary>
    public sealed class CollectedRun : IDisposable
    {
        public static readonly string Stubs = Path.Combine(FindRoot(), "stubs");
        private readonly List<Process> _standIns = new List<Process>();
        private readonly NameValueCollection _query;

        public CollectedRun()
        {
            // Putting stubs/bin first means programs started by bare name are found there before
            // the system's copies.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // This is the port the speedtest server listens on, so HTTP requests that honour
            // http_proxy go to that server.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:8085");
            // Both servers must be listening before the form collects; Start returns only once its
            // port accepts a connection.
            Start(Path.Combine(Stubs, "sqlserver", "server.py"), 1433);
            Start(Path.Combine(Stubs, "speedtest", "server.py"), 8085);

            using (var form = new MainForm())
            {
                Private.Call(form, "CollectAllData");
                Url = Private.Call<string>(form, "BuildFinalUrl");
            }
            // ParseQueryString already decodes one layer of each value, so Number needs no more
            // decoding and Text needs one more.
            _query = HttpUtility.ParseQueryString(new Uri(Url).Query);
        }

        public string Url { get; }

        /// <summary>Text values are encoded twice in the URL, numbers once.</summary>
        public string Text(string name) => HttpUtility.UrlDecode(_query[name]);

        /// <summary>
        /// Parsed with the current culture, so the URL must format numbers the same way. A name
        /// missing from the query gives null, and double.Parse then throws ArgumentNullException.
        /// </summary>
        public double Number(string name) => double.Parse(_query[name], CultureInfo.CurrentCulture);

        private void Start(string script, int port)
        {
            // The script path is quoted so that a folder containing spaces stays one argument to
            // python3.
            _standIns.Add(Process.Start(new ProcessStartInfo("python3", $"\"{script}\"") { UseShellExecute = false }));
            // Polls every 100 ms. Attempts 0 to 99 sleep and retry, and a failure on attempt 100,
            // after about ten seconds, lets the SocketException escape and fail the fixture.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "NgDataCollector.csproj")))
            {
                // TrimEnd is needed because BaseDirectory ends with a separator. Without it,
                // GetDirectoryName of "a/b/" would give "a/b" again and the loop would never
                // climb.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }

        public void Dispose()
        {
            foreach (var process in _standIns)
            {
                process.Kill();
            }
        }
    }
}
