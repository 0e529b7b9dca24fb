using System.IO;
using System.Linq;

namespace Belterel
{
    public static class SysInfo
    {
        /// <summary>
        /// Bytes libres en la unidad de la carpeta
        /// </summary>
        public static ulong DiskFree(string carpeta)
        {
            // La unidad es el punto de montaje más largo que contiene la carpeta (en Linux la raíz de la ruta siempre es "/")
            string ruta = Path.GetFullPath(carpeta);
            // Separators on both sides stop "/data2" matching mount "/data". When "/" and "/data"
            // both match, the longer one wins.
            return (ulong)DriveInfo.GetDrives().Where(d => (ruta + Path.DirectorySeparatorChar).StartsWith(d.Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)).OrderBy(d => d.Name.Length).Last().AvailableFreeSpace;
        }
    }
}
