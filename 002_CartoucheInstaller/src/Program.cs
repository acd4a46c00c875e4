/*
 * Runs a WPF application that shows the installer window until it closes.
 */
using System;
using System.Windows;

namespace Cartouche.Installer;

public static class Program
{
    /// <summary>
    /// WPF requires a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        app.Run(new InstallerWindow());
    }
}
