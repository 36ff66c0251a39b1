#nullable enable
using System.Threading.Tasks;

namespace SeasonSix.Launcher
{
    /// <summary>
    /// Account recovery calls: check credentials, then apply a possibly null token.
    /// </summary>
    public interface IAccountRecoveryApi
    {
        Task<RecoveryReply> CheckAsync(string username, string password);
        Task<RecoveryReply> ApplyAsync(string? token);
    }
}
