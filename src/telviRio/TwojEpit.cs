/*
 * Drives a hidden Windows Forms web browser through the e-PIT tax portal's login for a taxpayer
 * and, optionally, a spouse, and returns the prepared declaration data. StartServer records the
 * TCP port. In TCP mode, start accepts a single client, reads one XML request ending in '$' and
 * copies its values into the public login fields. Document and navigation handlers then react to
 * each portal page: they pick the login route, fill the login forms and inject a script that
 * copies selected API responses into the page title. The title handler passes that text to
 * sendData. sendData either finishes or runs onLogInCompleted, a timer-driven loop that steps
 * through the spouse pages using the boolean flags. Every reply leaves through sendDataEnd, which
 * writes it to the socket with a "|||||" delimiter and, for a final reply, exits the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Security.Cryptography;
using Newtonsoft.Json;

namespace telviRio
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Docking(DockingBehavior.AutoDock)]
    [ComVisible(true)]
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    public class TwojEpit : BrowserScratch
    {
        /// <summary>
        /// Taxpayer data text from the first sendData call; null until then. onLogInCompleted uses
        /// null here to choose a hard error over a warning followed by this data.
        /// </summary>
        private string returnData = null;
        private TcpClient clientSocket;
        private TcpListener serverSocket;
        /// <summary>
        /// Taxpayer login values, filled from data/podatnikInput in TCP mode; when port is 0, start
        /// reads nothing, so they keep whatever was assigned before.
        /// </summary>
        public string NIPPESEL;
        public string dataUrodzenia;
        public string kwotaPoprzedniRok;
        public string kwotaAktualnyRok;
        public string kwotaNadplatyZaplaty;

        /// <summary>
        /// Spouse login values from data/malzonekInput; a non-null NIPPESELM switches on the spouse
        /// steps and the 120 s deadline.
        /// </summary>
        public string NIPPESELM;
        public string dataUrodzeniaM;
        public string kwotaPoprzedniRokM;
        public string kwotaAktualnyRokM;
        public string kwotaNadplatyZaplatyM;
        /// <summary>
        /// When set, start only opens the portal with checkUrl attached and none of the
        /// data-capturing handlers.
        /// </summary>
        public bool browserInfo;
        /// <summary>
        /// Chooses federation.aspx?IP=5 instead of IP=3 and suppresses the overall deadline timer
        /// and the watchdog.
        /// </summary>
        public bool pz;

        /// <summary>
        /// Overall deadline; created in InitializeComponent only when pz is false, and its Interval
        /// is adjusted in start.
        /// </summary>
        private Timer aTimer;
        /// <summary>
        /// Created once and reused to schedule the next onLogInCompleted pass after a variable
        /// delay.
        /// </summary>
        private Timer onLogInCompletedTimer;
        /// <summary>
        /// Created by tryLogIn at 1500 ms and never stopped by its own handlers, so the same
        /// running timer later carries tryLogInTimerPart1_Tick.
        /// </summary>
        private Timer tryLogInTimer;
        private Timer userConsentTimer;
        /// <summary>
        /// Started once, on the wsfed-signin navigation when pz is false, ticking every 3 s.
        /// </summary>
        private Timer watchDogTimer;
        /// <summary>
        /// Stays null when port is 0, so sendDataEnd then only writes the output file.
        /// </summary>
        private NetworkStream networkStream;
        private int maxRestarts = 0;
        private int port;
        /// <summary>
        /// Set once the spouse confirm button has been clicked; the next sendData call is then
        /// treated as the joint result.
        /// </summary>
        private bool malzonekAuth = false;
        /// <summary>
        /// potwierdz, zaloguj and zatwierdz form a chain: each step clears its own flag and sets
        /// the next, so one pass of onLogInCompleted does one step.
        /// </summary>
        private bool potwierdzMalzonek = false;
        private bool zatwierdzMalzonek = false;
        private bool zalogujMalzonek = false;
        private bool yourpitcurrent = false;
        /// <summary>
        /// Both set inside the spouse branch of onLogInCompleted; start without the joint button
        /// means no prepared declaration was offered.
        /// </summary>
        private bool wspolnieZMalzonkiem = false;
        private bool wspolnieZMalzonkiemStart = false;
        private bool yourpitSent = false;
        /// <summary>
        /// Count visits to the login page so that the second visit retries and the fourth ends with
        /// an error (see checkUrl).
        /// </summary>
        private bool alreadyLogged = false;
        private bool restartLogged = false;
        private int numMainContent_btnLogin = 0;

        /// <summary>
        /// The port decides both whether start opens a socket and how InitializeComponent sizes the
        /// browser.
        /// </summary>
        public void StartServer(int port)
        {
            this.port = port;
            init();
        }
        public override void init()
        {
            base.init();
        }
        /// <summary>
        /// Returns the named child's text, or null when the name appears nowhere in the node's
        /// inner XML, so a missing element gives null instead of a NullReferenceException.
        /// </summary>
        public string getXmlValue(string valName, XmlNode node)
        {
            if (node.InnerXml.IndexOf(valName) > -1)
            {
                return node.SelectSingleNode(valName).InnerText;
            }
            return null;
        }

        /// <summary>
        /// With a file holding "1" to "5", sends the matching canned error (and, for "4", a warning
        /// first) and exits the process. Any other content goes out as data, and a missing file
        /// returns false with nothing sent.
        /// </summary>
        public bool mockErrors()
        {
            string path = "c:\\temp\\mock.txt";
            string text = "";
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception)
            {
                return false;
            }

            // Each case ends with end=true, which reaches Environment.Exit through sendDataEnd, so
            // the breaks and return are not reached after a send.
            switch (text)
            {
                case "1":
                    sendDataStatus("err", 401, "Nie podano numeru NIP/PESEL", true);
                    break;
                case "2":
                    sendDataStatus("err", 400, "Błąd połączenia ze stroną https://epit.podatki.gov.pl, spróbuj ponownie później", true);
                    break;
                case "3":
                    sendDataStatus("err", 401, "Nieznany błąd", true);
                    break;
                case "4":
                    sendDataStatus("warning", 200, "WARNING", false);
                    sendDataStatus("err", 400, "Nie udało się wczytać danych NIP/PESEL", true);
                    break;
                case "5":
                    sendDataStatus("err", 402, "Nie udało się wczytać danych podatnika - podatnik prowadził działalność gospodarczą lub już wypełnił PIT", true);
                    break;
                default:
                    sendDataEnd(text, true);
                    return true;
            }
            return true;

        }
        /// <summary>
        /// Reads the client's request in TCP mode, sets the deadline and attaches the browser
        /// handlers before the first navigation; returns false only when the taxpayer ID is
        /// missing.
        /// </summary>
        public override bool start()
        {
            if (port != 0)
            {
                WebBrowserExtended.stopOnError = false;

                // Base-class log path; set before the first saveFileLog call below.
                logFilePath = "c:\\temp\\log.txt";
                // TcpListener(int) listens on every local address for this port.
                this.serverSocket = new TcpListener(port);

                this.clientSocket = null;
                this.serverSocket.Start();
                saveFileLog(" >> Server Started",false);
                // Blocks the calling thread until one client connects; only this client is ever
                // served.
                this.clientSocket = this.serverSocket.AcceptTcpClient();
                saveFileLog(" >> Accept connection from client",false);

                networkStream = this.clientSocket.GetStream();
                // Requests longer than 64 KB are cut at the buffer end, and a '$' beyond that
                // point is never seen.
                byte[] bytesFrom = new byte[65536];

                if (this.clientSocket.ReceiveBufferSize > 0)
                {
                    // The request may come in several segments, so reading goes on until a '$'
                    // has come, the client stops sending or the buffer is full.
                    int received = 0, read;
                    while (received < bytesFrom.Length && (read = networkStream.Read(bytesFrom, received, bytesFrom.Length - received)) > 0)
                    {
                        received += read;
                        // Only the bytes just read are searched, because earlier segments were
                        // already checked and held no '$'.
                        if (Array.IndexOf(bytesFrom, (byte)'$', received - read, read) > -1)
                            break;
                    }
                    // Decoding once after all reads keeps a multi-byte UTF-8 character split
                    // across segments intact.
                    string dataFromClient = System.Text.Encoding.UTF8.GetString(bytesFrom, 0, received);
                    // The client's request ends with '$'. Bytes after it are dropped before
                    // parsing. Without a '$', nothing is parsed and the flow goes on with empty
                    // fields.
                    int endIndex = dataFromClient.IndexOf("$");
                    if (endIndex > -1)
                    {
                        dataFromClient = dataFromClient.Substring(0, endIndex);
                        saveFileLog(dataFromClient, false);
                        XmlDocument xml = new XmlDocument();
                        // Without a resolver, LoadXml does not fetch external DTDs or entities
                        // named in the request.
                        xml.XmlResolver = null;
                        // Malformed XML throws here, and start does not catch it.
                        xml.LoadXml(dataFromClient);

                        // Relative to the document, so the root element must be named data; with
                        // several podatnikInput nodes the last one's values win.
                        String xpath = "data/podatnikInput";
                        XmlNodeList nodes = xml.SelectNodes(xpath);
                        foreach (XmlNode node in nodes)
                        {
                            NIPPESEL = getXmlValue("NIPPESEL", node);
                            dataUrodzenia = getXmlValue("dataUrodzenia", node);
                            kwotaPoprzedniRok = getXmlValue("kwotaPoprzedniRok", node);
                            kwotaAktualnyRok = getXmlValue("kwotaAktualnyRok", node);
                            kwotaNadplatyZaplaty = getXmlValue("kwotaNadplatyZaplaty", node);
                        }
                        xpath = "data/malzonekInput";
                        nodes = xml.SelectNodes(xpath);
                        foreach (XmlNode node in nodes)
                        {
                            dataUrodzeniaM = getXmlValue("dataUrodzenia", node);
                            kwotaPoprzedniRokM = getXmlValue("kwotaPoprzedniRok", node);
                            kwotaAktualnyRokM = getXmlValue("kwotaAktualnyRok", node);
                            NIPPESELM = getXmlValue("NIPPESEL", node);
                            kwotaNadplatyZaplatyM = getXmlValue("kwotaNadplatyZaplaty", node);
                            // The client may send the text "null" for no spouse; clearing it keeps
                            // the spouse steps off.
                            if (NIPPESELM == "null")
                            {
                                NIPPESELM = null;
                            }
                        }
                        // sendDataStatus with end=true exits the process, so the return is only
                        // reached if that call returns.
                        if (NIPPESEL == null || NIPPESEL == "")
                        {
                            sendDataStatus("err", 401, "Nie podano numeru NIP/PESEL", true);
                            return false;
                        }

                    }

                }
            }
            else
            {
                // Without a socket and without pz, the deadline drops from the 120 s set in
                // InitializeComponent to 90 s.
                if (!pz)
                    aTimer.Interval = 90000;
            }
            progress(10);

            if (browserInfo)
            {
                showBrowser(false);
                browser.DocumentCompleted += checkUrl;
                WebBrowserExtended.stopOnError = false;
                browser.Navigate("https://epit.podatki.gov.pl");
                return true;
            }

            // A spouse run takes more page steps, so the deadline goes back to 120 s.
            if (NIPPESELM != null)
            {
                if (!pz)
                {
                    aTimer.Interval = 120000;
                }
            }
            // Handlers are attached before Navigate so the first page's events are caught.
            browser.DocumentTitleChanged += new System.EventHandler(this.Browser_DocumentTitleChanged);
            browser.DocumentCompleted += checkUrl;
            browser.DocumentCompleted += checkErrors;
            browser.Navigated += browser_Navigated;
            browser.Navigating += browser_Navigating;

            browser.Navigate("https://epit.podatki.gov.pl");
            return true;
        }
        /// <summary>
        /// The injected script writes "_twojEPIT:" plus a JSON response into the title. For example
        /// "_twojEPIT:{...}" passes "{...}" to sendData, while "_twojEPITPoprz:..." fails the
        /// IndexOf(...) == 0 test and is ignored.
        /// </summary>
        private void Browser_DocumentTitleChanged(object sender, EventArgs e)
        {
            if (browser.DocumentTitle.IndexOf("_twojEPIT:") == 0)
            {
                sendData(browser.DocumentTitle.Substring(("_twojEPIT:").Length), null);
            }
        }
        /// <summary>
        /// Runs on every completed document; the URL tests are independent ifs, so more than one
        /// could act on the same page.
        /// </summary>
        protected virtual void checkUrl(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            saveFileLog(browser.Url.AbsoluteUri,false);

            if (browser.Url.AbsoluteUri == "https://epit.podatki.gov.pl/yourpit/current")
            {
                progress(60);
            }

            if (browser.Url.AbsoluteUri.IndexOf("https://epit1.podatki.gov.pl/FPSTS/selectRealm.aspx") > -1)
            {

                // Skips the realm choice page by navigating directly to the federation URL that
                // matches pz.
                if (pz)
                {
                    browser.Navigate("https://epit1.podatki.gov.pl/FPSTS/federation.aspx?IP=5");
                }
                else
                {
                    browser.Navigate("https://epit1.podatki.gov.pl/FPSTS/federation.aspx?IP=3");
                }
            }

            if (browser.Url.AbsoluteUri.IndexOf("https://pz.gov.pl/dt/login/login") > -1)
            {

                // On the pz login page the browser is shown so the user can log in. The bank
                // column's content is replaced with a notice, and the consent button is clicked if
                // present.
                showBrowser(false);
                HtmlElement banklogin = browser.Document.GetElementById("bankColumn");
                if (banklogin != null)
                {
                    banklogin.InnerHtml = "<br><h2 tabindex='0' class='h2 max-width'>Opcja logowania przez bank za pośrednictwem programu e-pity obecnie jest niedostępna</h2>";
                }
                HtmlElement gdprActionBtn = browser.Document.GetElementById("gdprActionBtn");
                if (gdprActionBtn != null)
                {
                    gdprActionBtn.InvokeMember("click");
                }
            }

            // Returning to processRequest hides the browser again.
            if (browser.Url.AbsoluteUri.IndexOf("https://epit1.podatki.gov.pl/fpsts/processRequest.aspx") > -1)
            {
                progress(30);
                hideBrowser(false);
            }


            // Trace of repeated visits to a page with the ID field: 1st logs in
            // (alreadyLogged=true); 2nd clears it, sets restartLogged and retries via
            // /yourpit/current; 3rd logs in again; 4th sends an error and exits.
            if (browser.Url.AbsoluteUri.IndexOf("https://epit1.podatki.gov.pl/IPSTS.TAX/Login.aspx") > -1)
            {
                progress(30);
                // Ends the run with the portal's own message if the page shows an error label.
                onLogInCheckError("");
                HtmlElement txtIDUser = browser.Document.GetElementById("MainContent_txtIDUser");
                if (txtIDUser != null)
                {
                    if (alreadyLogged)
                    {
                        if (restartLogged)
                            sendDataStatus("err", 401, "Nie udało się wczytać danych", true);
                        alreadyLogged = false;
                        restartLogged = true;
                        saveFileLog("restart", false);
                        browser.Navigate("https://epit.podatki.gov.pl/yourpit/current");
                    }
                    else
                    {
                        alreadyLogged = true;
                        tryLogIn();
                    }
                }
                // The second login step is recognised by its amount field, whatever the ID-field
                // outcome.
                HtmlElement txtAuthPart3 = browser.Document.GetElementById("MainContent_txtAuthPart3");
                if (txtAuthPart3 != null)
                {
                    onLogInCompletedPart1();
                }
            }
        }

        /// <summary>
        /// Calls restart(false) on every 3 s tick.
        /// </summary>
        private void WatchDogTimer_Tick(object sender, EventArgs e)
        {
            restart(false);
        }
        private void restart(bool force)
        {
        }
        /// <summary>
        /// Reports a failed connection page or an insecure connection as error 400. The handler is
        /// detached first so that a later document cannot report again.
        /// </summary>
        public void checkErrors(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if ((browser.Document != null && browser.Document.Body != null && browser.Document.Body.Id == "ERR_CONNECT_FAIL") || browser.EncryptionLevel == WebBrowserEncryptionLevel.Insecure)
            {
                browser.DocumentCompleted -= checkErrors;
                sendDataStatus("err", 400, "Błąd połączenia ze stroną https://epit.podatki.gov.pl, spróbuj ponownie później", true);
            }
        }
        /// <summary>
        /// Routes base-class errors through the same JSON status reply and ends the run.
        /// </summary>
        protected override void errorMessage(int status, string errorMessage)
        {
            sendDataStatus("err", status, errorMessage, true);
        }
        /// <summary>
        /// Fills the four first-step fields by element ID, which must all exist or GetElementById
        /// returns null and the call throws. The click is deferred to a 1500 ms timer tick.
        /// </summary>
        public void tryLogIn()
        {
            saveFileLog("----------------------LOGING----------------------", false);
            browser.Document.GetElementById("MainContent_txtIDUser").SetAttribute("value", NIPPESEL);
            WaitForLoad("", document);
            browser.Document.GetElementById("MainContent_uidpBirthday").SetAttribute("value", dataUrodzenia);
            browser.Document.GetElementById("MainContent_txtAuthPart1").SetAttribute("value", kwotaPoprzedniRok);
            WaitForLoad("", document);
            browser.Document.GetElementById("MainContent_txtAuthPart2").SetAttribute("value", kwotaAktualnyRok);
            WaitForLoad("", document);
            tryLogInTimer = new System.Windows.Forms.Timer();
            tryLogInTimer.Interval = 1500;
            tryLogInTimer.Tick += new EventHandler(tryLogInTimer_Tick);
            tryLogInTimer.Start();
        }
        private void tryLogInTimer_Tick(object sender, EventArgs e)
        {
            // Removing the handler at once makes this tick run once per tryLogIn, though the timer
            // keeps ticking for the part-1 handler.
            tryLogInTimer.Tick -= new EventHandler(tryLogInTimer_Tick);
            HtmlElement btn = browser.Document.GetElementById("MainContent_btnLogin");
            if (btn != null)
            {
                saveFileLog("clicked MainContent_btnLogin",false);
                btn.InvokeMember("click");
            }
            saveFileLog("numMainContent_btnLogin: "+ numMainContent_btnLogin.ToString(), false);
            // Post-increment compares the old value, so the reset branch runs on the call where
            // the counter was already 11.
            if (numMainContent_btnLogin++ > 10)
            {
                numMainContent_btnLogin = 0;
                tryLogInTimer.Tick -= new EventHandler(tryLogInTimer_Tick);
                if (btn != null)
                {
                    saveFileLog("restart1", false);
                }
            }
        }
        /// <summary>
        /// Ends the run whenever the lblErrorMessage element exists. A non-empty argument overrides
        /// the page text, and an empty page text falls back to a generic unknown-error message.
        /// </summary>
        public void onLogInCheckError(string error = "")
        {
            HtmlElement lblErrorMessage = browser.Document.GetElementById("lblErrorMessage");
            if (lblErrorMessage != null)
            {
                if (error == "")
                {
                    error = lblErrorMessage.InnerText;
                }
                if (error == null || error == "")
                {
                    error = "Nieznany błąd";
                }
                sendDataStatus("err", 401, error, true);
            }
        }
        /// <summary>
        /// Fills the second-step amount and fires an 'input' event on it four times so the page's
        /// script sees the value. It then hooks the click onto tryLogInTimer, which tryLogIn must
        /// already have created. The optional parameters let it also serve as a DocumentCompleted
        /// handler.
        /// </summary>
        public void onLogInCompletedPart1(object sender = null, WebBrowserDocumentCompletedEventArgs e = null)
        {
            onLogInCheckError("");
            browser.Document.GetElementById("MainContent_txtAuthPart3").SetAttribute("value", kwotaNadplatyZaplaty);
            WaitForLoad("", document);

            for (int i = 0; i < 4; i++)
            {
                browser.Document.InvokeScript("eval", new Object[] { "var event = document.createEvent('Event');event.initEvent('input', false, true);document.getElementById('MainContent_txtAuthPart3').dispatchEvent(event);" });
            }
            tryLogInTimer.Tick += new EventHandler(tryLogInTimerPart1_Tick);
        }
        /// <summary>
        /// Removes itself first, so the second login button is clicked on one tick only.
        /// </summary>
        private void tryLogInTimerPart1_Tick(object sender, EventArgs e)
        {
            tryLogInTimer.Tick -= new EventHandler(tryLogInTimerPart1_Tick);
            if (browser.Document.GetElementById("MainContent_btnLogin2") != null)
                browser.Document.GetElementById("MainContent_btnLogin2").InvokeMember("click");
        }
        /// <summary>
        /// Uses a fixed wrong-amount message in place of the page text, but only if an error label
        /// is present.
        /// </summary>
        private void onLogInCompletedPart2(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            onLogInCheckError("Podana została nieprawidłowa kwota do zapłaty/nadpłaty " + kwotaNadplatyZaplaty);
        }
        /// <summary>
        /// On the two yourpit paths, installs a script once per page (guarded by
        /// window.__TwojeEpitEvent). It wraps XMLHttpRequest.open to remember each URL and send to
        /// watch its response. Responses from the form endpoints are copied to the document title,
        /// which Browser_DocumentTitleChanged reads.
        /// </summary>
        private void browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            if (e.Url.AbsolutePath == "/yourpit/current" || e.Url.AbsolutePath == "/yourpit/sent/2018")
            {
                string script =
@"if (!window.__TwojeEpitEvent) { 
function setTitle(title, timeOut) { if (timeOut) {setTimeout(setTitle, 1000, title); } else {window.document.title = title} }
window.__TwojeEpitEvent = true;
(function (send) { 
    XMLHttpRequest.prototype.send = function (body) { 
    this.addEventListener('load', function(aaa) { if (this._url.indexOf('/api/epit/GetPrepareForms/2019/1/') >= 0 || this._url.indexOf('/api/epit/PreapreFormWithSpouse') >= 0) { setTitle('_twojEPIT:' + this.responseText, true) } else if (this._url.indexOf('/api/epit/GetSubmittedForms/2018/1') >= 0) { setTitle('_twojEPITPoprz:' + this.responseText, true); }}, false); send.call(this, body, false); 
    };
})(XMLHttpRequest.prototype.send);
(function (open) { 
    XMLHttpRequest.prototype.open = function (bstrMethod, bstrUrl, varAsync, varUser, varPassword) { 
   this._url = bstrUrl; open.call(this, bstrMethod, bstrUrl, varAsync, varUser, varPassword); 
    };
})(XMLHttpRequest.prototype.open);}
";

                // setTitle(t, true) schedules setTitle(t) after 1000 ms with timeOut undefined,
                // which then assigns the title, so each matching response appears in the title
                // after about one second.
                browser.Document.InvokeScript("eval", new Object[] { script });
                yourpitcurrent = true;


            }
        }
        /// <summary>
        /// The consent page gets a 2 s check that refreshes a page stuck on "Working...".
        /// </summary>
        private void browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (e.Url.AbsoluteUri.IndexOf("https://epit1.podatki.gov.pl/FPSTS/userConsent.aspx") == 0)
            {
                progress(50);
                userConsentTimer = new System.Windows.Forms.Timer();
                userConsentTimer.Interval = 2000;
                userConsentTimer.Tick += new EventHandler(this.userConsentTimer_Tick);
                userConsentTimer.Start();
            }
            // The watchdog is created at most once, because it is only built while the field is
            // still null.
            if (!pz && watchDogTimer == null)
            {
                if (e.Url.AbsoluteUri == "https://epit.podatki.gov.pl/account/wsfed-signin")
                {
                    watchDogTimer = new System.Windows.Forms.Timer();
                    watchDogTimer.Interval = 3000;
                    watchDogTimer.Tick += new EventHandler(this.WatchDogTimer_Tick);
                    watchDogTimer.Start();
                }
            }
        }
        private void userConsentTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer single-shot.
            userConsentTimer.Stop();
            if (browser.Document.Title == "Working...")
            {
                browser.Refresh(WebBrowserRefreshOption.Continue);
            }
        }
        /// <summary>
        /// Called with each captured response. Without spouse confirmation it stores the data and
        /// either starts the spouse steps or sends the data and exits. After confirmation, a
        /// response marked as a failed join sends a warning plus the earlier taxpayer-only
        /// returnData instead of the new text.
        /// </summary>
        public void sendData(string dane, string danePoprzRok)
        {
            yourpitSent = true;
            if (malzonekAuth)
            {
                // A failed join is a response that begins with a null formId or has a null
                // identitySpouse, and also carries an "ER" result code; the specific code picks
                // the reason appended to the message.
                if ((dane.IndexOf("{\"formId\":null") == 0 || dane.Contains("identitySpouse\":null")) && dane.Contains("resultCode\":\"ER"))
                {
                    string message = "Nie wczytano danych współmałżonka";

                    if (dane.Contains("identitySpouse\":null"))
                    {
                        message += ", ponieważ podano nieprawidłowe dane logowania dla małżonka";
                    }
                    else if (dane.Contains("ER2503"))
                    {
                        message += ", ponieważ małżonek prowadzi działalność gospodarczą lub najem";
                    }
                    else if (dane.Contains("ER2505"))
                    {
                        message += ", ponieważ małżonek prowadzi działalność gospodarczą opodatkowaną podatkiem liniowym";
                    }
                    else if (dane.Contains("ER2507"))
                    {
                        message += ", ponieważ małżonek już rozliczył PIT";
                    }
                    else
                    {
                        message += ", ponieważ jedno z Was prowadzi działalność gospodarczą lub już rozliczył PIT";
                    }
                    message += ". Czy kontynuować wczytanie danych tylko z jednego e-PIT?";
                    sendDataStatus("warning", 200, message);
                    saveFileLog("OK", true);
                    // returnData still holds the taxpayer-only text from the first call, because
                    // it is only replaced further below.
                    sendDataEnd(returnData, true);
                    return;
                }
            }
            returnData = dane;
            // Example: on the first call with NIPPESELM set, the taxpayer data is stored and the
            // spouse loop starts; the later joint response takes the else branch because
            // malzonekAuth is then true.
            if (!malzonekAuth && NIPPESELM != null)
            {
                onLogInCompleted();
            }
            else
            {
                saveFileLog("OK", true);
                sendDataEnd(returnData, true);
            }
        }
        /// <summary>
        /// Removes two fixed sentences from error and warning texts, then sends JSON such as
        /// {"status":401,"value":"...","type":"err"}.
        /// </summary>
        private void sendDataStatus(string type, int status, string message, bool end = false)
        {
            if (message != null)
            {
                if (type == "err" || type == "warning")
                {
                    message = message.Replace("Możesz też skorzystać z profilu zaufanego.", "");
                    message = message.Replace("Uwierzytelnij się przy użyciu profilu zaufanego – sprawdź, jak go założyć.", "");
                }
            }
            TwojEpitStatus r = new TwojEpitStatus();
            r.status = status;
            r.value = message;
            r.type = type;
            saveFileLog(message, end);
            sendDataEnd(Newtonsoft.Json.JsonConvert.SerializeObject(r), end);
        }
        /// <summary>
        /// Writes one reply followed by "|||||". Several replies may go out in one run, e.g. a
        /// warning and then the data, before an end=true call exits. A null reply is replaced by a
        /// 402 error, whose JSON text is never null, so this recurses once at most.
        /// </summary>
        private void sendDataEnd(string returnData, bool end = false)
        {
            if (end)
            {
                progress(100);
            }
            if (returnData == null)
            {
                sendDataStatus("err", 402, "Nie udało się wczytać danych podatnika - podatnik prowadził działalność gospodarczą lub najem", true);
                return;
            }

            saveFileOut(returnData + "|||||");
            if (networkStream != null)
            {
                byte[] sendBytes = Encoding.UTF8.GetBytes(returnData + "|||||");
                try
                {
                    networkStream.Write(sendBytes, 0, sendBytes.Length);
                    networkStream.Flush();
                }
                catch (Exception)
                {
                    // A failed write ends the run, since the client can no longer be reached.
                    end = true;
                }
            }
            if (end)
            {
                ThreadAbortFunction();
            }
        }
        /// <summary>
        /// Closes the connection only if a client was accepted, then terminates the process with
        /// code 0, so no code after an end=true send runs.
        /// </summary>
        protected override void ThreadAbortFunction()
        {
            if (clientSocket != null)
            {
                networkStream.Close();
                clientSocket.Close();
                serverSocket.Stop();
            }
            Environment.Exit(0);
        }
        /// <summary>
        /// One pass of a polling loop. It scans the body elements in document order, acts on the
        /// first one that matches a step and breaks, then reschedules itself after time ms. The
        /// delay is 500 by default, 1000 after filling the spouse fields and 2000 after clicking
        /// the spouse login. Passes continue until an exit path or the deadline.
        /// </summary>
        public void onLogInCompleted(object sender = null, WebBrowserDocumentCompletedEventArgs e = null)
        {
            // These timers exist only once the non-pz login path has started them. Stopping them
            // keeps a late tick from clicking the login buttons again while the spouse steps run.
            if (!pz)
            {
                if (tryLogInTimer != null)
                    tryLogInTimer.Stop();
                if (userConsentTimer != null)
                    userConsentTimer.Stop();
            }
            // Processes pending window messages before the page is read.
            Application.DoEvents();
            saveFileLog("onLogInCompleted", false);
            int time = 500;
            if (browser.Document.Body != null)
            {
                foreach (HtmlElement element in browser.Document.Body.All)
                {
                    string status = null;
                    if (element.GetAttribute("className") == "error-text" && element.InnerText != null)
                    {
                        status = "Nie wczytano danych małżonka. " + element.InnerText;
                    }
                    if (element.InnerText != null)
                    {
                        if (element.InnerText.IndexOf("Nie udało się pobrać twoich złożonych dokumentów, spróbuj ponownie później") >= 0)
                        {
                            status = "Nie udało się pobrać twoich złożonych dokumentów, spróbuj ponownie później";
                        }
                    }
                    if (status != null)
                    {
                        // Without any taxpayer data, the page error is fatal; with data, it
                        // becomes a warning and the data is still delivered.
                        if (returnData == null)
                        {
                            sendDataStatus("err", 401, status, true);
                        }
                        else
                        {
                            sendDataStatus("warning", 200, status);
                            sendDataEnd(returnData, true);
                        }
                        return;
                    }
                    // Clicking this link does not break, so the rest of the scan continues on the
                    // same pass.
                    if (element.TagName == "A" && element.InnerText == " złożone dokumentydok.")
                    {
                        element.InvokeMember("click");
                    }
                    else if (element.InnerText == "pobieramy twoje dokumenty...")
                    {
                        hideBrowser(false);
                        saveFileLog("pobieramy twoje dokumenty...",false);
                        break;
                    }
                    else if (NIPPESELM != null && !malzonekAuth && element.InnerText != null)
                    {
                        wspolnieZMalzonkiemStart = true;
                        progress(70);
                        if (element.TagName == "BUTTON" && element.InnerText.IndexOf("Wspólnie z małżonkiem") > -1)
                        {
                            wspolnieZMalzonkiem = true;
                            // Compares the spouse ID with the taxpayer's PESEL or NIP tags in
                            // returnData; for example "<PESEL>" + NIPPESELM + "</PESEL" matching
                            // means both IDs are the same, and the run ends with a warning and the
                            // single data.
                            if (returnData.IndexOf("<PESEL>" + NIPPESELM + "</PESEL") != -1 ||
                            returnData.IndexOf("<NIP>" + NIPPESELM + "</NIP") != -1)
                            {
                                sendDataStatus("warning", 200,
                                "Nie wczytano danych współmałżonka ponieważ NIP/PESEL: " +
                                NIPPESELM +
                                " małżonka jest taki sam jak podatnika. Czy kontynuować wczytanie danych tylko z jednego e-PIT?");
                                saveFileLog("OK", true);
                                sendDataEnd(returnData, true);
                                return;
                            }

                            saveFileLog("wspólnie z małżonkiem",false);
                            element.InvokeMember("click");
                            break;
                        }
                        else if (element.TagName == "BUTTON" && element.InnerText.IndexOf("Potwierdź") > -1)
                        {
                            saveFileLog(" potwierdz", false);
                            element.InvokeMember("click");
                            potwierdzMalzonek = true;
                            break;
                        }
                        else if (potwierdzMalzonek)
                        {
                            // Fills every INPUT whose markup contains one of these substrings; the
                            // match is case-sensitive, so each substring must appear exactly as
                            // written in the page.
                            HtmlElementCollection es = browser.Document.Body.GetElementsByTagName("INPUT");
                            for (int i = 0; i < es.Count; i++)
                            {
                                HtmlElement he = es[i];
                                if (he.OuterHtml.IndexOf("EPitLoginSpouse_identitySpouse") > -1)
                                {
                                    he.SetAttribute("value", NIPPESELM);
                                }

                                if (he.OuterHtml.IndexOf("EPitLoginSpouse_birthDate") > -1)
                                {
                                    he.SetAttribute("value", dataUrodzeniaM);
                                }
                                if (he.OuterHtml.IndexOf("EPitLoginSpouse_amont1") > -1)
                                {
                                    he.SetAttribute("value", kwotaPoprzedniRokM);
                                }
                                if (he.OuterHtml.IndexOf("EpitLoginSpouse_amount2") > -1)
                                {
                                    he.SetAttribute("value", kwotaAktualnyRokM);
                                }
                                if (he.OuterHtml.IndexOf("EpitLoginSpouse_amount3") > -1)
                                {
                                    he.SetAttribute("value", kwotaNadplatyZaplatyM);
                                }

                                WaitForLoad("", document);
                            }
                            // Fires 'input' on every INPUT ten times so the page's script
                            // registers the values set above.
                            for (int ii = 0; ii < 10; ii++)
                            {
                                browser.Document.InvokeScript("eval", new Object[] { "var __inputs = document.getElementsByTagName('INPUT'); for (__i = 0; __i < __inputs.length; __i++) { var event = document.createEvent('Event');event.initEvent('input', false, true);__inputs[__i].dispatchEvent(event);}" });
                            }
                            time = 1000;
                            zalogujMalzonek = true;
                            potwierdzMalzonek = false;

                            break;
                        }
                        else if (zalogujMalzonek && element.TagName == "BUTTON" && element.InnerText == " zaloguj małżonka " && element.OuterHtml.IndexOf("disabled") == -1)
                        {
                            time = 2000;
                            saveFileLog(" zaloguj małżonka ",false);
                            element.InvokeMember("click");
                            zalogujMalzonek = false;
                            zatwierdzMalzonek = true;
                            break;
                        }
                        else if (zatwierdzMalzonek && element.TagName == "BUTTON" && element.InnerText == " zatwierdź " && element.OuterHtml.IndexOf("disabled") == -1)
                        {
                            progress(80);
                            saveFileLog(" Zatwierdź małżonka ", false);
                            element.InvokeMember("click");
                            zatwierdzMalzonek = false;
                            malzonekAuth = true;
                            break;
                        }
                    }
                }
                // Reaching the spouse branch without ever seeing the joint button on a pass before
                // confirmation means no prepared declaration was offered; the run ends with status
                // 100.
                if (NIPPESELM != null && !malzonekAuth && wspolnieZMalzonkiemStart && !wspolnieZMalzonkiem)
                {
                    sendDataStatus("err", 100, "W systemie Twój e-PIT nie znaleziono żadnej wstępnie wypełnionej deklaracji - nie została przygotowana lub już została wysłana.", true);
                }
            }
            // Built once; later passes only change its Interval and restart it.
            if (onLogInCompletedTimer == null)
            {
                onLogInCompletedTimer = new System.Windows.Forms.Timer();
                onLogInCompletedTimer.Tick += new EventHandler(timer_Tick);
            }
            onLogInCompletedTimer.Interval = time;
            onLogInCompletedTimer.Start();
        }
        /// <summary>
        /// Stopping before the call means each pass schedules at most one following pass.
        /// </summary>
        private void timer_Tick(Object sender, EventArgs e)
        {
            if (onLogInCompletedTimer != null)
            {
                onLogInCompletedTimer.Stop();
            }
            onLogInCompleted();
        }

        /// <summary>
        /// In TCP mode the browser is undocked and sized to the primary screen; otherwise it fills
        /// the form. It starts hidden behind a progress bar. The deadline timer is built here only
        /// when pz is false, so port and pz must be set before this runs.
        /// </summary>
        protected override void InitializeComponent()
        {
            base.InitializeComponent();
            this.browser = new WebBrowserExtended();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            // 
            // browser
            // 
            this.browser.Location = new System.Drawing.Point(0, 0);
            this.browser.MinimumSize = new System.Drawing.Size(20, 20);
            this.browser.Name = "browser";
            if (port != 0)
            {
                this.browser.Dock = System.Windows.Forms.DockStyle.None;
                this.browser.Size = new Size(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width ,System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height );
            }
            else
            {
                this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
                this.browser.Size = new System.Drawing.Size(526, 88);
            }
            this.browser.TabIndex = 0;
            this.browser.Hide();

            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.progressBar1.Location = new System.Drawing.Point(0, 0);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(526, 88);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.UseWaitCursor = true;
            // 
            this.Controls.Add(this.browser);
            this.Controls.Add(this.progressBar1);
            if (!pz)
            {
                aTimer = new System.Windows.Forms.Timer();
                aTimer.Tick += new EventHandler(aTimer_Tick);
                aTimer.Interval = 120000; // 120 secs
                aTimer.Start();
            }

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(526, 88);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.UseWaitCursor = true;
            this.ResumeLayout(false);
            this.PerformLayout();

            this.Text = "Pobieranie danych z Twojego e-PITa";

        }
        /// <summary>
        /// At the deadline, stops the step timers so no late tick clicks anything, then sends error
        /// 400 and exits.
        /// </summary>
        private void aTimer_Tick(object sender, EventArgs e)
        {
            if (onLogInCompletedTimer != null)
            {
                onLogInCompletedTimer.Stop();
            }
            if (tryLogInTimer != null)
            {
                tryLogInTimer.Stop();
            }
            if (userConsentTimer != null)
            {
                userConsentTimer.Stop();
            }
            sendDataStatus("err", 400, "Nie udało się wczytać danych. Prosimy spróbować później lub wypełnić PIT samodzielnie.", true);
        }

        private void TwojEpit_Load(object sender, EventArgs e)
        {

        }
    }
    /// <summary>
    /// Shape of every status reply; Json.NET turns the three public fields into the JSON keys
    /// status, value and type.
    /// </summary>
    class TwojEpitStatus
    {
        public int status;
        public string value;
        public string type;
    }

    /// <summary>
    /// A node that carries one of four payloads; each constructor fills its own payload and a fixed
    /// name, leaving the other properties null.
    /// </summary>
    public class xmlObject
    {
        public string name { get; set; }
        public string value { get; set; }
        public List<string> warnings { get; set; }
        public List<List<xmlObject>> podatnikPlatnicy { get; set; }
        public List<xmlObject> fields { get; set; }
        public xmlObject(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
        public xmlObject(List<string> warnings)
        {
            name = "warnings";
            this.warnings = warnings;
        }
        public xmlObject(List<List<xmlObject>> podatnikPlatnicy)
        {
            name = "podatnkPlatnicy";
            this.podatnikPlatnicy = podatnikPlatnicy;
        }
        public xmlObject(List<xmlObject> fields)
        {
            name = "fields";
            this.fields = fields;
        }
    }

}
