#pragma warning disable 1591

namespace WelvoTor.CrewNerd.Common {
	
	
	/// <summary>
	///  Helper class to hold fields and access resources.
	///  Designer-generated code, do not modify
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.2.8.165")]
	public class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public Resource() {
		}
		
		public class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class String {
			
			// aapt resource value: 0x7f0d0000
			public static int ApplicationName = 2130771968;
			
			// aapt resource value: 0x7f0d0001
			public static int Hello = 2130771969;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
