/*
 * Lists the update channels; Production is the only value.
 */
namespace TalraNix.Client.WPF.Services
{
    /// <summary>升级通道（UpdateService.CheckUpdateAsync）</summary>
    public enum UpdateChannel
    {
        Production
    }
}
