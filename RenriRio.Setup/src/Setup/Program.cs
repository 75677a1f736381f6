/*
 * Runs setup in one of four modes picked from the command line: a customer update, an uninstall, a
 * quiet install, or the interactive setup window. Update runs are sent to CustomerUpdateInstall
 * before SetupCommand parses any options. Uninstall and quiet installs block on InstallerEngine
 * until it finishes. Any exception ends with exit code 1; update runs show a warning window, other
 * non-quiet runs show a message box, and quiet runs report only through the exit code.
 */
using System.Windows;
using RenriRio.Platform;
using RenriRio.Updates;
using RenriRio.Updates.Presentation;

namespace RenriRio.Setup;

public static class Program
{
    /// <summary>
    /// WPF windows and MessageBox need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Runs before any branch, so if it throws, every mode, update included, ends in the
            // catch below.
            WindowsStandaloneLaunchContext.RequireOrdinaryWindowsProcess();

            // "/update" is matched exactly and case-sensitively, unlike "/uninstall" and "/quiet".
            if (args.Any(value => value == "/update"))
            {
                return CustomerUpdateInstall.Run(args);
            }

            var command = SetupCommand.Parse(args);
            // Uninstall is checked first, so "/uninstall /quiet" uninstalls.
            if (command.Uninstall)
            {
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the catch shows its own message.
                InstallerEngine.UninstallAsync(command.Options).GetAwaiter().GetResult();
                return 0;
            }
            if (command.Quiet)
            {
                InstallerEngine.InstallAsync(command.Options).GetAwaiter().GetResult();
                return 0;
            }

            // Returns 0 once the window closes, whether or not an install took place.
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }
                .Run(new SetupWindow(command.Options));
            return 0;
        }
        catch (Exception exception)
        {
            if (args.Contains("/update", StringComparer.Ordinal))
            {
                // Arabic text is used only for the exact, case-sensitive argument "/language=ar".
                var arabic = args.Contains("/language=ar", StringComparer.Ordinal);
                UpdateMessageWindow.Show(
                    null,
                    arabic ? "تعذر بدء التحديث" : "Update could not start",
                    arabic
                        ? "تعذر تجهيز التحديث بأمان. لم يبدأ التثبيت. افتح التطبيق من اختصار Windows المعتاد وحاول لاحقًا."
                        : "The update could not be prepared securely. Installation did not begin. Open the application from its usual Windows shortcut and try later.",
                    arabic,
                    UpdateMessageTone.Warning);
                return 1;
            }
            if (!args.Any(value => value.Equals("/quiet", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(exception.Message, "MEP RalviNo Setup",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return 1;
        }
    }
}

internal sealed record SetupCommand(bool Uninstall, bool Quiet, InstallOptions Options)
{
    public static SetupCommand Parse(string[] args)
    {
        // A missing switch gives the fallback; a present one is false only for "0", "false" or
        // "no" in any case, so "/desktop=No" is false while "/desktop=" or "/desktop=yes" is true.
        bool Flag(IEnumerable<string> values, string name, bool fallback)
        {
            var value = Value(values, name)?.ToLowerInvariant();
            return value is null ? fallback : value is not ("0" or "false" or "no");
        }

        var uninstall = args.Any(value => value.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
        var quiet = args.Any(value => value.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
        // Launching after install defaults to off for quiet runs and on otherwise.
        var options = new InstallOptions(
            Value(args, "/dir") ?? InstallerEngine.InstalledOrDefaultDirectory(),
            Flag(args, "/desktop", false),
            Flag(args, "/startmenu", true),
            Flag(args, "/launch", !quiet),
            Flag(args, "/register", true));
        return new SetupCommand(uninstall, quiet, options);
    }

    /// <summary>
    /// Takes the first argument beginning with name plus "=", in any case, and strips quotes from
    /// the rest, so "/dir=\"C:\\App\"" gives C:\App; a bare "/dir" without "=" gives null.
    /// </summary>
    internal static string? Value(IEnumerable<string> values, string name) =>
        values.FirstOrDefault(value => value.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            ?[(name.Length + 1)..].Trim('"');
}
