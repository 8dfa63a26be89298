/*
 * Drives the task library end to end: a started Manager runs a plain task, a throwing task, an
 * already expired task and a sequential composite, then prints each one's final state. Afterwards
 * a Scheduler raises an Agendum 100 ms ahead while Main waits for it.
 */
using System;
using System.Threading;
using Task_Lib;

namespace Example {
  /// <summary>
  /// A Manager running a few tasks and a sequential composite, then an Agendum on a Scheduler.
  /// </summary>
  static class Program {
    static void Main() {
      // Passing true lets registered tasks run at once; the timing tests show that a Manager built
      // with false holds them until Start.
      using (var manager = new Manager(true)) {
        manager.Task_Exception += (sender, task) => Console.WriteLine("exception: {0}", task.Exception.Message);
        // As the task tests show for Abort, step 2 failing leaves step 3 unstarted and rolls back
        // step 2 and then step 1.
        var tasks = new[] {
          new Task(() => { Console.WriteLine("task 1 ran"); return true; }),
          new Task(() => { throw new InvalidOperationException("task 2 threw"); }),
          new Task(() => true, at => Console.WriteLine("task 3 expired at {0}", at), new Moment(-1)),
          Task.Make_Composite(new[] {
            new Task(() => { Console.WriteLine("step 1 ran"); return true; }, () => { Console.WriteLine("step 1 rolled back"); return true; }),
            new Task(() => { Console.WriteLine("step 2 failed"); return false; }, () => true),
            new Task(() => { Console.WriteLine("step 3 ran"); return true; }, () => true),
          }, Expiry_Options.None, Failure_Handling.Abort),
        };
        manager.Register_Tasks(tasks);
        manager.Wait_Until_Empty();
        Task.Wait_For_All(tasks);
        Thread.Sleep(100);
        foreach (var task in tasks)
          Console.WriteLine("{0}: {1}", task.Is_Composite ? "composite" : "task", task.State);
      }

      using (var scheduler = new Scheduler()) {
        var agendum = new Agendum(scheduler);
        var raised = new ManualResetEvent(false);
        agendum.Raised += _ => { Console.WriteLine("agendum raised after {0} ms", scheduler.Now); raised.Set(); };
        agendum.Schedule_After(100);
        // Blocking here keeps the scheduler from being disposed before the handler has run.
        raised.WaitOne();
      }
    }
  }
}
