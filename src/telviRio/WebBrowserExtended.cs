using System.Windows.Forms;

namespace telviRio
{
    /// <summary>
    /// The browser control of the screens. With stopOnError cleared, script errors of a page are
    /// not reported and the page goes on loading, so that the screen itself can look at what
    /// loaded.
    /// </summary>
    public class WebBrowserExtended : WebBrowser
    {
        public static bool stopOnError = true;

        /// <summary>
        /// The user agent of the loaded page, for requests made outside the browser.
        /// </summary>
        public string UserAgent
        {
            get { return Document == null ? null : (string)Document.InvokeScript("eval", new object[] { "navigator.userAgent" }); }
        }

        protected override void OnNavigating(WebBrowserNavigatingEventArgs e)
        {
            ScriptErrorsSuppressed = !stopOnError;
            base.OnNavigating(e);
        }
    }
}
