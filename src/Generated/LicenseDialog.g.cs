// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with Views/LicenseDialog.xaml.
namespace BriroLia.Views
{
    partial class LicenseDialog : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.UI.Xaml.Controls.TextBox EmailBox;
        private global::Microsoft.UI.Xaml.Controls.PasswordBox KeyBox;
        private global::Microsoft.UI.Xaml.Controls.InfoBar MessageBar;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/LicenseDialog.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
                {
                    global::Microsoft.UI.Xaml.Controls.ContentDialog element1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    element1.PrimaryButtonClick += this.Activate_Click;
                    element1.SecondaryButtonClick += this.Deactivate_Click;
                }
                break;
            case 4:
                this.EmailBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 5:
                this.KeyBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.PasswordBox>(target);
                break;
            case 6:
                this.MessageBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            }
        }

        // The x:Bind bindings of the page (connection 1): the two TextBlocks bound to SubtitleText
        // and StatusText (connections 2 and 3), one-time, refreshed by Bindings.Update().
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch (connectionId)
            {
            case 1:
                {
                    global::Microsoft.UI.Xaml.Controls.ContentDialog element1 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    LicenseDialog_obj1_Bindings bindings = new LicenseDialog_obj1_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(this);
                    this.Bindings = bindings;
                    element1.Loading += bindings.Loading;
                }
                break;
            }
            return returnValue;
        }

        private interface ILicenseDialog_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
        }

        private ILicenseDialog_Bindings Bindings;

        private class LicenseDialog_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, ILicenseDialog_Bindings
        {
            private global::BriroLia.Views.LicenseDialog dataRoot;
            private bool initialized = false;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj2;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj3;

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                case 2:
                    this.obj2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 3:
                    this.obj3 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;

            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data) => this.Initialize();

            public void Initialize()
            {
                if (!this.initialized)
                    this.Update();
            }

            public void Update()
            {
                this.Update_(this.dataRoot);
                this.initialized = true;
            }

            public void StopTracking()
            {
            }

            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot is null) return false;
                this.dataRoot = global::WinRT.CastExtensions.As<global::BriroLia.Views.LicenseDialog>(newDataRoot);
                return true;
            }

            private void Update_(global::BriroLia.Views.LicenseDialog obj)
            {
                if (obj is null) return;
                if (this.obj2 is not null) this.obj2.Text = obj.SubtitleText ?? "";
                if (this.obj3 is not null) this.obj3.Text = obj.StatusText ?? "";
            }
        }
    }
}
