using System.Runtime;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using Android.Runtime;
using System.CodeDom.Compiler;

namespace HeartRatePlusII.Droid {
	public partial class Resource {
		
		public partial class Style {
			static Style() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
