/*
 * Holds the result of CommandLine.Parse: named options mapped to their values and the leftover
 * positional tokens, each in a collection created once per instance.
 */
using System.Collections.Generic;

namespace Kingdee.Beldelix.CheckAutoUpdate
{
    /// <summary>
    /// 命令行参数
    /// </summary>
    public class CommandArgs
    {
        public Dictionary<string, string> ArgPairs
        {
            get { return this.mArgPairs; }
        }

        public List<string> Params
        {
            get { return this.mParams; }
        }

        private Dictionary<string, string> mArgPairs = new Dictionary<string, string>();

        private List<string> mParams = new List<string>();
    }
}
