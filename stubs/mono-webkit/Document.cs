// Stand-in for the document of the mono-webkit engine: it keeps the fetched page's address and
// text so that Mono's HtmlDocument can be used without throwing. There is no DOM behind it.
using System;
using System.Net;
using System.Text.RegularExpressions;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    internal class Document : IDocument
    {
        private static readonly Regex TitlePattern = new Regex(
            @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _url;
        private string _text;
        private string _title;

        public Document(string url, string text)
        {
            _url = url;
            _text = text ?? string.Empty;
            var match = TitlePattern.Match(_text);
            _title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : string.Empty;
        }

        public string Url
        {
            get { return _url; }
        }

        public string Text
        {
            get { return _text; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value ?? string.Empty; }
        }

        public string Domain
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(_url, UriKind.Absolute, out uri) ? uri.Host : string.Empty;
            }
        }

        public string Cookie
        {
            get
            {
                Uri uri;
                return IsHttp(out uri) ? WebBrowser.Cookies.GetCookieHeader(uri) : string.Empty;
            }
            set
            {
                Uri uri;
                if (IsHttp(out uri) && !string.IsNullOrEmpty(value))
                {
                    WebBrowser.Cookies.SetCookies(uri, value);
                }
            }
        }

        public string Charset { get; set; } = "UTF-8";

        public void Write(string text)
        {
            _text += text;
        }

        // No script engine: every script returns nothing.
        public string InvokeScript(string script)
        {
            return null;
        }

        private bool IsHttp(out Uri uri)
        {
            return Uri.TryCreate(_url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // No DOM: elements, collections and nodes are absent, colours are empty.
        public IElement DocumentElement
        {
            get { return null; }
        }

        public IElement Body
        {
            get { return null; }
        }

        public IElement Active
        {
            get { return null; }
        }

        public IElementCollection Anchors
        {
            get { return null; }
        }

        public IElementCollection Applets
        {
            get { return null; }
        }

        public IElementCollection Forms
        {
            get { return null; }
        }

        public IElementCollection Images
        {
            get { return null; }
        }

        public IElementCollection Links
        {
            get { return null; }
        }

        public IDocumentType DocType
        {
            get { return null; }
        }

        public IDOMImplementation Implementation
        {
            get { return null; }
        }

        public IStylesheetList Stylesheets
        {
            get { return null; }
        }

        public IWindow Window
        {
            get { return null; }
        }

        public IAttributeCollection Attributes
        {
            get { return null; }
        }

        public INodeList ChildNodes
        {
            get { return null; }
        }

        public INode FirstChild
        {
            get { return null; }
        }

        public INode LastChild
        {
            get { return null; }
        }

        public INode Next
        {
            get { return null; }
        }

        public INode Previous
        {
            get { return null; }
        }

        public INode Parent
        {
            get { return null; }
        }

        public IDocument Owner
        {
            get { return this; }
        }

        public string LocalName
        {
            get { return "#document"; }
        }

        public NodeType Type
        {
            get { return NodeType.Document; }
        }

        public string Value { get; set; }

        public IntPtr AccessibleObject
        {
            get { return IntPtr.Zero; }
        }

        public string ActiveLinkColor { get; set; } = string.Empty;

        public string Background { get; set; } = string.Empty;

        public string BackColor { get; set; } = string.Empty;

        public string ForeColor { get; set; } = string.Empty;

        public string LinkColor { get; set; } = string.Empty;

        public string VisitedLinkColor { get; set; } = string.Empty;

        public IAttribute CreateAttribute(string name)
        {
            return null;
        }

        public IElement CreateElement(string tagName)
        {
            return null;
        }

        public IElement GetElementById(string id)
        {
            return null;
        }

        public IElement GetElement(int x, int y)
        {
            return null;
        }

        public IElementCollection GetElementsByTagName(string id)
        {
            return null;
        }

        public INode InsertBefore(INode newChild, INode refChild)
        {
            return null;
        }

        public INode ReplaceChild(INode newChild, INode oldChild)
        {
            return null;
        }

        public INode RemoveChild(INode child)
        {
            return null;
        }

        public INode AppendChild(INode child)
        {
            return null;
        }

        public void FireEvent(string eventName)
        {
        }

        public void AttachEventHandler(string eventName, EventHandler handler)
        {
        }

        public void DetachEventHandler(string eventName, EventHandler handler)
        {
        }

        public void AttachEventHandler(string eventName, Delegate handler)
        {
        }

        public void DetachEventHandler(string eventName, Delegate handler)
        {
        }

#pragma warning disable 67 // events the interface requires and this document never raises
        public event EventHandler LoadStopped;
        public event NodeEventHandler Click;
        public event NodeEventHandler DoubleClick;
        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseOver;
        public event NodeEventHandler MouseUp;
        public event NodeEventHandler OnFocus;
        public event NodeEventHandler OnBlur;
#pragma warning restore 67
    }
}
