#pragma warning disable 1591

namespace Phx42.Droid
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
    public partial class Resource {
        
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }

        public partial class Layout {

            // aapt resource value: 0x7F020000
            public const int Tabbar = 2130837504;

            // aapt resource value: 0x7F020001
            public const int Toolbar = 2130837505;
        }
    }
}
