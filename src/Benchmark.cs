/*
 * Disposable stub: Start always returns null and Dispose does nothing.
 */
using UnityEngine;
using System;

class Benchmark: IDisposable
{
	public static Benchmark Start(string name)
	{
		return null;
	}

	#region IDisposable implementation
	public void Dispose ()
	{
	}
	
	#endregion
}
