// Stand-in for Cartouche's own silent per-user setup, which can't be had here. With /S (a fresh
// install, or "--updated /S" for an update) it puts the app in
// %LOCALAPPDATA%\Programs\@cartouchedesktop, copying itself there as Cartouche.exe to stand in for
// the app, and exits 0; it exits 1 when it cannot. Started without /S, as that app, it exits 0.
using System;
using System.IO;
using System.Reflection;

namespace Cartouche.Setup
{
    static class Setup
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0) return 0;
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "@cartouchedesktop");
                Directory.CreateDirectory(folder);
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(folder, "Cartouche.exe"), true);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
