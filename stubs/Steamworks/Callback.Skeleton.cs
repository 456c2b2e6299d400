// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace Steamworks
{
	public partial class Callback<T>
	{
		public static Steamworks.Callback<T> Create(Steamworks.Callback<T>.DispatchDelegate func) { throw null; }
		public delegate void DispatchDelegate(T param);
	}
}
