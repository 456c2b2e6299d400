// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class BetterList<T>
{
	public BetterList() { }
	public void Add(T item) { throw null; }
	public void Clear() { throw null; }
	public System.Collections.Generic.IEnumerator<T> GetEnumerator() { throw null; }
	public int size;
	public void Sort(BetterList<T>.CompareFunc comparer) { throw null; }
	public T this[int i] { get { throw null; } set { } }
	public delegate int CompareFunc(T left, T right);
}
