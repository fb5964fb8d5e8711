/*
 * Platform service that checks storage permission or asynchronously requests it.
 */
using System.Threading.Tasks;

namespace pribeRo
{
    public interface IStoragePermission
    {
        bool HasStoragePermission();
        Task<bool> RequestStoragePermission();
    }
}
