/*
 * Fixed build values: a version string, an installed size in bytes, and a folder name.
 */
namespace Cartouche.Installer
{
    internal static class Build
    {
        public const string Version = "0.1.190";
        public const long InstalledBytes = 459543977L;
        public const string Folder = "@cartouchedesktop";
    }
}
