#pragma warning disable 1591

namespace VeldaNo {
	
	
	/// <summary>
	/// Fast access to Android resources.
	/// </summary>
	public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
	}
}
#pragma warning restore 1591
