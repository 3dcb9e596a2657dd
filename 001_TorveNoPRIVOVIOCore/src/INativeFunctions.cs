using System.Threading.Tasks;

namespace TorveNo.PRIVOVIO.Core
{
    /// <summary>
    /// Platform functions the shared code needs: the device's log file.
    /// </summary>
    public interface INativeFunctions
    {
        Task WriteToLog(string txt);
        Task<string> ReadLog();
    }
}
