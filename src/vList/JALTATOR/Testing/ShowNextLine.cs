/*
 * Supplies run, pre and post entry points for the test table; only ShowNextLine's run does
 * anything, opening a shared window.
 */
using System.Windows;
using BelsaVia;
using vList.Dialogs;

namespace JALTATOR.Testing
{
    public static class ShowNextLine
    {
        public static ShowNextLineNames w;
        public static void run(string title)
        {
            // Created on first run and reused, so later runs show the same window again.
            if (w == null) { w = new ShowNextLineNames(); }
            w.Show();           
        }
    

        public static void post(string key)
        {
        }
        public static void pre(string key)
        {

        }
    }
    public static class NoTest
    {
        public static void run(string title)
        {
        }
    
        public static void post(string key)
        {         
        }
        public static void pre(string key)
        {

        }
    }
}
