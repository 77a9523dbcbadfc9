namespace Kingdee.Beldelix.Plugins.Logs
{
    /// <summary>
    /// 日志上下文，由传给日志记录工具的消息类实现
    /// </summary>
    public interface IMessageModel
    {
    }
}
