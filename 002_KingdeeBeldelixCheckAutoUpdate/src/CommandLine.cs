/*
 * Splits command-line tokens into named options and positional parameters. Parse walks the array
 * through a shared index that NextToken moves past blank entries. When an option has no inline
 * value, Parse takes the next non-option token as its value. If the next token is itself an
 * option, Parse marks the current one "true" and steps the index back so that option is parsed
 * again.
 */
using System;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    public class CommandLine
    {
        #region 解析命令行参数
        public static CommandArgs Parse(String[] args)
        {
            char[] eq = new char[] { '=' };
            char[] hyph = new char[] { '-', '\\' };
            CommandArgs ret = new CommandArgs();

            // Starts at -1 because NextToken increments before it reads.
            int ii = -1;
            String tok = CommandLine.NextToken(args, ref ii);
            while (tok != null)
            {
                if (CommandLine.IsArg(tok))
                {
                    // Strips leading '-' or '\' and trailing '='. For example, "--mode=" becomes
                    // "mode".
                    String arg = tok.TrimStart(hyph).TrimEnd(eq);
                    String val = null;
                    // Could have been passed as "-xyz=val"
                    if (arg.Contains("="))
                    {
                        // Splits at the first '=' only, so "-a=b=c" gives the name "a" and the
                        // value "b=c".
                        String[] parts = arg.Split(eq, 2);
                        if (parts.Length == 2 && parts[1] != String.Empty)
                        {
                            arg = parts[0];
                            val = parts[1];
                        }
                    }
                    // Value of an argument will be the next non delim
                    while (val == null && (tok = CommandLine.NextToken(args, ref ii)) != null)
                    {
                        if (CommandLine.IsArg(tok))
                        {
                            // The next token is another option, so the current one is a flag.
                            // Stepping back one lets the outer loop read that option.
                            --ii;  // Step back so that it gets reparsed!
                            val = "true";
                        }
                        else if (tok != "=") // Skip delimiter
                        {
                            // Accepts input like "-a =b", where the value token begins with '='.
                            val = tok.TrimStart(eq);
                        }
                    }
                    // An option at the end of the array becomes "true". A repeated option keeps
                    // its last value.
                    ret.ArgPairs[arg] = val ?? "true";
                }
                else if (tok != String.Empty)
                {
                    ret.Params.Add(tok);
                }
                tok = CommandLine.NextToken(args, ref ii);
            }
            return ret;
        }
        #endregion

        private static bool IsArg(String arg)
        {
            return arg.StartsWith("-") || arg.StartsWith(@"\");
        }

        private static String NextToken(String[] args, ref int ii)
        {
            // Each entry is trimmed and empty ones are skipped; null is returned once the end of
            // the array is passed.
            ++ii;
            while (ii < args.Length)
            {
                String tok = args[ii].Trim();
                if (tok != String.Empty)
                {
                    return tok;
                }
                ++ii;
            }
            return null;
        }
    }
}
