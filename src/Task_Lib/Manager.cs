using System;
using LinqBridge;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Task_Lib {
  /// <summary>
  /// Dispatches registered tasks to the thread pool.
  /// </summary>
  public class Manager : IDisposable {
    /// <summary>
    /// With start false, nothing runs until Start is called.
    /// </summary>
    public Manager(bool start) {
      if (start)
        Start();
    }

    private readonly Work work = new Work();
    private volatile bool disposed;
    private volatile int running = 0;
    private readonly Stopwatch sw = new Stopwatch();

    public event Action<Manager, Task> Task_Exception;

    /// <summary>
    /// Milliseconds from the stopwatch. Stopping the time freezes Now.
    /// </summary>
    public Moment Now {
      get { return new Moment(sw.ElapsedMilliseconds); }
    }

    /// <summary>
    /// any_work is auto-reset, so each Set wakes the loop once. all_drained stays signalled until
    /// new tasks arrive.
    /// </summary>
    private readonly EventWaitHandle any_work = new AutoResetEvent(false);
    private readonly EventWaitHandle all_drained = new ManualResetEvent(true);
    private readonly List<Task> buffer = new List<Task>();
    private Thread thread;

    public void Dispose() {
      if (disposed)
        return;
      disposed = true;
      // Stop runs before any_work.Set, so the loop wakes, sees disposed, exits and closes both
      // handles; without a loop, they are closed here.
      Stop(true);
      any_work.Set();
      if (thread == null) {
        any_work.Close();
        all_drained.Close();
      }
    }

    #region Properties
    /// <summary>
    /// Gets a value indicating whether this instance is running.
    /// </summary>
    public bool Is_Running {
      get { return running == 1; }
    }
    
    /// <summary>
    /// Gets a value indicating whether this instance is disposed.
    /// </summary>
    public bool Is_Disposed {
      get { return disposed; }
    }
    
    public bool Time_Running { get { return sw.IsRunning; } }
    #endregion

    public bool Start_Time() {
      if (Time_Running)
        return false;
      else {
        sw.Start();
        return true;
      }
    }

    public bool Stop_Time() {
      if (!Time_Running)
        return false;
      else {
        sw.Stop();
        return true;
      }
    }

    public bool Start() {
      if (Is_Disposed)
        throw new ObjectDisposedException("Manager");

      if (Interlocked.Exchange(ref running, 1) == 1)
        return false;

      // The thread is created once and reused across Stop and Start.
      if (thread == null) {
        thread = new Thread(ThreadFunc);
        thread.Start();
      }
      sw.Start();
      // Registering only signals while running, so tasks added while stopped need this wake-up.
      if (buffer.Count > 0 || work.Count > 0)
        any_work.Set();
      return true;
    }

    public bool Stop(bool stop_time) {
      if (Interlocked.Exchange(ref running, 0) == 0)
        return false;
      // Clears a pending wake so the loop does not run again after Stop.
      any_work.Reset();
      if (stop_time)
        sw.Stop();
      return true;
    }
    public void Register_Task(Task task) {
      // Resetting before the add means a waiter cannot see "drained" once a task is in the buffer.
      lock (buffer) {
        all_drained.Reset();
        buffer.Add(task);
      }
      if (Is_Running)
        any_work.Set();
    }
    public void Register_Tasks(IEnumerable<Task> tasks) {
      lock (buffer) {
        all_drained.Reset();
        buffer.AddRange(tasks);
      }
      if (Is_Running)
        any_work.Set();
    }

    public void Wait_Until_Empty() {
      all_drained.WaitOne();
    }

    private void On_Task_Exception(Task task, Exception ex) {
      var h = Task_Exception;
      if (h != null)
        h(this, task);
    }

    [DebuggerStepThrough]
    private void ThreadFunc() {
      try {
        while (!disposed) {
          any_work.WaitOne();
          if (disposed) {
            break;
          }
          Task next;
          lock (buffer) {
            // The buffer is swapped out under the lock, so registering threads are blocked only
            // briefly.
            work.Add_Range(buffer);
            buffer.Clear();
          }
          // Each task is taken out of the store as it is handed to the pool, earliest expiry
          // first, so it is handed out once.
          while (work.Try_Get(out next)) {
            // A local copy gives each closure its own task.
            var task = next;
            ThreadPool.QueueUserWorkItem(_ => {
              try {
                task.Run_Or_Expire(Now);
              } catch (Exception ex) {
                // Exceptions go to Task_Exception instead of escaping on a thread pool thread.
                On_Task_Exception(task, ex);
              }
            });
          }
          // Drained only when nothing was registered meanwhile; such a task has woken the loop
          // again.
          lock (buffer)
            if (buffer.Count == 0)
              all_drained.Set();
        }
      } finally {
        any_work.Close();
        all_drained.Close();
      }
    }
  }
}
