/*
 * Platform service mapping file names to local or shared paths.
 */
namespace pribeRo
{
    public interface IFileHelper
    {
        string GetLocalFilePath(string filename);
        string GetSharedFilePath(string filename);
        string GetSharedPath();
    }
}
