// Stand-in for CefSharp, the Chromium browser control for WinForms, which no package registry here serves.
// Program.cs names the namespaces CefSharp and CefSharp.WinForms and starts only when CefSharp.dll stands
// beside the exe; nothing calls a member of it, so this assembly holds those namespaces and nothing more.
namespace CefSharp.WinForms
{
    /// <summary>
    /// Empty, unlike CefSharp.WinForms, which provides ChromiumWebBrowser.
    /// </summary>
    public class CefSharpStandIn
    {
    }
}
