using System.Collections.Generic;
using System.Text;

namespace application
{
    public static class StringExtensions
    {
        /// <summary>
        /// Splits a command line at spaces outside double quotes and drops the quotes, so
        /// "a b" c gives a b and c.
        /// </summary>
        public static IEnumerable<string> ToCommandLineArgs(this string commandLine) {
            var arg = new StringBuilder();
            bool quoted = false;
            foreach (char c in commandLine + " ") {
                if (c == '"') {
                    quoted = !quoted;
                }
                else if (c == ' ' && !quoted) {
                    if (arg.Length > 0) yield return arg.ToString();
                    arg.Clear();
                }
                else {
                    arg.Append(c);
                }
            }
        }
    }
}
