/*
 * Builds the application object and, on launch, opens the main window. Outside design mode it also
 * attaches the menu flyout coordinator; in design mode both that step and window creation are
 * skipped.
 */
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using BriroLia.Utils;

namespace BriroLia
{
    public partial class App : Application
    {
        public App()
        {
            // Must run before any dialog, overlay, or Popup is created.
            TaggedModalInputGuard.Initialize();
            this.InitializeComponent();
            if (DesignModeDetection.IsDesignMode)
            {
                return;
            }

            PenetratingMenuFlyoutCoordinator.Instance.Attach();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            if (DesignModeDetection.IsDesignMode)
            {
                return;
            }

            // The new window is not stored in a field here.
            _ = new MainWindow();
        }
    }
}
