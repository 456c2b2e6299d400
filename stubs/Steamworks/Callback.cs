// Stands in for Steamworks.NET's Callback<T>: Steam is not running here, so it holds the handler
// and never calls it.
namespace Steamworks
{
	public partial class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		DispatchDelegate func;

		public static Callback<T> Create(DispatchDelegate func)
		{
			return new Callback<T> { func = func };
		}
	}
}
