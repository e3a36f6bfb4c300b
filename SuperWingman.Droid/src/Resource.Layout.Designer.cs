#pragma warning disable 1591

namespace SuperWingman.Droid {
    
    
    public partial class Resource {
        
        public partial class Styleable {
            
            private Styleable() {
            }
        }
        
        public partial class Layout {
            
            // aapt resource value: 0x7F0C0000
            public const int Tabbar = 2131492864;
            
            // aapt resource value: 0x7F0C0001
            public const int Toolbar = 2131492865;
            
            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Layout() {
            }
        }
        
        public partial class Xml {
            
            // aapt resource value: 0x7F110008
            public const int image_share_filepaths = 2131820544;
            
            // aapt resource value: 0x7F110009
            public const int standalone_badge = 2131820545;
            
            // aapt resource value: 0x7F11000A
            public const int standalone_badge_gravity_bottom_end = 2131820546;
            
            // aapt resource value: 0x7F11000B
            public const int standalone_badge_gravity_bottom_start = 2131820547;
            
            // aapt resource value: 0x7F11000C
            public const int standalone_badge_gravity_top_start = 2131820548;
            
            // aapt resource value: 0x7F11000D
            public const int standalone_badge_offset = 2131820549;
            
            // aapt resource value: 0x7F11000E
            public const int xamarin_essentials_fileprovider_file_paths = 2131820550;
            
            static Xml() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            private Xml() {
            }
        }
    }
}
#pragma warning restore 1591
