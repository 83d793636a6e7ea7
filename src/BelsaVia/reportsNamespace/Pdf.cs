namespace reportsNamespace
{
    static class Pdf
    {
        /// <summary>
        /// This method does nothing with its arguments and produces no file.
        /// </summary>
        public static void create(string baseUri, string text, string dest)
        {
        }
    }//end class
}// end namespace
