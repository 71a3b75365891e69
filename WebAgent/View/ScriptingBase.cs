using System.Runtime.InteropServices;

namespace WebAgent.View
{
    /// <summary>
    /// Base of the objects that the agent's windows hand to their pages as window.external.
    /// </summary>
    [ComVisible(true)]
    public class ScriptingBase
    {
    }
}
