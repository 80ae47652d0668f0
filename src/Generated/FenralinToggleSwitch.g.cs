// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with Controls/FenralinToggleSwitch.xaml.
namespace BriroLia.Controls
{
    partial class FenralinToggleSwitch : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.UI.Xaml.Controls.TextBlock HeaderLabel;
        private global::Microsoft.UI.Xaml.Controls.Grid RootGrid;
        private global::Microsoft.UI.Xaml.Controls.Border TrackOff;
        private global::Microsoft.UI.Xaml.Controls.Border TrackOn;
        private global::Microsoft.UI.Xaml.Controls.Border Knob;
        private global::Microsoft.UI.Xaml.Media.TranslateTransform KnobTransform;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Controls/FenralinToggleSwitch.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 2:
                this.HeaderLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 3:
                this.RootGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 4:
                this.TrackOff = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 5:
                this.TrackOn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 6:
                this.Knob = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 7:
                this.KnobTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
                break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}
