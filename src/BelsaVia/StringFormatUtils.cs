namespace BelsaVia
{
    public static class StringFormatUtils
    {
        // Pad a string to a specific length, padding with spaces
        public static string Pad(string val, int len)
        {
            string s = val ?? "";
            if (s.Length > len)
            {
                s = s.Substring(0, len);
            }
            else if (s.Length < len)
            {
                s = s.PadRight(len);
            }
            return s;
        }
        // Pad a numeric string to a specific length, left padding with zeros
        public static string NumericPadLeft(string val, int len)
        {
            if (string.IsNullOrWhiteSpace(val))
            {
                return new string('0', len);
            }

            // Remove non-numeric characters
            string numeric = "";
            foreach (char c in val)
            {
                if (char.IsDigit(c))
                {
                    numeric += c;
                }
            }

            // If numeric is empty, default to zero
            if (numeric.Length == 0)
            {
                numeric = "0";
            }

            // Truncate if too long
            if (numeric.Length > len)
            {
                numeric = numeric.Substring(0, len);
            }

            // Pad left with zeros
            return numeric.PadLeft(len, '0');
        }
    }
}
