// Stand-in for a browser engine: Mono's System.Windows.Forms.WebBrowser has no engine on this machine.
// Mono loads this assembly (mono-webkit, type Mono.WebKit.WebBrowser) when MONO_BROWSER_ENGINE=webkit.
// A plain engine for well-formed XHTML pages: it fetches a page with HttpWebRequest (so http_proxy
// applies), keeps it as an XmlDocument, follows link clicks and sends forms. No script, no rendering:
// every member that this is not needed for throws NotSupportedException.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67 // events the engine never raises

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private Control control;
        private Document document;

        /// <summary>
        /// No engine view is created and width and height are ignored; this only looks up the
        /// control, whereas a real engine builds a native view of that size.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height)
        {
            control = Control.FromHandle(handle);
            return control != null;
        }

        public bool Initialized => control != null;
        public IDocument Document => document;
        public INavigation Navigation => this;

        /// <summary>
        /// Loads the page on the control's thread, after the call, with the load events.
        /// </summary>
        public void Go(string url)
        {
            control.BeginInvoke(new MethodInvoker(delegate
            {
                LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, ""));
                document = new Document(this, url, Fetch(url, null));
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            }));
        }

        /// <summary>
        /// The load flags are ignored here.
        /// </summary>
        public void Go(string url, LoadFlags flags) => Go(url);

        /// <summary>
        /// GET, or POST of a url-encoded form when form is given; the answer read as XHTML.
        /// </summary>
        internal static XmlDocument Fetch(string url, string form)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ServerCertificateValidationCallback = delegate { return true; };
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            XmlDocument page = new XmlDocument();
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                page.LoadXml(reader.ReadToEnd());
            }
            return page;
        }

        public void Activate() { }
        public void Deactivate() { }
        /// <summary>
        /// Empty: no view exists to resize, unlike a real engine.
        /// </summary>
        public void Resize(int width, int height) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Shutdown() { }
        public bool Offline { get => false; set => throw Node.No(); }
        public IWindow Window => throw Node.No();
        public void ExecuteScript(string script) => throw Node.No();
        public void Render(byte[] data) => throw Node.No();
        /// <summary>
        /// Throws, where a real engine would display the given HTML.
        /// </summary>
        public void Render(string html) => throw Node.No();
        public void Render(string html, string uri, string contentType) => throw Node.No();

        public bool Back() => throw Node.No();
        public bool Forward() => throw Node.No();
        public void Go(int index) => throw Node.No();
        public void Go(int index, bool relative) => throw Node.No();
        public void Home() => throw Node.No();

        /// <summary>
        /// Fetches the current document's URL again, like Go; Mono calls it whenever the control's
        /// Enabled changes (a modal dialog opens).
        /// </summary>
        public void Reload()
        {
            if (document != null)
            {
                Go(document.Url);
            }
        }

        public void Reload(ReloadOption option) => Reload();

        public void Stop() => throw Node.No();
        /// <summary>
        /// No history is kept, so these are always false and Back and Forward throw rather than
        /// navigating.
        /// </summary>
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public int HistoryCount => throw Node.No();

        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;
    }

    public class Document : Node, IDocument
    {
        private readonly WebBrowser browser;
        private readonly string url;
        private XmlDocument page;
        internal Element Current;

        internal Document(WebBrowser browser, string url, XmlDocument page)
        {
            this.browser = browser;
            this.url = url;
            this.page = page;
        }

        public string Url => url;
        public IElement DocumentElement => new Element(this, page.DocumentElement);

        public IElement GetElementById(string id)
        {
            // Apostrophes are stripped from the id before the XPath lookup, so an id that contains
            // one never matches, unlike a browser's exact lookup.
            XmlNode found = page.SelectSingleNode("//*[@id='" + id.Replace("'", "") + "']");
            return found == null ? null : new Element(this, (XmlElement)found);
        }

        public IElementCollection GetElementsByTagName(string tagName) => new ElementCollection(this, page.GetElementsByTagName(tagName));

        /// <summary>
        /// Mono's HtmlElement.InvokeMember reads the element's Owner, then asks for
        /// "eval ('name()');": the element that read its Owner last is the one meant.
        /// </summary>
        public string InvokeScript(string script)
        {
            // Only the form "eval ('click()');" is accepted; any other script throws instead of
            // being run.
            Match call = Regex.Match(script, @"^eval \('(\w+)\(\)'\);$");
            if (!call.Success || call.Groups[1].Value != "click" || Current == null)
            {
                throw No();
            }
            ClickElement(Current.Node);
            return null;
        }

        /// <summary>
        /// A link navigates; a form's button sends the form and its answer replaces this document in
        /// place, with no load events.
        /// </summary>
        private void ClickElement(XmlElement element)
        {
            if (element.HasAttribute("disabled"))
            {
                return;
            }
            if (element.LocalName == "a" && element.HasAttribute("href"))
            {
                browser.Go(new Uri(new Uri(url), element.GetAttribute("href")).ToString());
                return;
            }
            XmlElement form = (XmlElement)element.SelectSingleNode("ancestor::form");
            if (form == null || !(element.LocalName == "button" || element.GetAttribute("type") == "submit"))
            {
                return;
            }
            StringBuilder fields = new StringBuilder();
            foreach (XmlElement input in form.SelectNodes(".//input[@name]"))
            {
                fields.Append(Uri.EscapeDataString(input.GetAttribute("name")) + "=" + Uri.EscapeDataString(input.GetAttribute("value")) + "&");
            }
            fields.Append(Uri.EscapeDataString(element.GetAttribute("name")) + "=" + Uri.EscapeDataString(element.GetAttribute("value")));
            page = WebBrowser.Fetch(new Uri(new Uri(url), form.GetAttribute("action")).ToString(), fields.ToString());
        }

        public IAttribute CreateAttribute(string name) => throw No();
        public IElement CreateElement(string tagName) => throw No();
        public IElement GetElement(int x, int y) => throw No();
        public void Write(string text) => throw No();
        public IElement Active => throw No();
        public string ActiveLinkColor { get => throw No(); set => throw No(); }
        public IElementCollection Anchors => throw No();
        public IElementCollection Applets => throw No();
        public string BackColor { get => throw No(); set => throw No(); }
        public string Background { get => throw No(); set => throw No(); }
        public IElement Body => throw No();
        public string Charset { get => throw No(); set => throw No(); }
        public string Cookie { get => throw No(); set => throw No(); }
        public IDocumentType DocType => throw No();
        public string Domain => throw No();
        public string ForeColor { get => throw No(); set => throw No(); }
        public IElementCollection Forms => throw No();
        public IElementCollection Images => throw No();
        public IDOMImplementation Implementation => throw No();
        public string LinkColor { get => throw No(); set => throw No(); }
        public IElementCollection Links => throw No();
        public IStylesheetList Stylesheets => throw No();
        public string Title { get => throw No(); set => throw No(); }
        public string VisitedLinkColor { get => throw No(); set => throw No(); }
        public IWindow Window => throw No();
        public event EventHandler LoadStopped;
        public override IDocument Owner => this;
    }

    public class Element : Node, IElement
    {
        private readonly Document owner;
        internal readonly XmlElement Node;

        internal Element(Document owner, XmlElement node)
        {
            this.owner = owner;
            this.Node = node;
        }

        public override IDocument Owner
        {
            get
            {
                owner.Current = this;
                return owner;
            }
        }

        public string GetAttribute(string name) => Node.GetAttribute(name);
        public void SetAttribute(string name, string value) => Node.SetAttribute(name, value);
        public bool HasAttribute(string name) => Node.HasAttribute(name);
        public string InnerText { get => Node.InnerText; set => Node.InnerText = value; }
        public string InnerHTML { get => Node.InnerXml; set => throw No(); }
        public string OuterHTML { get => Node.OuterXml; set => throw No(); }
        public string TagName => Node.LocalName.ToUpperInvariant();
        public IElementCollection GetElementsByTagName(string tagName) => new ElementCollection(owner, Node.GetElementsByTagName(tagName));

        public bool Disabled
        {
            get => Node.HasAttribute("disabled");
            set
            {
                if (value) Node.SetAttribute("disabled", "disabled");
                else Node.RemoveAttribute("disabled");
            }
        }

        public override bool Equals(object obj) => obj is Element other && other.Node == Node;
        public override int GetHashCode() => Node.GetHashCode();

        public IElement AppendChild(IElement child) => throw No();
        public void Blur() => throw No();
        public void Focus() => throw No();
        public void ScrollIntoView(bool alignWithTop) => throw No();
        public IElementCollection All => throw No();
        public IElementCollection Children => throw No();
        public int ClientHeight => throw No();
        public int ClientWidth => throw No();
        public Stream ContentStream => throw No();
        public int OffsetHeight => throw No();
        public int OffsetLeft => throw No();
        public IElement OffsetParent => throw No();
        public int OffsetTop => throw No();
        public int OffsetWidth => throw No();
        public string OuterText { get => throw No(); set => throw No(); }
        public int ScrollHeight => throw No();
        public int ScrollLeft { get => throw No(); set => throw No(); }
        public int ScrollTop { get => throw No(); set => throw No(); }
        public int ScrollWidth => throw No();
        public string Style { get => throw No(); set => throw No(); }
        public int TabIndex { get => throw No(); set => throw No(); }
    }

    public class ElementCollection : CollectionBase, IElementCollection
    {
        internal ElementCollection(Document owner, XmlNodeList nodes)
        {
            foreach (XmlElement node in nodes)
            {
                List.Add(new Element(owner, node));
            }
        }

        public IElement this[int index] { get => (IElement)List[index]; set => throw Node.No(); }
        INode INodeList.this[int index] { get => this[index]; set => throw Node.No(); }
    }

    /// <summary>
    /// The node members that the pages driven here do not need.
    /// </summary>
    public abstract class Node : INode
    {
        internal static System.Exception No() => new NotSupportedException("mono-webkit stand-in");

        public abstract IDocument Owner { get; }
        public INode AppendChild(INode child) => throw No();
        public void AttachEventHandler(string eventName, Delegate handler) => throw No();
        public void AttachEventHandler(string eventName, EventHandler handler) => throw No();
        public void DetachEventHandler(string eventName, Delegate handler) => throw No();
        public void DetachEventHandler(string eventName, EventHandler handler) => throw No();
        public void FireEvent(string eventName) => throw No();
        public INode InsertBefore(INode newChild, INode refChild) => throw No();
        public INode RemoveChild(INode child) => throw No();
        public INode ReplaceChild(INode newChild, INode oldChild) => throw No();
        public IntPtr AccessibleObject => throw No();
        public IAttributeCollection Attributes => throw No();
        public INodeList ChildNodes => throw No();
        public INode FirstChild => throw No();
        public INode LastChild => throw No();
        public string LocalName => throw No();
        public INode Next => throw No();
        public INode Parent => throw No();
        public INode Previous => throw No();
        public NodeType Type => throw No();
        public string Value { get => throw No(); set => throw No(); }
        public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseOver, MouseUp, OnBlur, OnFocus;
    }
}
