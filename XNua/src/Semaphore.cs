/*
 * A counting semaphore built from a lock and an AutoResetEvent; the count starts at its maximum
 * and never exceeds it.
 */
namespace XNua
{
	using System;
	using System.Threading;

	public class Semaphore
	{
		public Semaphore(int count)
		{
			if (count <= 0)
			{
				throw new ArgumentOutOfRangeException("count", "Must be greater zero");
			}
			_syncobj = new Object();
			_rescount = _count = count;
			autoResetEvent = new AutoResetEvent(false);
		}

		/// <summary>
		/// The lock is released while waiting for a Release signal, then taken back so the count is
		/// checked again before it is decremented.
		/// </summary>
		public void Acquire()
		{
			lock (_syncobj)
			{
				while (_count == 0)
				{
					System.Threading.Monitor.Exit(_syncobj);
					autoResetEvent.WaitOne();
					System.Threading.Monitor.Enter(_syncobj);
				}
				_count--;
				// One Set may stand for several releases: a slot still free wakes the next waiter.
				if (_count > 0)
					autoResetEvent.Set();
			}
		}

		/// <summary>
		/// Releasing when the count is already at its starting value throws instead of raising the
		/// limit.
		/// </summary>
		public void Release()
		{
			lock (_syncobj)
			{
				if (_count == _rescount)
				{
					throw new ApplicationException("Exceeds Semaphore limit");
				}
				_count++;
				autoResetEvent.Set();
			}
		}

		private int _rescount;
		private int _count;
		private Object _syncobj;
		private AutoResetEvent autoResetEvent;
	}
}
