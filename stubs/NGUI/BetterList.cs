// Stand-in for NGUI's BetterList<T>: a growable array whose buffer and size are open to the caller.
using System.Collections.Generic;

public partial class BetterList<T>
{
	public delegate int CompareFunc(T left, T right);

	public T[] buffer;
	public int size;

	public T this[int i]
	{
		get { return buffer[i]; }
		set { buffer[i] = value; }
	}

	public void Add(T item)
	{
		if (buffer == null || size == buffer.Length) System.Array.Resize(ref buffer, System.Math.Max(32, size * 2));
		buffer[size++] = item;
	}

	/// <summary>Keeps the buffer for reuse, as NGUI does.</summary>
	public void Clear() { size = 0; }

	public IEnumerator<T> GetEnumerator()
	{
		for (int i = 0; i < size; ++i) yield return buffer[i];
	}

	public void Sort(CompareFunc comparer)
	{
		if (size > 1) System.Array.Sort(buffer, 0, size, Comparer<T>.Create((a, b) => comparer(a, b)));
	}
}
