/*
 * Creates the WPF application and runs it in two phases: an optional gate window is shown modally
 * first, then the main window runs until it is closed. The shutdown mode is switched between the
 * phases so that closing the gate does not end the process.
 */
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace PCOptimizer.Presentation;

internal static class ModernUi
{
    internal static Application CreateApplication(bool theme = true)
    {
        // Explicit shutdown keeps the app alive when the first window closes, before any main
        // window exists.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        LocalizedEditMenu.Register();
        if (theme)
            app.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new Uri("/PC-Optimizer-Pro;component/Presentation/Theme.xaml", UriKind.Relative) });
        return app;
    }

    internal static int Run()
    {
        return RunCore(CreateApplication(), () =>
        {
            // Returning null skips the gate, so a user who has already accepted goes straight to
            // the shell.
            if (UserAgreement.IsAccepted()) return null;
            var p = PreferenceStore.Load();
            ThemePalette.Apply(p.Theme);
            return new AgreementWindow(p.Turkish);
        }, () =>
        {
            var shell = new ShellViewModel(false, false);
            ThemePalette.Apply(shell.Theme);
            return new ShellWindow(shell, true);
        });
    }

    internal static int RunCore(Application app, Func<Window> gateFactory, Func<Window> mainFactory)
    {
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var gate = gateFactory();
        if (gate is not null)
        {
            gate.ShowDialog();
            // If the dialog closes without acceptance, the app still starts, but only after
            // switching into restore-only mode.
            if (!UserAgreement.IsAccepted()) UserAgreement.EnterRestoreOnly();
        }
        var main = mainFactory();
        app.MainWindow = main;
        // Only from here on does closing the main window end Run and return its exit code.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return app.Run(main);
    }
}
