/*
 * Two text helpers: one capitalises the first character of a string, and the other spells out an
 * int in English words, with "and" before the final tens and units.
 */
using System;
using System.Linq;

namespace BelsaVia
{
    public static class Str
    {
        // Convert the first character of a string to upper case.
        public static string FirstCharToUpper(string input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (input == "") throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input));

            char ch1 = input.First();
            // ToUpper uses the current culture, so the result for some letters can differ by
            // locale. The rest of the string is unchanged.
            return ch1.ToString().ToUpper() + input.Substring(1);
        }
        // Convert a number to words.
        public static string NumberToWords(int number)
        {
            if (number == 0)
                return "zero";

            // int.MinValue has no positive int counterpart, so Math.Abs throws OverflowException
            // for it.
            if (number < 0)
                return "minus " + NumberToWords(Math.Abs(number));

            string words = "";

            // Example: 1234567 gives "one million ", then 234 thousand recursively as "two hundred
            // and thirty-four thousand ", then "five hundred ", then "and sixty-seven", with the
            // hyphen coming from the tens branch.
            if ((number / 1000000) > 0)
            {
                words += NumberToWords(number / 1000000) + " million ";
                number %= 1000000;
            }

            if ((number / 1000) > 0)
            {
                words += NumberToWords(number / 1000) + " thousand ";
                number %= 1000;
            }

            if ((number / 100) > 0)
            {
                words += NumberToWords(number / 100) + " hundred ";
                number %= 100;
            }

            if (number > 0)
            {
                // "and " is added only when a larger group was already written, so 1005 reads "one
                // thousand and five". A round 1000 ends with a trailing space.
                if (words != "")
                    words += "and ";

                var unitsMap = new[] { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
                var tensMap = new[] { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

                if (number < 20)
                    words += unitsMap[number];
                else
                {
                    words += tensMap[number / 10];
                    if ((number % 10) > 0)
                        words += "-" + unitsMap[number % 10];
                }
            }
            return words;
        }
    }
}
