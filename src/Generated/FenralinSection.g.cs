// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with Controls/FenralinSection.xaml.
namespace BriroLia.Controls
{
    partial class FenralinSection : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.UI.Xaml.Controls.Border HeaderHost;
        private global::Microsoft.UI.Xaml.Controls.Border BodyContainer;
        private global::Microsoft.UI.Xaml.Controls.ContentPresenter BodyPresenter;
        private global::Microsoft.UI.Xaml.Controls.Border Indicator;
        private global::Microsoft.UI.Xaml.Controls.TextBlock TitleLabel;
        private global::Microsoft.UI.Xaml.Controls.FontIcon Chevron;
        private global::Microsoft.UI.Xaml.Media.RotateTransform ChevronRotate;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Controls/FenralinSection.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 2:
                this.HeaderHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                this.HeaderHost.DragStarting += this.Header_DragStarting;
                this.HeaderHost.Tapped += this.Header_Tapped;
                break;
            case 3:
                this.BodyContainer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 4:
                this.BodyPresenter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentPresenter>(target);
                // {x:Bind Body, Mode=OneWay}
                this.BodyPresenter.SetBinding(global::Microsoft.UI.Xaml.Controls.ContentPresenter.ContentProperty,
                    new global::Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new global::Microsoft.UI.Xaml.PropertyPath(nameof(Body)), Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay });
                break;
            case 5:
                this.Indicator = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 6:
                this.TitleLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 7:
                this.Chevron = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 8:
                this.ChevronRotate = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.RotateTransform>(target);
                break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}
