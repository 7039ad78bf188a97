/*
 * Looks up name=value command-line arguments, returning the text after the first '=' of the first
 * matching argument, or an empty string when it is absent or any error occurs.
 */
using System;
using System.Linq;

namespace UpdaterHelper
{
    public class Args
    {
        string[] ArgArray;
        public Args()
        {
            try
            {
                ArgArray = Environment.GetCommandLineArgs();
            }

            catch{}
        }

        private string ParseArg(string Arg)
        {
            try
            {
                if (Arg != "" && Arg != null) return Arg.Substring(Arg.IndexOf("=") + 1, Arg.Length - Arg.IndexOf("=") - 1);
                else return "";
            }
            catch
            {
                return "";
            }
        }

        public string GetArgValue(string ArgName)
        {
            try
            {
                // The prefix includes the '=', so restart does not match restartx=1; matching is
                // case-sensitive and with duplicates the first wins.
                string FoundArg = (from x in ArgArray where x.StartsWith(ArgName + "=") select x).FirstOrDefault();
                if (FoundArg != "" && FoundArg != null) return ParseArg(FoundArg);
                else return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
