using System.IO;

namespace ElteRel.Core
{
    public static class InstalledFile
    {
        /// <summary>
        /// Windows reports a file held open by another program (often the running game) as a
        /// sharing (32) or lock (33) violation in the low word of the HResult.
        /// </summary>
        public static bool IsLocked(IOException exception) => (exception.HResult & 0xFFFF) is 32 or 33;
    }
}
