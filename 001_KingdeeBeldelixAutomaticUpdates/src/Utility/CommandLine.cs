/*
 * Parses a raw argument array into a CommandArgs. Tokens that start with '-' or '\' become named
 * options, and other non-blank tokens become positional params. An option's value can be attached
 * with '=', given as the next token, or left out, in which case it defaults to "true". NextToken
 * walks a shared index, and it skips blank entries.
 */
using System;
using System.Linq;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class CommandLine
    {
        public static CommandArgs Parse(string[] args)
        {
            char[] splitChar = new char[] { '=' };
            char[] trimChar = new char[] { '-', '\'' };
            CommandArgs result = new CommandArgs();
            // Starts at -1 because NextToken increments the index before it reads.
            int i = -1;
            string token = NextToken(args, ref i);
            while (token != null)
            {
                if (IsArg(token))
                {
                    // Leading '-' and apostrophes are stripped, and so is any trailing '=', so
                    // "--a=5" gives "a=5" and "-a=" gives "a", which then takes its value from the
                    // next token. A leading backslash is not in trimChar, so "\a" keeps its
                    // backslash in the name.
                    string name = token.TrimStart(trimChar).TrimEnd(splitChar);
                    string value = null;

                    if (name.Contains("="))
                    {
                        string[] namevalue = name.Split(splitChar, 2);
                        if (namevalue.Length == 2 && namevalue[1] != string.Empty)
                        {
                            name = namevalue[0];
                            value = namevalue[1];
                        }
                    }

                    // Loops until a value is found. A following option is stepped back over and
                    // gives "true". A lone "=" token is skipped, so "-a = 5" yields a→"5". "=5"
                    // yields "5". End of input yields "true".
                    while (value == null)
                    {
                        string next = NextToken(args, ref i);
                        if (next != null)
                        {
                            if (IsArg(next))
                            {
                                i--; // The next token was actually an arg, so we want the outer loop to evaluate it
                                value = "true";
                            }
                            else if (next != "=")
                            {
                                value = next.TrimStart(splitChar);
                            }
                        }
                        else
                        {
                            value = "true";
                        }
                    }

                    // Uses the indexer, so a repeated option overwrites the earlier one and the
                    // last occurrence wins.
                    result.ArgPairs[name] = value;
                }
                else if (token != string.Empty)
                {
                    result.Params.Add(token);
                }

                token = NextToken(args, ref i);
            }
            return result;
        }
        private static bool IsArg(string arg)
        {
            return arg.StartsWith("-") || arg.StartsWith(@"\"); 
        }
        /// <summary>
        /// Advances ii past empty and whitespace-only entries and returns the trimmed token. It
        /// leaves ii on that token's index, or returns null with ii at args.Length.
        /// </summary>
        private static string NextToken(string[] args, ref int ii)
        {
            ii++;
            while (ii < args.Length)
            {
                string token = args[ii].Trim();
                if (token != string.Empty)
                {
                    return token;
                }
                ii++;
            }
            return null;
        }
    }
}
