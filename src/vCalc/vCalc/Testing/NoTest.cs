namespace vCalc.Testing {
    /// <summary>
    /// NoTest is used when the program is run normally
    /// </summary>
    public static class NoTest {
        /// <summary>
        /// These empty handlers let the test table treat a normal run like any other entry.
        /// </summary>
        public static void run(string title) { }
        public static void post(string key) { }
        public static void pre(string key) { }
    }
}
