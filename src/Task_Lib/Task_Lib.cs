using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using Selveren.Service;

namespace Task_Lib {
	/// <summary>
	/// Policies for handling rolling back tasks
	/// </summary>
	public enum Failure_Handling {
		/// <summary>
		/// Don't try any more, give up at once
		/// </summary>
		Abort,
		/// <summary>
		/// Keep trying until it works
		/// </summary>
		Retry,
		/// <summary>
		/// Try them and when one fails, move on to the next one
		/// </summary>
		Ignore,
	}

	/// <summary>
	/// When a composite task expires, which subtasks do we expire.
	/// </summary>
	[Flags]
	public enum Expiry_Options {
		/// <summary>
		/// Don't expire any subtasks
		/// </summary>
		None        = 0,
		/// <summary>
		/// Only expire those subtasks that are ready to expire
		/// </summary>
		Only_Expired= 1 << 0,
		/// <summary>
		/// Expire all tasks
		/// </summary>
		All         = 1 << 1,
		/// <summary>
		/// Expire tasks in order of earliest expiry first
		/// </summary>
		By_Expiry   = Only_Expired | All,
		/// <summary>
		/// Expire tasks in the order that they were added
		/// </summary>
		By_Order    = 1 << 2,
	}

	/// <summary>
	/// How a task can be run.
	/// </summary>
	public enum Task_State {
		/// <summary>
		/// Task has not run
		/// </summary>
		Not_Started,
		/// <summary>
		/// Task is running
		/// </summary>
		Running,
		/// <summary>
		/// Task has expired
		/// </summary>
		Expiring,
		/// <summary>
		/// Task has failed, so it is rolling back
		/// </summary>
		Rolling_Back,
		/// <summary>
		/// Task ran successfully
		/// </summary>
		Ran_OK,
		/// <summary>
		/// Task was cancelled because it wasn't run in time
		/// </summary>
		Expired,
		/// <summary>
		/// Task failed but successfully rolled back
		/// </summary>
		Failed_Rolled_Back,
		/// <summary>
		/// Task failed and rolled back unsuccessfully
		/// </summary>
		Rollback_Failed,
		/// <summary>
		/// Task raised an exception when running
		/// </summary>
		Exception,
		/// <summary>
		/// Task was cancelled and is unable to run
		/// </summary>
		Cancelled
	}

	/// <summary>
	/// A schedules for storing a set of (Moment, Task list) pairs such
	///  that the Moments are 'Ready's simultaneously per a particular instance of time.
	/// </summary>
	public class Work {
		/// <summary>
		/// Create an empty schedule
		/// </summary>
		public Work() { }

		/// <summary>
		/// Objec that we're using for locking all accesses (other than 'Count').
		/// </summary>
		public object SyncRoot { get { return tasks; } }

		/// <summary>
		/// Add some task
		/// </summary>
		/// <param name="task">Task to store</param>
		public void Add(Task task) {
			// Keeps the rule that every stored list is non-empty and that count equals the total
			// number of tasks across all lists; Try_Get and Get_First_Time depend on both.
			Moment moment = task.Expiry;
			List<Task> existing;
			// None of the methods of this class lock; callers hold SyncRoot around each access,
			// Count being the exception.
			if (!tasks.TryGetValue(task.Expiry, out existing))
				tasks[moment] = existing = new List<Task>();
			existing.Add(task);
			count++;
		}

		/// <summary>
		/// Add some tasks in to the particular instances
		/// </summary>
		/// <param name="tasks">Tasks to add</param>
		public void Add_Range(List<Task> tasks) {
			// Tasks are added one at a time, so a task already in the store is stored again and
			// counted twice.
			foreach (Task task in tasks)
				Add(task);
		}

		/// <summary>
		/// Retrieve all the tasks in the store.
		/// </summary>
		/// <param name="tasks">Tasks that matched</param>
		/// <returns>Whether there were any tasks to retrieve</returns>
		public bool All(out IEnumerable<Task> tasks) {
			tasks = null;
			if (count == 0)
				return false;

			// The sequence is lazy, so it reflects the store when it is enumerated, not when this
			// call returns.
			tasks = this.tasks.SelectMany(kvp => kvp.Value);
			return true;
		}

		/// <summary>
		/// The number of tasks stored.
		/// </summary>
		public int Count { get { return count; } }

		/// <summary>
		/// Find tasks stored at a particular time
		/// </summary>
		/// <param name="m">Instant to retrieve</param>
		/// <param name="matches">Outlist parameter to list tasks found</param>
		/// <param name="remove">Whether to remove those tasks from the store</param>
		/// <returns>Whether any tasks at that instant were found.</returns>
		public bool At_Moment(Moment m, out List<Task> matches, bool remove) {
			matches = null;
			List<Task> existing;
			if (!tasks.TryGetValue(m, out existing))
				return false;
			// A copy is returned, so the caller's list stays valid after the slot is removed.
			matches = new List<Task>(existing);
			if (remove) {
				count -= existing.Count;
				tasks.Remove(m);
			}
			return true;
		}

		/// <summary>
		/// Find tasks stored at a particular time that pass a certain filter
		/// </summary>
		/// <param name="m">Instant to retrieve</param>
		/// <param name="filter">Filter to pass</param>
		/// <param name="matches">List of matches</param>
		/// <param name="remove">Whether to remove them from the store</param>
		/// <returns>Whether tasks at that instant exist</returns>
		public bool At_Moment(Moment m, Func<Task, bool> filter, out List<Task> matches, bool remove) {
			matches = null;
			List<Task> existing;
			if (!tasks.TryGetValue(m, out existing))
				return false;

			matches = new List<Task>();
			int i;
			// Removing steps i back one so the element shifted into slot i is still examined.
			for (i = 0; i < existing.Count; ++i) {
				var task = existing[i];
				if (!filter(task))
					continue;
				matches.Add(task);
				if (remove) {
					existing.RemoveAt(i);
					--i;
					count--;
				}
			}
			// After the loop, i equals the number of tasks left at this moment, so zero means all
			// were removed and the empty slot is dropped.
			if (remove && i == 0)
				tasks.Remove(m);

			return true;
		}


		/// <summary>
		/// Try to get the earliest unrun task
		/// </summary>
		/// <param name="task">Task to run</param>
		/// <returns>Whether there are any unrun tasks</returns>
		public bool Try_Get(out Task task) {
			// This overload always removes the task it returns.
			return Try_Get(out task, _ => true);
		}

		/// <summary>
		/// Try to get the earliest unrun task, possibly removing it from the store
		/// </summary>
		/// <param name="task">Task to run</param>
		/// <param name="remove">Whether to remove it from the store</param>
		/// <returns>Whether there are any unrun tasks</returns>
		public bool Try_Get(out Task task, bool remove) {
			return Try_Get(out task, _ => remove);
		}

		/// <summary>
		/// Try to get the earliest unrun task, possibly removing it from the store
		/// </summary>
		/// <param name="task">Task to run</param>
		/// <param name="remove">Whether to remove it from the store</param>
		/// <returns>Whether there are any unrun tasks</returns>
		public bool Try_Get(out Task task, Func<Task, bool> remove) {
			task = null;
			if (tasks.Count == 0)
				return false;

			// Keys are sorted, so index 0 is the earliest moment, and its list is never empty.
			var moment = tasks.Keys[0]; var list = tasks[moment]; task = list[0];
			if (remove(task)) {
                // An emptied list is dropped so that Keys[0] never points to an empty list.
                list.RemoveAt(0); if (list.Count == 0) tasks.Remove(moment);
				--count;
			}
			return true;
		}

		/// <summary>
		/// Get the earliest instant when a task is stored in the store
		/// </summary>
		/// <returns></returns>
		public Moment? Get_First_Time() {
			// Returns null exactly when the store holds no tasks.
			if (count == 0)
				return null;

			return tasks.Keys[0];
		}

		private readonly SortedList<Moment, List<Task>> tasks = new SortedList<Moment, List<Task>>(10);
		private int count = 0;
	}

	internal interface ITimer : IDisposable {
		void Set(long delay);
		bool Is_Running { get; }
		bool Stop();
	}

	public class Scheduler : IDisposable {
		public Scheduler() : this(false) { }
		public Scheduler(bool hi_prec) : this(hi_prec, new Stopwatch()) { }
		public Scheduler(Stopwatch sw) : this(false, sw) { }
		/// <summary>
		/// The stopwatch is started here and kept so Dispose can stop it; with the Func&lt;long&gt;
		/// constructors there is nothing to stop.
		/// </summary>
		public Scheduler(bool hi_prec, Stopwatch sw) : this(hi_prec, Get_Stopwatch(sw)) { this.sw = sw; }
		public Scheduler(Func<long> now) : this(false, now) { }
		public Scheduler(bool hi_prec, Func<long> now) {
			if (now == null)
				throw new ArgumentNullException("now", "now is null.");
			this.hi_prec = hi_prec;
			// Both timers call back into Timer_Woken.
			this.timer = !hi_prec ? new Low_Prec_Timer(Timer_Woken) : new Hi_Prec_Timer(Timer_Woken);
			this.now = now;
		}
		private readonly bool hi_prec;
		private readonly Stopwatch sw;
		private readonly ITimer timer;
		private readonly Func<long> now;

		static private Func<long> Get_Stopwatch(Stopwatch sw) {
			sw.Start();
			return () => sw.ElapsedMilliseconds;
		}

		/// <summary>
		/// Clear up our timer and stop the stopwatch (if we own it)
		/// </summary>
		public void Dispose() {
			timer.Dispose();
			if (sw!= null)
				sw.Stop();
		}

		/// <summary>
		/// Clean up a disposable object, ignoring nulls.
		/// </summary>
		static private void Try_Dispose(IDisposable obj) {
			if (obj != null)
				obj.Dispose();
		}


		/// <summary>
		/// The current time according to our internal clock
		/// </summary>
		public long Now { get { return now(); } }

		readonly SortedList<long, List<Action>> acts = new SortedList<long, List<Action>>();
		/// <summary>
		/// Schedule a thread to wake up at a particular time.
		/// </summary>
		/// <param name="when">Wakeup time</param>
		/// <param name="act">Act to carry out upon waking.</param>
		public void Schedule_At(long when, Action act) {
			if (act == null)
				throw new ArgumentNullException("act", "act is null.");
			long? first;
			lock (acts) {
				// The earliest time is read before adding, so the timer is only re-armed when the
				// new time comes before every time already pending.
				first = First_Key;
				List<Action> curr;
				if (!acts.TryGetValue(when, out curr))
					acts[when] = curr = new List<Action>(1);
				curr.Add(act);
			}
			if (first == null || when < first) {
				// Times already in the past are clamped to zero: with now at 1000 and when at 900,
				// the delay is 0.
				var delta = Math.Max(0, when - now());
				timer.Set(delta);
			}
		}

		/// <summary>
		/// Schedule a thread to wake up at a particular relative time
		/// </summary>
		/// <param name="delay">Time delay before running</param>
		/// <param name="act">Act to carry out upon waking.</param>
		public void Schedule_After(long delay, Action act) {
			// With now at 5000 and a delay of 250, the act is scheduled at 5250.
			Schedule_At(now() + delay, act);
		}

		/// <summary>
		/// Read under the lock, which Schedule_At already holds, since the timer reads it too.
		/// </summary>
		long? First_Key { get { lock (acts) { if (acts.Keys.Count > 0) return acts.Keys[0]; else return null; } } }

		void Timer_Woken() {
			var real_now = now();
			var first = First_Key;
			if (first == null)
				throw new ApplicationException("Should not happen");
			// A wake-up more than 1 ms early only re-arms the timer for the remaining time.
			if (first.Value - real_now > 1) {
				timer.Set(Math.Max(0, first.Value - now()));
			} else {
				var fired_times = new List<long>();
				var fired_acts = new List<List<Action>>();
				lock (acts) {
					// Keys are sorted, so the scan stops at the first time still in the future;
					// all times up to and including now fire together.
					foreach (var kv in acts) {
						if (kv.Key > real_now)
							break;
						fired_acts.Add(kv.Value);
						fired_times.Add(kv.Key);
					}
					// Removal waits until after the scan because a SortedList cannot be changed
					// while it is enumerated.
					foreach(var t in fired_times)
						acts.Remove(t);
				}
				// Actions run outside the lock, so a slow action does not block Schedule_At on
				// other threads.
				foreach (var al in fired_acts) {
					foreach (var a in al)
						a();
				}
				// The earliest time is read again after the actions ran, since they may have
				// scheduled more.
				first = First_Key;
				if (first != null) {
					// Clamped like Schedule_At: a time passed meanwhile must not disarm the timer.
					var delta = Math.Max(0, first.Value - now());
					try {
						timer.Set(delta);
					} catch (ArgumentOutOfRangeException) {
						Console.WriteLine("ARGEX: {0}", delta);
					}
				}
			}
		}
	}

	public class Task {
		/// <summary>
		/// Constructor a task with some work, to be done soonest
		/// </summary>
		/// <param name="work">Work to do</param>
		public Task(Func<bool> work)
			: this(work,    () => false, _ => { }, Moment.Infinity) { }

		/// <summary>
		/// Constructor a task with some work, to be done soonest
		/// </summary>
		/// <param name="work">Work to do</param>
		/// <param name="expired">Action to take upon expiry</param>
		/// <param name="expiry">Moment to expire</param>
		public Task(Func<bool> work, Action<Moment> expired, Moment expiry)
			: this(work, () => false, expired, expiry) { }

		/// <summary>
		/// Constructor a task with some work, to be done soonest
		/// </summary>
		/// <param name="work">Work to do</param>
		/// <param name="rollback">Work to take upon failure</param>
		public Task(Func<bool> work, Func<bool> rollback)
			: this(work, rollback, _ => { }, default(Moment)) { }

		public Task(Func<bool> work, Func<bool> rollback, Action<Moment> expired, Moment expiry)
			: this(work, rollback, expired, expiry, false) { }

		/// <summary>
		/// Make task that wraps around others, running them in succession,
		///  to be failed if others fail
		/// </summary>
		/// <param name="tasks">Sub tasks to work on</param>
		/// <param name="expiry_options">What to do when task expires</param>
		/// <param name="rollback_handling">Action to take when unwinding</param>
		/// <returns>Root task</returns>
		static public Task Make_Composite(IEnumerable<Task> tasks, Expiry_Options expiry_options, Failure_Handling rollback_handling) {
			var ran = new Stack<Task>();
			// The composite expires when its earliest subtask does, never later than Infinity.
			var expiry = Moment.Min(Moment.Infinity, tasks.Select(task => task.Expiry));
			// Subtasks run in enumeration order and the first failure stops the rest.
			Func<bool> work = () => {
				foreach (var task in tasks) {
					// Pushed before running; the subtask that failed has rolled itself back, so
					// unwinding passes it by.
					ran.Push(task);
					if (!task.Run() || !task.Is_Successful)
						return false;
				}
				return true;
			};
			Func<bool> unwind = () => {
				while (ran.Count > 0) {
					// Unwinds in reverse order of running; Abort stops at the first failed
					// rollback, Ignore moves on to the next, and Retry has already retried it.
					if (!ran.Pop().Roll_Back(rollback_handling)) {
						if (rollback_handling == Failure_Handling.Abort)
							return false;
					}
				}
				return true;
			};
			var expiring = Make_Composite_Expiry(tasks, expiry_options);
			return new Task(work, unwind, expiring, expiry, true);
		}


		/// <summary>
		/// Make task that wraps around others, running them all at the same time
		/// </summary>
		/// <param name="tasks">Sub tasks to work on</param>
		/// <param name="expiry_options">What to do when task expires</param>
		/// <param name="rollback_handling">Action to take when unwinding</param>
		/// <returns>Root task</returns>
		static public Task Make_Async_Composite(IEnumerable<Task> tasks, Expiry_Options expiry_options, Failure_Handling rollback_handling) {
			var expiry = Moment.Min(Moment.Infinity, tasks.Select(task => task.Expiry));
			// The tasks sequence is enumerated several times, so it has to yield the same tasks
			// each time.
			Func<bool> work = () => {
				var exceptions = new List<Exception>();
				foreach (var task in tasks) {
					var close = task;
					ThreadPool.QueueUserWorkItem(_ => {
						try {
							close.Run();
						} catch (Exception) {
							// The subtask keeps its exception, gathered below: it counts as done
							// before this catch runs.
						}
					});
				}
				// Blocks until every subtask has finished before exceptions or results are
				// examined.
				Task.Wait_For_All(tasks);
				foreach (var task in tasks) {
					if (task.Has_Exception)
						exceptions.Add(task.Exception);
				}
				if (exceptions.Count > 0)
					throw new AggregateException(exceptions);
				// Success only when every subtask ran OK; an expired, cancelled or rolled-back
				// subtask fails the whole.
				foreach (var task in tasks) {
					if (!task.Is_Successful)
						return false;
				}
				return true;
			};
			Func<bool> unwind = () => {
				// Rolls back in reverse of the enumeration order, since no running order exists
				// when subtasks run in parallel.
				foreach (var task in tasks.Reverse()) {
					if (!task.Roll_Back(rollback_handling)) {
						if (rollback_handling == Failure_Handling.Abort)
							return false;
					}
				}
				return true;
			};
			var expiring = Make_Composite_Expiry(tasks, expiry_options);
			return new Task(work, unwind, expiring, expiry, true);
		}

		/// <summary>
		/// All and By_Order expire every subtask in the order given, Only_Expired those whose expiry
		/// is before the moment, and By_Expiry (both bits) every subtask, earliest expiry first.
		/// </summary>
		static Action<Moment> Make_Composite_Expiry(IEnumerable<Task> tasks, Expiry_Options expiry_options) {
			var chosen = (expiry_options & Expiry_Options.By_Expiry) == Expiry_Options.By_Expiry ? tasks.OrderBy(task => task.Expiry) : tasks;
			var every = (expiry_options & (Expiry_Options.All | Expiry_Options.By_Order)) != 0;
			return m => {
				foreach (var task in chosen) {
					if (every || (expiry_options & Expiry_Options.Only_Expired) != 0 && task.Expiry < m)
						task.Expire(m);
				}
			};
		}

		public Task Copy(Moment new_expiry) {
			// The copy shares the delegates but starts again in NOT_STARTED with the new expiry.
			return new Task(work, rollback, expired, new_expiry, is_composite);
		}


		public event EventHandler Finished;

		/// <summary>
		/// When a task expires
		/// </summary>
		public Moment Expiry { get { return expiry; } }

		bool Expire(Moment now) {
			// Only one of Run, Expire and Cancel can move the task out of NOT_STARTED; every later
			// call returns false.
			if (Interlocked.CompareExchange(ref state, EXPIRING, NOT_STARTED) != NOT_STARTED)
				return false;

			try {
				expired(now);
				state = EXPIRED;
			} catch (Exception e) {
				// Keeps the state the task was in when the exception was raised, then rethrows to
				// the caller.
				state_before_exception = state;
				state = EXCEPTION;
				Exception = e;
				throw;
			} finally {
				if (handle.Fresh)
					handle.Value.Set();
				// Finished is raised whether expiry succeeded or threw.
				OnFinished();
			}

			return true;
		}

		private bool Run() { return Run(false); }
		private bool Run(bool failed) {
			// A task runs at most once; a second call, or a call after expiry or cancelling,
			// returns false without doing anything.
			if (Interlocked.CompareExchange(ref state, RUNNING, NOT_STARTED) != NOT_STARTED)
				return false;
			try {
				// make decision of whether to succeed or fail
				if (!failed && work()) {
					state = RAN_OK;
				} else {
					// Set before rollback runs, so Is_Busy reports true for the whole rollback.
					state = ROLLING_BACK;
					state = (rollback() ? FAILED_ROLLED_BACK : ROLLBACK_FAILED);
				}
			} catch (Exception e) {
				// Exception is set first, so whoever sees the state EXCEPTION finds it.
				Exception = e;
				state_before_exception = state;
				state = EXCEPTION;
				throw;
			} finally {
				if (handle.Fresh)
					handle.Value.Set();
				OnFinished();
			}
			return true;
		}

		/// <summary>
		/// Unwinds a subtask: one that ran OK is rolled back, Retry calling its rollback until it
		/// returns true; one not started only runs its rollback. False when the rollback failed.
		/// </summary>
		private bool Roll_Back(Failure_Handling rollback_handling) {
			if (Interlocked.CompareExchange(ref state, ROLLING_BACK, RAN_OK) != RAN_OK)
				return !Run(true) || state != ROLLBACK_FAILED;
			bool ok;
			while (!(ok = rollback()) && rollback_handling == Failure_Handling.Retry) { }
			state = ok ? FAILED_ROLLED_BACK : ROLLBACK_FAILED;
			return ok;
		}

		protected virtual void OnFinished() {
			var ev = Finished;
			if(ev != null)
				ev(this, EventArgs.Empty);
		}

		/// <summary>
		/// Run or expire
		/// </summary>
		/// <param name="now">Current time</param>
		/// <returns>Whether it is running</returns>
		public bool Run_Or_Expire(Moment now) {
			// A task runs when now equals its expiry; it expires only when now is strictly later.
			return now > expiry ? Expire(now) : Run();
		}

		/// <summary>
		/// Cancel a task, as long as it hasn't already 
		/// </summary>
		/// <returns></returns>
		public bool Cancel() {
			// Cancelling only succeeds from NOT_STARTED, so a running or finished task is left as
			// it is.
			if (Interlocked.CompareExchange(ref state, CANCELLED, NOT_STARTED) != NOT_STARTED)
				return false;
			// Like Run and Expire, it wakes the waiters and raises Finished.
			if (handle.Fresh)
				handle.Value.Set();
			OnFinished();
			return true;
		}


		/// <summary>
		/// Task has not run
		/// </summary>
		public bool Is_Not_Started { get { return state == NOT_STARTED; } }
		/// <summary>
		/// Task has expired
		/// </summary>
		public bool Is_Expired { get { return state == EXPIRED; } }
		/// <summary>
		/// Task is running
		/// </summary>
		public bool Is_Running { get { return state == RUNNING; } }
		/// <summary>
		/// Task is done
		/// </summary>
		public bool Is_Done { get { return state >= RAN_OK; } }
		/// <summary>
		/// Task has not been finished or expired
		/// </summary>
		public bool Is_Runnable { get { return state == NOT_STARTED; } }
		/// <summary>
		/// Task is rolling back/expiring
		/// </summary>
		public bool Is_Busy { get { return state == RUNNING || state == EXPIRING || state == ROLLING_BACK; } }
		/// <summary>
		/// Task has been cancelled
		/// </summary>
		public bool Is_Cancelled { get { return state == CANCELLED; } }
		/// <summary>
		/// Task has run
		/// </summary>
		public bool Is_Successful { get { return state == RAN_OK; } }
		/// <summary>
		/// Task has failed
		/// </summary>
		public bool Is_Failed { get { return state >= FAILED_ROLLED_BACK; } }
		/// <summary>
		/// Task has failed and subsequently rolled back successfully
		/// </summary>
		public bool Is_Rolled_Back { get { return state == FAILED_ROLLED_BACK; } }
		/// <summary>
		/// Task has raised an exception
		/// </summary>
		public bool Has_Exception { get { return state == EXCEPTION; } }
		/// <summary>
		/// Exception that is purportedly is raised
		/// </summary>
		public Exception Exception { get; private set; }

		/// <summary>
		/// Whether the task is composed of subtasks
		/// </summary>
		public bool Is_Composite { get { return is_composite; } }

		/// <summary>
		/// Current state of the task.
		/// </summary>
		public Task_State State { get { return (Task_State)state; } }

		/// <summary>
		/// The state that we think it's in (when we're throwing an exception)
		/// </summary>
		public Task_State State_Before_Exception { get { return (Task_State)state_before_exception; } }

		/// <summary>
		/// Wait for all of these tasks to complete.
		/// </summary>
		/// <param name="tasks">Tasks to block on</param>
		static public void Wait_For_All(IEnumerable<Task> tasks) {
			foreach (var task in tasks)
				task.Wait_Until_Done();
		}

		/// <summary>
		/// Wait until one of the tasks is done
		/// </summary>
		/// <param name="tasks">Tasks to block on</param>
		static public void Wait_For_Any(IEnumerable<Task> tasks) {
			// Fast out.
			foreach (var task in tasks) {
				if (task.Is_Done)
					return;
			}
			// One handle per task; WaitHandle.WaitAny accepts at most 64 handles.
			var handles = tasks.Select(task => task.handle.Value).ToArray();
			if (WaitHandle.WaitAny(handles, 0) != WaitHandle.WaitTimeout)
				return;

			// Theres a hiatus
			foreach (var task in tasks) {
				if (task.Is_Done)
					return;
			}
			WaitHandle.WaitAny(handles);
		}

		/// <summary>
		/// Wait until the task is done
		/// </summary>
		public void Wait_Until_Done() {
			// Fast out.
			if (Is_Done) return;

			// If it's not done after (this) zero-millisecond wake up, then we'll have to block
			if (handle.Value.WaitOne(0))
				return;
 
			// There's a small hiatus before blocking... maybe we've already done it.
			if (Is_Done) return;

			// Ok, block.
			handle.Value.WaitOne();
		}

		/// <summary>
		/// These match the Task_State order, since State casts them directly; finished states start
		/// at RAN_OK, which Is_Done and Is_Failed compare against.
		/// </summary>
		private const int NOT_STARTED       = 0;
		private const int RUNNING           = 1;
		private const int EXPIRING          = 2;
		private const int ROLLING_BACK      = 3;
		private const int RAN_OK            = 4;
		private const int EXPIRED           = 5;
		private const int FAILED_ROLLED_BACK= 6;
		private const int ROLLBACK_FAILED   = 7;
		private const int EXCEPTION         = 8;
		private const int CANCELLED         = 9;

		private readonly Selveren.Service.Lazy<EventWaitHandle> handle = new Selveren.Service.Lazy<EventWaitHandle>(() => new ManualResetEvent(false));
		private readonly bool is_composite;
		private readonly Func<bool> work;
		private readonly Func<bool> rollback;
		private readonly Action<Moment> expired;
		private readonly Moment expiry;
		/// <summary>
		/// Volatile, so the state properties read the latest value without locking.
		/// </summary>
		private volatile int state;
		private volatile int state_before_exception;


		private Task(Func<bool> work, Func<bool> rollback, Action<Moment> expired, Moment expiry, bool is_composite) {
			if (work == null)
				throw new ArgumentNullException("work", "work is null.");
			if (rollback == null)
				throw new ArgumentNullException("rollback", "rollback is null.");
			if (expired == null)
				throw new ArgumentNullException("expired", "expired is null.");
			this.work = work;
			this.rollback = rollback;
			this.expired = expired;
			this.expiry = expiry;
			this.is_composite = is_composite;
		}
	}
}
