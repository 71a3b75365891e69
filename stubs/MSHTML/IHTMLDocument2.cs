// Stand-in for MSHTML.IHTMLDocument2 (the HTML document interface of the Windows browser control).
namespace MSHTML
{
    /// <summary>
    /// A browser document that can say whether an editing command (such as "Copy", "Cut" or
    /// "Paste") can run now. A document that does not implement it has every command disabled.
    /// </summary>
    public interface IHTMLDocument2
    {
        bool queryCommandEnabled(string cmdID);
    }
}
