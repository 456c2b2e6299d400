/*
 * Caches one value per key, produced by a creator function. Reads take no lock, and writes are
 * locked and copy-on-write. Get reads the current dictionary directly; on a miss AddValue either
 * creates the first dictionary, returns a value another thread stored, or publishes a copy with
 * the new entry.
 */
using System;
using System.Collections.Generic;

namespace Newtonsoft.Json.Utilities
{
	internal class ThreadSafeStore<TKey, TValue>
	{
		private Dictionary<TKey, TValue> _store;
		private readonly Func<TKey, TValue> _creator;
		private readonly object _lock = new object();

		public ThreadSafeStore(Func<TKey, TValue> creator)
		{
			if (creator == null)
				throw new ArgumentNullException("creator");

			_creator = creator;
		}

		public TValue Get(TKey key)
		{
			if (_store == null)
				return AddValue(key);

			TValue value;
			if (!_store.TryGetValue(key, out value))
				return AddValue(key);

			return value;
		}

		private TValue AddValue(TKey key)
		{
			// The creator runs outside the lock, so concurrent misses on one key may each call it;
			// only the first stored result is kept.
			TValue value = _creator(key);

			lock (_lock)
			{
				if (_store == null)
				{
					_store = new Dictionary<TKey, TValue>();
					_store[key] = value;
				}
				else
				{
					// Another thread may have added the key meanwhile.
					TValue existing;
					if (_store.TryGetValue(key, out existing))
						return existing;

					// Copy on write so readers never see a dictionary being modified.
					Dictionary<TKey, TValue> newStore = new Dictionary<TKey, TValue>(_store);
					newStore[key] = value;
					_store = newStore;
				}

				return value;
			}
		}
	}
}
