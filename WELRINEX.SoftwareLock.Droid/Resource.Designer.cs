#pragma warning disable 1591

namespace WELRINEX.SoftwareLock.Droid
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.1.0.11")]
	public partial class Resource
	{
		public partial class Style
		{

			private Style()
			{
			}
		}
	}
}
#pragma warning restore 1591
