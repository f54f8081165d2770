/*
 * Starts the WPF application. It keeps the command-line arguments that name an existing file or
 * folder, then sets up error logging for the process and the UI dispatcher, then creates and shows
 * the main window. StartupFiles is filled before MainWindow is constructed. Fixture reads bundled
 * Assets resources into byte arrays for other code, such as the chime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;

using VeltaVex.App.Controls;

namespace VeltaVex.App;

public partial class App : Application
{
    public static string[] StartupFiles { get; private set; } = System.Array.Empty<string>();

    public static string Version
        => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static bool IsStoreBuild => false;

    protected override void OnStartup(StartupEventArgs e)
    {
        // An argument starting with '-' is treated as a switch and dropped. So is any path not on
        // disk, so "-v" and a deleted "a.heic" both vanish.
        StartupFiles = e.Args.Where(a => !a.StartsWith('-') && (File.Exists(a) || Directory.Exists(a)))
            .ToArray();

        // This handler can only log, because the process is already going down.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Write("Unhandled: " + args.ExceptionObject);
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Write("Dispatcher: " + args.Exception);
            MessageBox.Show("VeltaVex hit an unexpected error and logged it under %LOCALAPPDATA%\\VeltaVex\\log.txt.\n\n" + args.Exception.Message,
                "VeltaVex", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box instead of
            // letting the dispatcher terminate it.
            args.Handled = true;
        };

        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// The bytes of a sample bundled with the app under Assets/, or null when it is absent.
    /// </summary>
    public static byte[]? Fixture(string name)
    {
        // Only IOException is caught, which is how a resource that isn't there turns into null.
        try
        {
            var info = GetResourceStream(new Uri("pack://application:,,,/Assets/" + name));
            if (info is null) return null;

            using var stream = info.Stream;
            using var mem = new MemoryStream();
            stream.CopyTo(mem);
            return mem.ToArray();
        }
        catch (IOException) { return null; }
    }
}
