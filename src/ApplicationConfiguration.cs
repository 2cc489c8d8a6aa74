/*
 * Declares project-wide usings and sets the WinForms rendering and DPI defaults once at startup.
 */
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Threading.Tasks;
global using System.Windows.Forms;
global using System.Drawing;
global using Microsoft.Web.WebView2.Core;
global using Microsoft.Web.WebView2.WinForms;
global using Microsoft.Win32;
using System.Text.Json;
using Velnevo.Windows;

// Global application configuration
static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first window is created, since SetCompatibleTextRenderingDefault throws
    /// after that.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
