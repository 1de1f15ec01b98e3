/*
 * Drives the embedded browser through a trusted-profile login and document signing, then saves the
 * signed file to filePath. start hooks checkUrl to every finished page load and Browser_Navigated
 * to every navigation, and checkUrl dispatches on the page address: tryLogIn on the login page, a
 * context picker on the context page, and clickSign3 from the second document preview on.
 * clickSign3 hands over to clickSign4 on the UI thread after two seconds, and clickSign4 asks for
 * the SMS code and registers getXmlCompleted to retry a rejected code. Reaching the download page
 * fetches the file with the browser's cookies. Every exit, success or failure, goes through
 * ThreadAbortFunction, with failures first recorded by saveFileOut.
 */
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.IO;
using Signer.Components;
using System;
using System.Threading;
using System.Text;
using System.Reflection;
using System.Timers;
using System.Web.Script.Serialization;

namespace telviRio
{
    class PZSignerScratch : BrowserScratch
    {
        /// <summary>
        /// login and password are set before start; if either is empty, the browser stays visible
        /// and the login button is not clicked, so the user signs in by hand.
        /// </summary>
        public string login;
        public string password;
        public string filePath;
        public string fileUrl;
        public string xmlHtmlLink;

        /// <summary>
        /// Replaced with the SMS-code text once a two-factor field has been seen.
        /// </summary>
        private string wrongPasswordMessage = "Nieprawidłowe hasło lub brak użytkownika.";
        private System.Windows.Forms.Timer onLogInCompletedTimer;
        /// <summary>
        /// Starts false and is set on the first document preview, so signing starts only from the
        /// second preview load. For example, the first load only sets the flag and the second calls
        /// clickSign3.
        /// </summary>
        private bool firstTimeDocumentPreview;

        /// <summary>
        /// Runs after every finished document load. The checks are separate ifs, so one load can
        /// trigger several. Some tests use e.Url, the document that just finished (a frame
        /// included), and others use browser.Url, the top-level address.
        /// </summary>
        protected virtual void checkUrl(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (browser.Url.AbsoluteUri.IndexOf("https://pz.gov.pl/dt/login/login?ssot=") > -1)
            {
                tryLogIn();
            }
            if (browser.Url.AbsoluteUri.IndexOf("https://pz.gov.pl/dt/pages/transferContactDetailsToRDK") > -1)
            {
                // A reminder page that appears between login and signing is skipped by clicking
                // its remind-later button.
                browser.Document.GetElementById("transferForm:remindLaterBtn").InvokeMember("click");
            }

            if (browser.Url.AbsoluteUri.IndexOf("https://login.gov.pl/login/login?ssot=") > -1)
            {
                // The element is clicked only if WaitForLoad reports that it appeared; otherwise
                // this load does nothing.
                if (WaitForLoad("", document, "divLargeId_6689986577400963516", false))
                {
                    browser.Document.GetElementById("divLargeId_6689986577400963516").InvokeMember("click");
                }
            }
            if (e.Url.AbsoluteUri.IndexOf("error=SIGN_FAILURE") > -1)
            {
                new ErrorMessage("Błąd", "Wystąpił błąd podpisywania pliku - prawdopodobnie nieprawidłowy SMS.", FormClosedHandler, "OK", null, "Zaniechaj").ShowDialog();
            }
            if (e.Url.AbsoluteUri == "https://obywatel.gov.pl/nforms/signer/upload?error=pzFailureSign&errorMessage=invalidDocumentSignature")
            {
                new ErrorMessage("Błąd", "Wystąpił błąd podpisywania pliku - prawdopodobnie plik był wcześniej nieprawidłowo podpisany.", FormClosedHandler, "OK", null, "Zaniechaj").ShowDialog();
            }
            // An IndexOf result of 0 means the path starts with the preview prefix, whatever the
            // document id after it.
            if (e.Url.PathAndQuery.IndexOf("/pz/pages/documentPreview?doc=") == 0)
            {
                if (firstTimeDocumentPreview)
                {
                    clickSign3(null, null);
                }
                firstTimeDocumentPreview = true;
            }

            if (browser.Url.AbsoluteUri == "https://serwis.epuap.gov.pl/mlpz/choseContext")
            {
                hideBrowser(false);
                // onLogInCompleted is detached so that loads of the context page are not treated
                // as login results.
                if (WaitForLoad("", browser.Document, "userContextId", false))
                {
                    browser.DocumentCompleted -= onLogInCompleted;
                    context = browser.Document.GetElementById("userContextId");
                    // Each option's text is stored at its own child index, so the index chosen in
                    // the drop-down matches context.Children in acceptContextHandler.
                    string[] list = new string[context.Children.Count];
                    int i = 0;
                    foreach (HtmlElement option in context.Children)
                    {
                        list[i] = option.InnerText;
                        i++;
                    }
                    string title = "Wybór kontekstu";
                    string message = "Wybierz z listy poniżej kontekst, którego chcesz użyć do zalogowania się na konto Profilu Zaufanego";
                    new DropDownMessage(title, message, list, acceptContextHandler).Show();
                }
            }
        }

        public override bool start()
        {
            // All page handling goes through these two handlers, so this must run before
            // navigation starts. Each call adds them again.
            browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(checkUrl);
            browser.Navigated += new WebBrowserNavigatedEventHandler(Browser_Navigated);
            progress(10);
            return true;
        }

        private void Browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Two requests follow. The first returns JSON whose "random" value is the address of
            // the file. The second downloads that file as text, which is written to filePath
            // before the run ends.
            if (e.Url.AbsoluteUri == "https://moj.gov.pl/uslugi/signer/download")
            {
                Console.WriteLine("Pobieram plik...");
                HttpWebRequest webReq = webRequest("https://moj.gov.pl/nforms/rest/signer/file/random");
                WebResponse response = null;
                try
                {
                    response = webReq.GetResponse();
                    Stream stream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(stream);
                    string file = reader.ReadToEnd();
                    reader.Close();
                    // A JSON object becomes a dictionary keyed by name, and a missing "random" key
                    // throws into the catch below.
                    dynamic objResult = new JavaScriptSerializer().DeserializeObject(file);
                    string uri = (string)objResult["random"];
                    webReq = webRequest(uri);
                    response = webReq.GetResponse();

                    Stream responseStream = response.GetResponseStream();
                    // The encoding is taken from a byte-order mark when one is present.
                    StreamReader loResponseStream = new StreamReader(responseStream, true);
                    string response2 = loResponseStream.ReadToEnd();
                    response.Close();

                    // Overwrites any existing file. WriteLine adds a line break after the content.
                    StreamWriter sw = new StreamWriter(filePath);
                    sw.WriteLine(response2);
                    sw.Flush();
                    sw.Close();
                    // Ends the run after a successful save.
                    ThreadAbortFunction();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error uploading file", ex);
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                    // The run ends with a failure saved, as when an error dialog is closed.
                    FormClosedHandler(null, null);
                }
            }
        }
        /// <summary>
        /// Fills the login form and submits it. onLogInCompleted then judges the page that comes
        /// back.
        /// </summary>
        public void tryLogIn()
        {
            if (login == "" || password == "")
            {
                showBrowser(false);
            }
            else
            {
                // The handler is attached before the login button is clicked, so it sees the page
                // that loads after submission. One left from a failed attempt is removed first, so
                // it runs once.
                browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(onLogInCompleted);
                browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(onLogInCompleted);
            }
            progress(20);
            Console.WriteLine("----------------------LOGING----------------------");

            // If the login field never appears, the error dialog's handler records a failure and
            // ends the run.
            if (!WaitForLoad("", document, "loginForm:login", false))
            {
                new ErrorMessage("Błąd", "Nie udało się otworzyć strony logowania. Spróbuj ponownie później", FormClosedHandler, "OK", null, "Zaniechaj").ShowDialog();
                return;
            }
            browser.Document.GetElementById("loginForm:login").SetAttribute("value", login);
            WaitForLoad("", document, null, false);
            browser.Document.GetElementById("loginForm:hasło").SetAttribute("value", password);
            WaitForLoad("", document, null, false);
            // With missing credentials the form is left for the user to complete and submit.
            if (login == "" || password == "")
            {
                return;
            }
            browser.Document.GetElementById("loginForm:loginButton").InvokeMember("click");
            WaitForLoad("", document, null, false);
        }
        /// <summary>
        /// Checks the page after login in this order: a form error element, then any element with
        /// class "message errorMessage", then an SMS code field. On an error it shows the browser
        /// and returns with the handler still attached, so the next load is checked again.
        /// </summary>
        public virtual void onLogInCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            hideBrowser(false);
            Console.WriteLine("----------------------LOGIN COMPLETED----------------------");
            progress(40);

            if (WaitForLoad("", document, "nFormsErrorMessage", false))
            {
                HtmlElement messages = browser.Document.GetElementById("nFormsErrorMessage");
                var message = messages.OuterText;
                if (message != null)
                {
                    showBrowser(false);
                    new ErrorMessage("Błąd", message, null, "OK", null, "Zaniechaj").ShowDialog();
                    return;
                }
            }
            // The first error element found decides the message: text about a wrong password or
            // login gives the retry message, and any other error text gives the account-lock
            // message.
            foreach (HtmlElement el in browser.Document.All)
            {
                if (el.GetAttribute("className") == "message errorMessage" && el.OuterText != null)
                {
                    showBrowser(false);
                    if (el.OuterText.IndexOf("Nieprawidłowe hasło lub login") > -1)
                    {
                        new ErrorMessage("Błąd", "Wpisany został błędny login lub hasło. Prosimy spróbować ponownie", null, "OK", null, "Zaniechaj").ShowDialog();
                    }
                    else
                    {
                        new ErrorMessage("Błąd", "Przekroczono liczbę błędnych logowań." +
                            "Konto zostało zablokowane na 10 minut." +
                            "Po tym czasie zostanie automatycznie odblokowane.", null, "OK", null, "Zaniechaj").ShowDialog();
                    }
                    return;
                }
            }
            if (WaitForLoad("", document, "overlay_form1:authenticationCodeField", false))
            {
                wrongPasswordMessage = "Logowanie nie powiodło się. Wprowadzony przez Ciebie kod autoryzacyjny jest nieprawidłowy";
                new InputMessage("Dwuskładnikowe uwierzytelnianie", "Do zalogowania się w systemie Profil Zaufany wymagana jest weryfikacja SMS. Na podany przez Ciebie numer telefonu wysłaliśmy wiadomość z kodem autoryzacyjnym. Przepisz poniżej otrzymany kod.").ShowDialog();
                // InputTextResponse is read from the class after the modal dialog closes. null is
                // taken as the user cancelling.
                string inputCode = InputMessage.InputTextResponse;
                if (inputCode == null)
                {
                    saveFileOut("Operacja podpisawania dokumentu przy pomocy Profilu Zaufanego zastała przerwana przez użytkownika.");
                    ThreadAbortFunction();
                    return;
                }
                // Detached before the code is submitted, so the page after submission is not
                // judged as a login result.
                browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(onLogInCompleted);
                browser.Document.GetElementById("overlay_form1:authenticationCodeField").SetAttribute("value", inputCode);
                WaitForLoad(fileUrl, browser.Document, "overlay_form1:actionBtn", false);
                browser.Document.GetElementById("overlay_form1:actionBtn").InvokeMember("click");
            }
            WaitForLoad("", document, null, false);
            // Also detaches the handler on the path without an SMS code.
            browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(onLogInCompleted);
        }
        /// <summary>
        /// Option 0 is ignored, and the dialog stays open until another entry is chosen. Picking
        /// the third entry gives index 2, which selects context.Children[2], fires its onChange and
        /// submits the login.
        /// </summary>
        private void acceptContextHandler(object sender, EventArgs e)
        {
            int index = DropDownMessage.comboBox.SelectedIndex;
            if (index != 0)
            {
                DropDownMessage.ClosedHandler(null, null);
                context.Children[index].SetAttribute("selected", "selected");
                context.Children[index].InvokeMember("onChange");
                browser.Document.GetElementById("loginButton").InvokeMember("click");
            }
        }
        /// <summary>
        /// Does nothing here. Being virtual, a subclass can supply behaviour.
        /// </summary>
        protected virtual void setNoKeyboard(bool visible)
        {

        }
        /// <summary>
        /// Opens the help page with the system's default handler, then ends the run.
        /// </summary>
        private void PomocClosedHandler(object sender, EventArgs e)
        {
            Process.Start("https://www.nordlex-help.example/pomoc/help/#link_293527");
            ThreadAbortFunction();
        }
        /// <summary>
        /// Clicks the signing confirmation and schedules clickSign4. It removes itself from
        /// DocumentCompleted, so it also works when attached as a handler.
        /// </summary>
        public void clickSign3(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            progress(70);
            browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(clickSign3);
            WaitForLoad(fileUrl, browser.Document, "tp_signing_form:confirm-tp-signing-popup1", false);
            browser.Document.GetElementById("tp_signing_form:confirm-tp-signing-popup1").InvokeMember("click");

            // Elapsed runs on a thread-pool thread. BeginInvoke moves clickSign4 onto the
            // browser's thread, where the WebBrowser must be used. Disposing the timer in its own
            // callback makes it fire once.
            System.Timers.Timer _timer = new System.Timers.Timer(2000.0);
            _timer.Elapsed += (s, _e) =>
            {
                _timer.Dispose();
                browser.BeginInvoke(new Action(() => { clickSign4(); }));
            };
            _timer.Enabled = true;
        }
        /// <summary>
        /// getXmlCompleted is attached before any submit so that it sees the response. If an
        /// external bank confirmation button appears, the user finishes in the visible browser. If
        /// the SMS code field is missing, a failure is saved. Otherwise the code is asked for and
        /// submitted.
        /// </summary>
        private void clickSign4()
        {
            progress(90);
            browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(getXmlCompleted);
            if (WaitForLoad(fileUrl, browser.Document, "confirm_tp_signing_in_external_system_overlay_form:confirmInExternalSystemBtn", false))
            {
                showBrowser(false);
                browser.Document.GetElementById("confirm_tp_signing_in_external_system_overlay_form:confirmInExternalSystemBtn").InvokeMember("click");
                new ErrorMessage("Informacja", "Zaloguj się do swojego banku aby podpisać dokument Profilem Zaufanym", null, "OK", null, "Zaniechaj").ShowDialog();
                return;
            }
            else if (browser.Document.GetElementById("confirm_tp_signing_overlay_form:authorizationCodeField") == null)
            {
                string error = "Wystąpił błąd podczas generowania kodu autoryzacyjnego. Spróbuj ponownie podpisać plik. Jeżeli problem będzie się powtarzał prosimy o kontakt z firmą Nordlex.";
                saveFileOut(error);
                ThreadAbortFunction();
                return;
            }
            string aditionalMessage = "";
            try
            {
                aditionalMessage = browser.Document.GetElementById("confirm_tp_signing_overlay_form").InnerText;
                // If the overlay text is "... Kod autoryzacyjny nr 3: ...", this yields "kod
                // autoryzacyjny nr 3" and the prompt becomes "Wpisz kod autoryzacyjny nr 3.". If
                // the phrase is absent, IndexOf gives -1, Substring throws, the catch keeps the
                // empty string, and the generic prompt is used.
                aditionalMessage = aditionalMessage.ToLower().Substring(aditionalMessage.IndexOf("Kod autoryzacyjny nr "));
                aditionalMessage = aditionalMessage.Substring(0, aditionalMessage.IndexOf(":"));
            }
            catch (Exception)
            {
            }
            if (aditionalMessage != "")
            {
                aditionalMessage = "Wpisz " + aditionalMessage + ".";
            }
            else
            {
                aditionalMessage = "Wpisz kod poniżej.";
            }
            new InputMessage("Potwierdzenie podpisu", "Na numer telefonu, który został podany podczas rejestracji profilu została właśnie wysłana wiadomość zawierająca kod potwierdzenia. Po wpisaniu go do programu rozpocznie się wysyłka na serwer Ministerstwa Finansów. " + aditionalMessage).ShowDialog();
            string inputCode = InputMessage.InputTextResponse;
            if (inputCode == null)
            {
                saveFileOut("Operacja podpisawania dokumentu przy pomocy Profilu Zaufanego zastała przerwana przez użytkownika.");
                ThreadAbortFunction();
                return;
            }
            browser.Document.GetElementById("confirm_tp_signing_overlay_form:authorizationCodeField").SetAttribute("value", inputCode);
            browser.Document.GetElementById("confirm_tp_signing_overlay_form:signBtn").InvokeMember("click");
        }
        /// <summary>
        /// Removes itself first, so it handles one load per attachment. On a rejected code it shows
        /// the message and calls clickSign4 again, which attaches it once more for the next
        /// attempt.
        /// </summary>
        public void getXmlCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(getXmlCompleted);
            HtmlElement message = browser.Document.GetElementById("confirm_tp_signing_overlay_form");
            if (message != null)
            {
                int index = message.InnerText.IndexOf("Podany kod autoryzacyjny jest nieprawidłowy. Pozostałe próby:");
                if (index != -1)
                {
                    // The matched sentence is 61 characters, so 63 keeps two more, such as " 2",
                    // the count of remaining attempts.
                    string _message = message.InnerText.Substring(index, 63);
                    new ErrorMessage("Błąd", _message, null, "Ponów", FormClosedHandler, "Zaniechaj").ShowDialog();
                    clickSign4();
                }
            }
        }
        /// <summary>
        /// Passed as the callback of error dialogs. It records a generic signing failure and ends
        /// the run.
        /// </summary>
        protected void FormClosedHandler(object sender, EventArgs e)
        {
            saveFileOut("Wystąpił błąd podczas podpisywania pliku.");
            ThreadAbortFunction();
        }
        /// <summary>
        /// Builds a request that carries the browser's session: the browser's cookies for that
        /// address, the current page as referer, and the browser's user agent, with no proxy and no
        /// caching. The server then sees the same logged-in session.
        /// </summary>
        protected HttpWebRequest webRequest(string url)
        {
            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
            // The request's private header collection is replaced by reflection with a
            // HostHeaderCollection for the host. This relies on the field name
            // "_HttpRequestHeaders" existing in the framework build in use.
            FieldInfo fieldInfo = webReq.GetType().GetField("_HttpRequestHeaders",
                                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
            Uri uri = new Uri(url);
            var headers = new HostHeaderCollection(uri.Host);
            fieldInfo.SetValue(webReq, headers);
            webReq.Proxy = null;
            System.Net.CookieContainer uriCookies = GetUriCookieContainer(uri);
            var cookies = uriCookies.GetCookieHeader(uri);
            var cachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            webReq.CachePolicy = cachePolicy;
            webReq.Referer = browser.Url.AbsoluteUri;
            webReq.UserAgent = browser.UserAgent;
            webReq.Headers.Add(HttpRequestHeader.Cookie, cookies);
            return webReq;
        }


        /// <summary>
        /// Posts one file as multipart form data. It returns false only when getting or reading the
        /// response fails. Errors from opening the file or the request stream are not caught and
        /// reach the caller.
        /// </summary>
        protected bool HttpUploadFile(HttpWebRequest wr, string file, string paramName, string contentType)
        {
            // The boundary is 27 dashes followed by the current tick count in hex, so it changes
            // with each call.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            wr.Method = "POST";
            wr.KeepAlive = true;

            // The streams are closed on every path, also when the file cannot be opened or a
            // write fails.
            using (Stream rs = wr.GetRequestStream())
            {
                rs.Write(boundarybytes, 0, boundarybytes.Length);

                // Only the file name, not its directory, is sent as filename. The part's headers
                // end with a blank line before the file bytes.
                string formitem = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", paramName, Path.GetFileName(file), contentType);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                rs.Write(formitembytes, 0, formitembytes.Length);

                using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    // The file is copied in 4096-byte chunks until Read returns 0 at end of file.
                    byte[] buffer = new byte[4096];
                    int bytesRead = 0;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        rs.Write(buffer, 0, bytesRead);
                    }
                }

                // The closing boundary carries two trailing dashes, which mark the end of the
                // multipart body.
                byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                rs.Write(trailer, 0, trailer.Length);
            }

            WebResponse wresp = null;
            try
            {
                wresp = wr.GetResponse();
                Stream stream2 = wresp.GetResponseStream();
                StreamReader reader2 = new StreamReader(stream2);
                Console.WriteLine(string.Format("File uploaded, server response is: {0}", reader2.ReadToEnd()));
                reader2.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error uploading file", ex);
                if (wresp != null)
                {
                    wresp.Close();
                    wresp = null;
                }
                return false;
            }
            return true;
        }
    }
}
