#pragma warning disable 1591

namespace pribeRo.Droid {
	
	
	/// <summary>
	///  Resource designer class. Application entry point for Xamarin.Android application to used access to the application resources set.
	/// </summary>
	public partial class Resource {
		
		/// <summary>
		///  Resource designer helper class. Contains the required Java types for use in application Attributes.
		///  More information: https://learn.microsoft.com/en-us/xamarin/android/app-fundamentals/android-manifest?tabs=windows#java-types
		/// </summary>
		public partial class Styleable {
			
			private Styleable() {
			}
		}
		
		/// <summary>
		/// struct xml
		///  aapt resource value: 0x7f100000
		/// </summary>
		public partial class Xml {
			
			// aapt resource value: 0x7f100000
			public const int image_share_filepaths = 2131886080;
			
			// aapt resource value: 0x7f100001
			public const int standalone_badge = 2131886081;
			
			// aapt resource value: 0x7f100002
			public const int standalone_badge_gravity_bottom_end = 2131886082;
			
			// aapt resource value: 0x7f100003
			public const int standalone_badge_gravity_bottom_start = 2131886083;
			
			// aapt resource value: 0x7f100004
			public const int standalone_badge_gravity_top_start = 2131886084;
			
			// aapt resource value: 0x7f100005
			public const int standalone_badge_offset = 2131886085;
			
			// aapt resource value: 0x7f100006
			public const int xamarin_essentials_fileprovider_file_paths = 2131886086;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
