/*
 * Holds a title and a body for the logging plugin and renders them as two labelled lines, each
 * ending in CRLF, with a null or empty value shown as nothing after its label.
 */
using System.Linq;
using System.Text;
using Kingdee.Beldelix.Plugins.Logs;

namespace Kingdee.Beldelix.AutomaticUpdates.MainForm
{
    /// <summary>
    /// 日志上下文，实现IMessageModel接口，用于将特定格式的上下文
    /// 内容传递给日志记录工具。
    /// </summary>
    public class LogMessage : IMessageModel
    {
        public string TotleName
        {
            get;
            set;
        }
        public string Context
        {
            get;
            set;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Example: TotleName "Update" with Context null gives "TotleName: Update\r\nContext:
            // \r\n".
            sb.Append(string.Format("TotleName: {0}\r\n", CheckString(this.TotleName)));
            sb.Append(string.Format("Context: {0}\r\n", CheckString(this.Context)));
            return sb.ToString();
        }
        private string CheckString(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            else
            {
                return str;
            }
        }
    }
}
