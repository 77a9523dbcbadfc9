/*
 * Holds one command-line parse result: named options as a name-to-value map, and bare positional
 * tokens in the order they appeared.
 */
using System.Collections.Generic;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class CommandArgs
    {
        Dictionary<string, string> mArgPairs = new Dictionary<string, string>();
        List<string> mParams = new List<string>();

        public Dictionary<string, string> ArgPairs
        {
            get { return mArgPairs; }
        }
        public List<string> Params
        {
            get { return mParams; }
        }
    }
}
