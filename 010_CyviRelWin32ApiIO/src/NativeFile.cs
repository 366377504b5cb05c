/*
 * Static helpers: one forwards a copy to the wrapper, and the other reports a path as present only
 * when a find lookup returns error code zero.
 */
namespace CyviRel.Win32Api.IO
{
    public static class NativeFile
    {
        public static void Copy(string sourceFileName, string destFileName)
        {
            FileApiWrapper.CopyFile(sourceFileName, destFileName, true);
        }
        public static bool Exists(string path)
        {
            FindData data;
            return FileApiWrapper.TryFindFile(path, out data) == 0;
        }
    }
}
