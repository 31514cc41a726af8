#pragma warning disable 1591

namespace HeartRatePlusII.Droid {
	
	
	/// <summary>Aapt-generated resource class which provides Java-side identifers for compiled resources.</summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.1.111")]
    public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
