using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace AyaNovaMove.UI
{
	/// <summary>
	/// One worker thread that everything talking to the old AyaNova code runs on,
	/// one piece of work at a time, in the order it was handed in.
	/// </summary>
	sealed class EngineThread
	{
		readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
		public bool Busy { get; private set; }

		EngineThread()
		{
			// Runs until the collection is completed, which never happens here; as a background
			// thread it doesn't keep the program open.
			var t = new Thread(() => { foreach (var a in _work.GetConsumingEnumerable()) a(); });
			t.IsBackground = true;
			t.Name = "AyaNova move engine";
			// STA is set before Start, as it must be; the old AyaNova code is run on this
			// single-apartment thread.
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
		}

		/// <summary>The one of these the program has.</summary>
		public static readonly EngineThread Instance = new EngineThread();

		/// <summary>Work happening on the engine thread; any exception is the result.</summary>
		public Task<T> Run<T>(Func<T> f)
		{
			// Continuations run asynchronously so an awaiting caller is never resumed on the
			// engine thread and can't hold up the next piece of work.
			var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			_work.Add(() => { Busy = true; try { done.SetResult(f()); } catch (Exception ex) { done.SetException(ex); } finally { Busy = false; } });
			return done.Task;
		}

		public Task Run(Action a) { return Run(() => { a(); return true; }); }

		/// <summary>For during close: runs the work and waits for it up to the given time.</summary>
		public void RunAndWait(Action a, int timeoutMs)
		{
			// Gives up waiting after the timeout without stopping the work; a failure in it is
			// swallowed.
			try { Run(a).Wait(timeoutMs); } catch (AggregateException) { }
		}
	}
}
