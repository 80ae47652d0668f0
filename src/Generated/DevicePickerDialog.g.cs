// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with Views/DevicePickerDialog.xaml.
namespace BriroLia.Views
{
    partial class DevicePickerDialog : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl DotGrid;
        private global::Microsoft.UI.Xaml.Controls.Button ConnectButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ContinueLabel;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl DeviceList;
        private global::Microsoft.UI.Xaml.Controls.Button DismissButton;
        private global::Microsoft.UI.Xaml.Shapes.Rectangle IconShadowHost;
        private global::Microsoft.UI.Xaml.Controls.Image PrinterIcon;
        private global::Microsoft.UI.Xaml.Controls.ProgressRing ScanRing;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/DevicePickerDialog.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 2:
                this.DotGrid = global::WinRT.CastExtensions.As<global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                this.DotGrid.Draw += this.DotGrid_Draw;
                break;
            case 3:
                this.ConnectButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.ConnectButton.Click += this.Connect_Click;
                break;
            case 4:
                this.ContinueLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 5:
                this.DeviceList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 6:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element6 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element6.Click += this.Trust_Click;
                }
                break;
            case 7:
                this.DismissButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.DismissButton.Click += this.Dismiss_Click;
                break;
            case 8:
                this.IconShadowHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Rectangle>(target);
                break;
            case 9:
                this.PrinterIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                this.PrinterIcon.ImageOpened += this.PrinterIcon_ImageOpened;
                break;
            case 10:
                this.ScanRing = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}
