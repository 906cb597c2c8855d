/*
 * Tests Common's config, log, JSON and alert functions and Lang's lookups. They use the real files
 * in the working folder, a one-shot local HTTP server and the Tests.Strings resources. Parallel
 * runs are off because every test shares those files and the thread's UI culture.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using braronix;
using Xunit;

// config.dat, log.dat and log.txt are in the working folder, one per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Lookups through these resources depend on the UI culture that SetLang sets.
        /// </summary>
        static readonly ResourceManager Resources = new ResourceManager("Tests.Strings", typeof(CommonTests).Assembly);

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with no config or log files.
        /// File.Delete does nothing when a file is absent.
        /// </summary>
        public CommonTests()
        {
            foreach (string file in new[] { Common.FILE_CONFIG, Common.FILE_LOG, Common.FILE_LOG_TXT })
                File.Delete(file);
        }

        [Fact]
        public void SavedConfigLoadsBack()
        {
            Config conf = new Config { Language = "zh-TW", ComputerFinger = "finger" };
            conf.Users.Add(new UserAccount("area", "ann", "secret", "token", true, false));
            Common.SaveConfig(conf);

            // The user name must not appear in the saved file as plain text, yet loading must
            // still restore it.
            Assert.DoesNotContain("ann", File.ReadAllText(Common.FILE_CONFIG));
            Config loaded = Common.LoadConfig();
            Assert.Equal("zh-TW", loaded.Language);
            Assert.Equal("finger", loaded.ComputerFinger);
            Assert.Equal(conf.Users, loaded.Users);
        }

        [Fact]
        public void LoadConfigIsNullWithoutAReadableConfig()
        {
            Assert.Null(Common.LoadConfig());
            File.WriteAllText(Common.FILE_CONFIG, "not a config");
            // A missing file and one that does not parse both give null rather than throwing.
            Assert.Null(Common.LoadConfig());
        }

        [Fact]
        public void ConfigVerifiesOnlyOnTheComputerThatMadeIt()
        {
            Config conf = new Config();
            conf.Init();
            // Init must fill in this computer's fingerprint, so the config verifies here, before
            // and after a save and load.
            Assert.NotEqual("", conf.ComputerFinger);
            Assert.True(conf.Verify());
            Common.SaveConfig(conf);
            Assert.True(Common.LoadConfig().Verify());

            conf.ComputerFinger = "another computer";
            // Any other fingerprint makes Verify fail.
            Assert.False(conf.Verify());
        }

        [Fact]
        public void LogDecryptWritesTheLogAsText()
        {
            Common.LogWrite("first entry");
            Common.LogWrite("second entry");
            // log.dat must not hold the messages as plain text.
            Assert.DoesNotContain("entry", File.ReadAllText(Common.FILE_LOG));

            Common.LogDecrypt();
            string text = File.ReadAllText(Common.FILE_LOG_TXT);
            // Each entry becomes a date-and-time line followed by its message line, each ending in
            // CRLF. Two writes therefore give four lines.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\r\nfirst entry\r\n.+\r\nsecond entry\r\n$", text);
        }

        [Fact]
        public void LogDecryptWithoutLogWritesNothing()
        {
            Common.LogDecrypt();
            // With no log.dat, no text file is written.
            Assert.False(File.Exists(Common.FILE_LOG_TXT));
        }

        [Fact]
        public void GetJsonAnswersTheServedObject()
        {
            Assert.Equal(7, (int)Common.GetJson(Serve("{\"count\": 7}"))["count"]);
        }

        [Fact]
        public void GetJsonIsNullWithoutAJsonObject()
        {
            Assert.Null(Common.GetJson(Serve("[1, 2]")));
            Assert.Null(Common.GetJson(Serve("not json")));
            // A port with no listener makes the request fail, and that must also give null.
            Assert.Null(Common.GetJson("http://127.0.0.1:" + FreePort() + "/"));
        }

        [Fact]
        public void LangLooksUpTheCallersResources()
        {
            Lang.SetResource(null);
            // With no resource manager set, both lookups give an empty string.
            Assert.Equal("", Lang.GetString("hello"));
            Assert.Equal("", Lang.GetObject("hello"));

            Lang.SetResource(Resources);
            Lang.SetLang("zh-HK");
            // zh-HK is served the zh-TW text.
            Assert.Equal("Hallo zh-TW", Lang.GetString("hello"));
            Lang.SetLang("fr-FR");
            // fr-FR gives the neutral text.
            Assert.Equal("Hello", Lang.GetObject("hello"));
        }

        [Fact]
        public void SetLangFoldsCultureNames()
        {
            Lang.SetLang("zh-CN");
            // zh-CN becomes zh-CHS, zh-CHT becomes zh-TW, and a language with no mapping, here
            // de-DE, becomes en-US.
            Assert.Equal("zh-CHS", Thread.CurrentThread.CurrentUICulture.Name);
            Lang.SetLang("zh-CHT");
            Assert.Equal("zh-TW", Thread.CurrentThread.CurrentUICulture.Name);
            Lang.SetLang("de-DE");
            Assert.Equal("en-US", Thread.CurrentThread.CurrentUICulture.Name);
        }

        [Fact]
        public void AlertShowsAMessageBox()
        {
            Lang.SetResource(Resources);
            Form shown = null;
            // This timer ticks on this thread's message loop, which keeps running while Alert
            // waits. Each tick closes the first open form so that Alert can return. shown stays
            // null if no form appeared.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                if (Application.OpenForms.Count > 0)
                {
                    shown = Application.OpenForms[0];
                    shown.Close();
                }
            };
            timer.Start();
            Common.Alert("hello");
            timer.Stop();
            Assert.NotNull(shown);
        }

        static int FreePort()
        {
            // Port 0 makes the system pick a free port. Stopping the probe releases the port so
            // the caller can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // serves body once from 127.0.0.1 and answers its URL
        static string Serve(string body)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The callback runs on another thread when the first request arrives. After answering,
            // it closes the listener, which frees the port.
            listener.BeginGetContext(result =>
            {
                HttpListenerResponse response = listener.EndGetContext(result).Response;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
                listener.Close();
            }, null);
            return url;
        }
    }
}
