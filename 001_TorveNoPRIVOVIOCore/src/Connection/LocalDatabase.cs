using System.Threading.Tasks;
using SQLite;

namespace TorveNo.PRIVOVIO.Core.Connection
{
    /// <summary>
    /// The device's local store; each platform supplies its own (Droid: LocalDatabase).
    /// </summary>
    public interface LocalDatabase
    {
        SQLiteAsyncConnection Connection();
        Task<bool> Exists();
        Task<bool> Create();
        Task<bool> Delete();
        Task<bool> Insert(object obj);
        Task<bool> Update(object obj);
        Task<bool> Remove(object obj);
    }
}
