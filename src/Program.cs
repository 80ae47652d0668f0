using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using WinRT;
using BriroLia.Device;

namespace BriroLia;

/// <summary>
/// Process entry point with single-instance redirection.
/// If another instance already owns the main key, the duplicate stashes any
/// file or license activation from its command line, redirects its activation
/// there and exits. Only the instance that owns the key calls
/// Application.Start. The redirection is awaited off the calling thread.
/// </summary>
public static class Program
{
    /// <summary>
    /// Every launch that registers or finds this key shares one primary instance; changing it would
    /// let old and new builds run side by side.
    /// </summary>
    private const string InstanceKey = "BriroLia-main-instance";

    [STAThread]
    private static int Main(string[] args)
    {
        // Must run before any WinRT call, including the AppInstance calls in DecideRedirection.
        ComWrappersSupport.InitializeComWrappers();
        if (args.Length == 1 && args[0] == UsbInterfaceSetup.ElevatedArgument)
        {
            return UsbInterfaceSetup.RunRegistration();
        }

        if (!DecideRedirection())
        {
            // Reached only by the instance that owns the key. The dispatcher synchronization
            // context is installed before App is constructed so awaits in App resume on the UI
            // thread.
            Microsoft.UI.Xaml.Application.Start(delegate
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                new App();
            });
        }

        return 0;
    }

    private static bool DecideRedirection()
    {
        // Captures the activation arguments before registering, so a redirect forwards this
        // launch's original activation.
        AppActivationArguments activatedEventArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        AppInstance appInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (appInstance.IsCurrent)
        {
            appInstance.Activated += OnActivated;
            return false;
        }

        // The file or license URL is stashed before redirecting so the primary instance can pick
        // it up.
        string[] commandLineArgs = Environment.GetCommandLineArgs();
        string openableFile = App.FindOpenableFile(commandLineArgs);
        if (openableFile != null)
        {
            App.StashPendingOpen(openableFile);
        }
        string activationUrl = App.FindLicenseActivationUrl(commandLineArgs);
        if (activationUrl != null)
        {
            App.StashPendingLicenseActivation(activationUrl);
        }

        // Blocks this STA thread until the redirect finishes. The async call runs on a pool thread
        // so the wait does not deadlock on the STA, and the process does not exit before the
        // activation is handed over.
        Semaphore semaphore = new Semaphore(0, 1);
        _ = Task.Run(delegate
        {
            appInstance.RedirectActivationToAsync(activatedEventArgs).AsTask().Wait();
            semaphore.Release();
        });
        semaphore.WaitOne();
        return true;
    }

    private static void OnActivated(object sender, AppActivationArguments args)
    {
        (Microsoft.UI.Xaml.Application.Current as App)?.HandleRedirectedActivation(args);
    }
}
