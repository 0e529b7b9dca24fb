using System.IO;

namespace Belterel
{
    public static class SysInfo
    {
        /// <summary>
        /// Bytes libres en la unidad de la carpeta
        /// </summary>
        public static ulong DiskFree(string carpeta)
        {
            return (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace;
        }
    }
}
