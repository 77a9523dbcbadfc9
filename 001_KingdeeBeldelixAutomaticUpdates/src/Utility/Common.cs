namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    /// <summary>
    ///下载进度 
    /// </summary>
    public delegate void DownloadProgressChangedDelegateHandler(object sender, System.Net.DownloadProgressChangedEventArgs e);
}
