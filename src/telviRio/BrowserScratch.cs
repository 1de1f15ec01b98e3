using ConsoleApplication1;
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace telviRio
{
    /// <summary>
    /// Base of the screens that drive a web site through a browser control. A screen builds its
    /// controls in InitializeComponent, does its work in start, and ends through
    /// ThreadAbortFunction.
    /// </summary>
    public class BrowserScratch : Form
    {
        protected WebBrowserExtended browser;
        protected ProgressBar progressBar1;
        protected HtmlElement context;
        protected string logFilePath;
        private StreamWriter log;

        protected HtmlDocument document
        {
            get { return browser.Document; }
        }

        /// <summary>
        /// Builds the form, starts the screen's work and, when start returns true, runs the form's
        /// message loop until the screen ends.
        /// </summary>
        public virtual void init()
        {
            InitializeComponent();
            if (start())
            {
                Application.Run(this);
            }
        }

        public virtual bool start()
        {
            return true;
        }

        protected virtual void InitializeComponent()
        {
            this.SuspendLayout();
        }

        /// <summary>
        /// Called when a page does not load in time; the message goes to the output file and the
        /// screen ends.
        /// </summary>
        protected virtual void errorMessage(int status, string message)
        {
            saveFileOut(message);
            ThreadAbortFunction();
        }

        protected virtual void ThreadAbortFunction()
        {
            Application.Exit();
        }

        public void progress(int value)
        {
            progressBar1.Value = value;
        }

        /// <summary>
        /// Shows the page instead of the progress bar, so that the user can act on it.
        /// </summary>
        public void showBrowser(bool maximize)
        {
            progressBar1.Hide();
            browser.Show();
            WindowState = maximize ? FormWindowState.Maximized : FormWindowState.Normal;
            ClientSize = new System.Drawing.Size(1024, 768);
        }

        /// <summary>
        /// Goes back to the progress bar alone.
        /// </summary>
        public void hideBrowser(bool minimize)
        {
            browser.Hide();
            progressBar1.Show();
            WindowState = minimize ? FormWindowState.Minimized : FormWindowState.Normal;
            ClientSize = new System.Drawing.Size(526, 88);
        }

        /// <summary>
        /// Appends a line to the log file; the last line of a session closes it. Logging never
        /// stops a session: without a log file or its folder nothing is written.
        /// </summary>
        public void saveFileLog(string message, bool end)
        {
            try
            {
                if (log == null && logFilePath != null)
                {
                    log = new StreamWriter(logFilePath, true);
                    log.AutoFlush = true;
                }
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
                    if (end)
                    {
                        log.Close();
                        log = null;
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Appends the text to the program's output file, when it has one.
        /// </summary>
        public void saveFileOut(string text)
        {
            if (Program.fileOut != null)
            {
                File.AppendAllText(Program.fileOut, text);
            }
        }

        /// <summary>
        /// Pumps the message loop until the document has loaded and, when elementId is given, until
        /// it holds that element; when url is given, the browser must also be on that address. After
        /// 30 seconds it gives up, and with errorOnTimeout set reports the timeout through
        /// errorMessage.
        /// </summary>
        public bool WaitForLoad(string url, HtmlDocument doc, string elementId = null, bool errorOnTimeout = true)
        {
            DateTime timeout = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < timeout)
            {
                Application.DoEvents();
                doc = browser.Document ?? doc;
                bool loaded = !browser.IsBusy && browser.ReadyState == WebBrowserReadyState.Complete && doc != null;
                bool onUrl = String.IsNullOrEmpty(url) || (browser.Url != null && browser.Url.AbsoluteUri.StartsWith(url));
                if (loaded && onUrl && (elementId == null || doc.GetElementById(elementId) != null))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            if (errorOnTimeout)
            {
                errorMessage(408, "Strona nie wczytała się w wymaganym czasie");
            }
            return false;
        }

        /// <summary>
        /// The cookies that the loaded page sees for the address, for requests made outside the
        /// browser in the same session.
        /// </summary>
        public CookieContainer GetUriCookieContainer(Uri uri)
        {
            CookieContainer cookies = new CookieContainer();
            if (document != null && !String.IsNullOrEmpty(document.Cookie))
            {
                foreach (string cookie in document.Cookie.Split(';'))
                {
                    int index = cookie.IndexOf('=');
                    if (index > 0)
                    {
                        cookies.Add(uri, new Cookie(cookie.Substring(0, index).Trim(), cookie.Substring(index + 1).Trim()));
                    }
                }
            }
            return cookies;
        }
    }
}
