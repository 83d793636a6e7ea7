/*
 * Hands the given URL or path to the operating system shell, which opens it with its default
 * handler and shows an error dialog if it cannot start.
 */
namespace BelsaVia;

public static class goToUrl
{
    public static void go(string url)
    {
        System.Diagnostics.Process p = new System.Diagnostics.Process() {
        StartInfo = { FileName = url, ErrorDialog = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal, UseShellExecute = true} };
        p.Start();
    }
}
