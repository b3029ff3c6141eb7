#pragma warning disable 1591

namespace RalroNex.Droid {
	
	
	/// <summary>
	///  Fake resource designer
	/// </summary>
	public partial class Resource {
		/// <summary>
		/// Cached results of calling <see cref="Android.Content.Res.Resources.ObtainStyledAttributes(int[])"/>.
		/// </summary>
		public partial class Styleable {
			private Styleable() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f080000
			public const int abc_ab_share_pack_mtrl_alpha = 2131230720;
			
			private Drawable() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f0c0000
			public const int Tabbar = 2131492864;
			
			// aapt resource value: 0x7f0c0001
			public const int Toolbar = 2131492865;
			
			private Layout() {
			}
		}
		
		public partial class String {
			
			// aapt resource value: 0x7f100000
			public const int NotificationChannelForegroundServicesUDP = 2131755008;
			
			// aapt resource value: 0x7f100001
			public const int ServiceRunning = 2131755009;
			
			private String() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7f110000
			public const int file_paths = 2131820544;
			
			// aapt resource value: 0x7f110001
			public const int image_share_filepaths = 2131820545;
			
			// aapt resource value: 0x7f110002
			public const int standalone_badge = 2131820546;
			
			// aapt resource value: 0x7f110003
			public const int standalone_badge_gravity_bottom_end = 2131820547;
			
			// aapt resource value: 0x7f110004
			public const int standalone_badge_gravity_bottom_start = 2131820548;
			
			// aapt resource value: 0x7f110005
			public const int standalone_badge_gravity_top_start = 2131820549;
			
			// aapt resource value: 0x7f110006
			public const int standalone_badge_offset = 2131820550;
			
			// aapt resource value: 0x7f110007
			public const int xamarin_essentials_fileprovider_file_paths = 2131820551;
			
			static Xml() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
