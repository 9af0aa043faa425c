/*
 * Starts the application: it sets global exception handling and the invariant culture, initializes
 * Sentry error reporting, loads configuration, and shows a modal login dialog. The main window
 * opens only after a confirmed login. Until the main window exists, the shutdown mode stays
 * explicit, so closing the login dialog does not end the process by itself. A cancelled login or
 * any exception during startup calls Shutdown directly.
 */
using System;
using System.Windows;
using ObtaZo.Services;
using ObtaZo.Views;

namespace ObtaZo
{
    public partial class App : Application
    {
        public App()
        {
            // Global Error Handling
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Under the default OnLastWindowClose mode, closing the login dialog would shut the
            // app down before MainWindow could be created, because the dialog is the only open
            // window.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            
            // Invariant culture to fix potential dot/comma issues
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            
            // WPF bindings format values with the element's Language, not the thread culture, so
            // this override is needed for numbers in the UI to also use the invariant format.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(
                        System.Globalization.CultureInfo.InvariantCulture.IetfLanguageTag)));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
             Sentry.SentrySdk.Init(o =>
            {
                o.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
                o.Debug = false; // Disable debug to reduce console noise
                // A rate of 1.0 sends a trace for every transaction.
                o.TracesSampleRate = 1.0;
                // Tagging the release with the current version lets reported events be grouped by
                // app version.
                o.Release = VersionCheckService.CurrentVersion;
                o.Environment = "Production";
            });

            Sentry.SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("os", Environment.OSVersion.ToString());
                scope.SetTag("dotnet_version", Environment.Version.ToString());
            });

            Sentry.SentrySdk.CaptureMessage("ObtaZo Startup", Sentry.SentryLevel.Info);
            
            base.OnStartup(e);
            
            Logger.Log("Application Started.");

            try 
            {
                Logger.Log("Loading Configuration...");
                ConfigurationService.Load();
                Logger.Log($"Configuration Loaded. Configured: {ConfigurationService.Current.IsConfigured}");

                Logger.Log("Initializing LoginWindow...");
                var loginWindow = new LoginWindow();
                Logger.Log("Showing LoginWindow Dialog...");
                // ShowDialog returns true only when the login window sets DialogResult to true;
                // false and null (window closed) both fall into the shutdown branch.
                var result = loginWindow.ShowDialog();
                Logger.Log($"LoginDialog Result: {result}");
                
                if (result != true)
                {
                    Logger.Log("Login cancelled/closed. Shutting down.");
                    Shutdown();
                    return;
                }

                Logger.Log("Initializing MainWindow...");
                var mainWindow = new MainWindow();
                this.MainWindow = mainWindow; // Explicitly set
                // From here the process ends when the main window closes, replacing the explicit
                // mode needed during login.
                this.ShutdownMode = ShutdownMode.OnMainWindowClose; // Restore normal shutdown
                
                mainWindow.Show();
                Logger.Log("MainWindow shown successfully.");
            }
            catch (Exception ex)
             {
                Logger.LogError("Startup Error", ex);
                // The full stack trace is shown to the user before the app shuts down, since no
                // window is left to continue with.
                MessageBox.Show("Erro Fatal ao iniciar: " + ex.Message + "\n" + ex.StackTrace, "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Ocorreu um erro inesperado: " + e.Exception.Message + "\n\nStack Trace:\n" + e.Exception.StackTrace, 
                "Erro Fatal", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // instead of terminating.
            e.Handled = true;
        }
    }
}
