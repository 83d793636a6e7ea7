/*
 * Opens a help address in the in-app browser form or through the shell's default handler. Before
 * that, any address containing "google" is replaced with the configured FAQ address.
 */
using System.Diagnostics;

namespace utilsNameSpace.help
{
    public static class help
    {
        public static void showHelp(string url, bool useForm = false)
        {
            // Contains is case-sensitive, so "Google" is not replaced, and a null url throws here.
            if (url.Contains("google"))
            {
                url = config.FAQURL;
            }

            if (useForm)
            {
                new formHelp(url).Show();
            }
            else
            {
                // UseShellExecute lets the address open in its default handler rather than run as
                // an executable.
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = url,
                        ErrorDialog = true,
                        WindowStyle = ProcessWindowStyle.Normal,
                        UseShellExecute = true
                    }
                };
                process.Start();
            }
        }
    }
}
