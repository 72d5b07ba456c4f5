/*
 * Walks an IList<T> by index and yields null before the first MoveNext and after the end. Every
 * read of Current scans the list again with Skip/Take.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
	public class GenericEnumerator<T> : IEnumerator<T> where T : class
	{
		private IList<T> _conns;
		/// <summary>
		/// -1 means not started yet; MoveNext increments first, then compares with Count.
		/// </summary>
		private int _skipped = -1;

		public T Current
		{
			get
			{
				if (_skipped < 0)
				{
					return null;
				}

				return _conns.Skip(_skipped).Take(1).FirstOrDefault();
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return Current;
			}
		}

		public GenericEnumerator(IList<T> conns)
		{
			_conns = conns;
		}

		public void Dispose()
		{
			_conns = null;
			_skipped = -1;
		}

		public bool MoveNext()
		{
			_skipped++;

			return _skipped < _conns.Count;
		}

		public void Reset()
		{
			_skipped = -1;
		}
	}
}
