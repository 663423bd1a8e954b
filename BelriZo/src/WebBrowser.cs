/*
 * Drives an embedded browser to a web page that checks an entity's VAT status, and reports the
 * parsed result of each check. After each load, OnDocumentCompleted raises BrowserReady and starts
 * the timer. On each tick the timer either moves toward the check page, by clicking its link or
 * reloading the start page, or, once that page is shown, reads the result into a Response, raises
 * ResponseReady and clicks element "b-9". Nip gives callers the "b-7" element only while the check
 * page is loaded, and IsPageOpened decides that from a span's text.
 */
using System;
using System.Windows.Forms;

namespace BelriZo
{
    public class WebBrowser : System.Windows.Forms.WebBrowser
    {
        private Timer timer;
        System.ComponentModel.IContainer components;

        public WebBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised after every completed load, before the timer is started.
        /// </summary>
        public event WebBrowserDocumentCompletedEventHandler BrowserReady;
        /// <summary>
        /// Raised from a tick whenever the result element holds non-empty text other than "False".
        /// </summary>
        public event EventHandler<ResponseEventArgs> ResponseReady;

        /// <summary>
        /// Every failure is logged and surfaced as WebBrowserException, so callers need to catch
        /// only that type.
        /// </summary>
        public HtmlElement Nip
        {
            get
            {
                    try
                    {
                        if (Document == null)
                        {
                            Log.Add("Wystąpił problem z załadowaniem dokumentu usługi sieciowej.");
                            throw new WebBrowserException("Wystąpił problem z załadowaniem dokumentu usługi sieciowej.");
                        }

                        if (!IsPageOpened)
                        {
                            Log.Add("Wystąpił problem ze stroną - strona nie jest jeszcze gotowa.");
                            throw new WebBrowserException("Wystąpił problem ze stroną - strona nie jest jeszcze gotowa.");
                        }

                        HtmlElement el = Document.GetElementById("b-7");
                        if (el == null)
                        {
                            Log.Add("Wystąpił problem z załadowaniem usługi sieciowej lub kontrakt usługi uległ zmianie.");
                            throw new WebBrowserException("Wystąpił problem z załadowaniem usługi sieciowej lub kontrakt usługi uległ zmianie.");
                        }

                        return el;
                    }
                    catch (WebBrowserException)
                    {
                        // A plain rethrow keeps the specific message and the stack trace.
                        Log.Add("WebBrowserException");
                        throw;
                    }
                    catch (Exception)
                    {
                        Log.Add("Exception");
                        // Any other exception is replaced, and its details are lost apart from the
                        // "Exception" log line.
                        throw new WebBrowserException("Wystąpił problem z wykorzystaniem usługi sieciowej.");
                    }
            }
        }

        protected override void OnDocumentCompleted(WebBrowserDocumentCompletedEventArgs e)
        {
            Log.Add("OnDocumentCompleted");
            // The base call runs first, so DocumentCompleted subscribers see the load before
            // BrowserReady does.
            base.OnDocumentCompleted(e);
            if (Document == null)
            {
                Log.Add("Nieprawidłowa wartość");
                throw new WebBrowserException("Nieprawidłowa wartość");
            }
            if (BrowserReady != null)
            {
                BrowserReady(this, e);
            }
            // Starting an already running timer does nothing, so ticking simply continues across
            // later loads.
            timer.Start();
        }

        /// <summary>
        /// Returns null with no document or when the text is "False". IsActive is set only when one
        /// of the two fixed phrases matches, for example true for the "active VAT taxpayer"
        /// sentence, and otherwise keeps its default.
        /// </summary>
        Response Response
        {
            get
            {
                if (Document == null) return null;

                // A missing element yields an empty string, which the tick treats as no result
                // yet.
                string text = ParseBrowser("b-3") ?? String.Empty;
                if (text == "False") return null;

                var r = new Response();
                r.Text = text;

                if (text.Contains("Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT"))
                {
                    r.IsActive = false;
                }
                if (text.Contains("Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny"))
                {
                    r.IsActive = true;
                }

                return r;
            }
        }

        /// <summary>
        /// Returns the trimmed inner text of the element, or null when the element or its text is
        /// absent.
        /// </summary>
        string ParseBrowser(string id)
        {
            HtmlElement el = Document.GetElementById(id);
            if (el == null) return null;
            string text = el.InnerText;
            if (text == null) return null;
            return text.Trim();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The span text is trimmed and lower-cased before comparison. On a miss, the whole
        /// DocumentText is logged, so every tick before the check page appears writes the full HTML
        /// to the log.
        /// </summary>
        public bool IsPageOpened
        {
            get
            {
                if (Document != null)
                {
                    foreach (HtmlElement el in Document.GetElementsByTagName("span"))
                    {
                        if (el.InnerText != null && el.InnerText.Trim().ToLower() == "sprawdzenie statusu podmiotu w vat")
                        {
                            return true;
                        }
                    }
                    Log.Add("to jeszcze nie jest ta strona, wczytana strona:");
                    Log.Add("HTML!>>");
                    Log.Add(this.DocumentText); 
                    Log.Add("HTML!<<");
                }
                else
                {
                    Log.Add("...strona nie jest jeszcze załadowana");
                }
                return false;
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (Document != null)
            {
                if (!IsPageOpened)
                {
                    // Not yet on the check page: click the "Sprawdź podmiot w VAT" link if it
                    // exists, otherwise reload the start page and wait for the next tick. While a
                    // navigation is under way, it is left to finish.
                    if (IsBusy)
                    {
                        // Returning here, instead of clicking or reloading, avoids interrupting a
                        // navigation that is still under way.
                        return;
                    }
                    foreach (HtmlElement a in Document.GetElementsByTagName("a"))
                    {
                        if (a.InnerText != null && a.InnerText.Trim() == "Sprawdź podmiot w VAT")
                        {
                            Log.Add("przejdź do \"sprawdź podmiot w VAT\"");
                            a.InvokeMember("click");
                            return;
                        }
                    }
                    Log.Add("spróbuj otworzyć ponownie");
                    // Setting Url starts a fresh navigation, and the next completed load restarts
                    // this cycle.
                    Url = new Uri("https://belrizo.mf.gov.pl/");
                    return;
                }

                Response response = Response;
                if (response != null && !String.IsNullOrEmpty(response.Text))
                {
                    ResponseReady(this, new ResponseEventArgs(response));
                    // This click follows the event, so the handler reads the page before it
                    // changes.
                    Document.GetElementById("b-9").InvokeMember("click");
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped first so that no tick runs against a control being disposed.
            timer.Stop();
            base.Dispose(disposing);
        }
    }
}
