/*
 * Time-dependent checks on Manager, Scheduler, Agendum and Low_Prec_Timer, run on real threads and
 * clocks. Every wait is bounded by patience so that a stuck thread fails a test instead of hanging
 * the run. Returns puts a blocking wait on its own background thread for the same reason.
 * Assert_Runs_In_Time_Order and the two Assert_Raises_Once helpers are shared by the scheduler and
 * agendum tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Task_Lib.Tests {
  public class TimingTests {
    /// <summary>
    /// Upper bound, in milliseconds, for every wait in these tests.
    /// </summary>
    const int patience = 10000;

    [Fact]
    public void Manager_hands_each_registered_task_out_once_and_drains() {
      using (var manager = new Manager(true)) {
        var runs = new int[3];
        var reported = new ManualResetEvent(false);
        Task failing = null;
        manager.Task_Exception += (sender, task) => { failing = task; reported.Set(); };
        var ok = new Task(() => Interlocked.Increment(ref runs[0]) > 0);
        var throwing = new Task(() => { Interlocked.Increment(ref runs[1]); throw new InvalidOperationException(); });
        // Expiry -1 is already past, so the manager is expected to expire this task without
        // running it.
        var late = new Task(() => Interlocked.Increment(ref runs[2]) > 0, _ => { }, new Moment(-1));
        manager.Register_Task(ok);
        manager.Register_Tasks(new[] { throwing, late });
        Returns(manager.Wait_Until_Empty);
        Task.Wait_For_All(new[] { ok, throwing, late });
        Assert.True(reported.WaitOne(patience));
        Assert.Same(throwing, failing);
        Assert.True(late.Is_Expired);

        var again = new Task(() => Interlocked.Increment(ref runs[0]) > 0);
        // Registering after the queue has drained once must still get the task run.
        manager.Register_Task(again);
        Returns(manager.Wait_Until_Empty);
        again.Wait_Until_Done();
        // ok and again each count in runs[0], throwing counts once in runs[1] before it throws,
        // and late never runs, giving {2, 1, 0}.
        Assert.Equal(new[] { 2, 1, 0 }, runs);
      }
    }

    [Fact]
    public void Manager_runs_tasks_registered_while_stopped_only_after_start() {
      using (var manager = new Manager(false)) {
        var task = new Task(() => true);
        manager.Register_Task(task);
        // 100 ms pass with the manager stopped, yet the task must still be unstarted.
        Thread.Sleep(100);
        Assert.True(task.Is_Not_Started);
        Assert.True(manager.Start());
        Returns(manager.Wait_Until_Empty);
        task.Wait_Until_Done();
        Assert.True(task.Is_Successful);
        Assert.True(manager.Stop(true));
        var now = manager.Now;
        Thread.Sleep(30);
        // After Stop(true) the manager's clock is expected to stand still, so Now is unchanged 30
        // ms later.
        Assert.Equal(now, manager.Now);
      }
    }

    [Fact]
    public void Scheduler_runs_actions_in_time_order() {
      // The same ordering checks run first with a Stopwatch and then with a delegate returning
      // elapsed milliseconds as the clock.
      using (var scheduler = new Scheduler(new Stopwatch()))
        Assert_Runs_In_Time_Order(scheduler);
      var clock = Stopwatch.StartNew();
      using (var scheduler = new Scheduler(() => clock.ElapsedMilliseconds))
        Assert_Runs_In_Time_Order(scheduler);
    }

    [Fact]
    public void High_precision_scheduler_runs_on_the_multimedia_timer() {
      using (var scheduler = new Scheduler(true)) {
        Assert_Runs_In_Time_Order(scheduler);
        Assert_Raises_Once(new Agendum(scheduler));
      }
    }

    [Fact]
    public void Agendum_raises_once_when_its_time_comes() {
      using (var scheduler = new Scheduler())
        Assert_Raises_Once(new Agendum(scheduler));
    }

    [Fact]
    public void Suspended_agendum_waits_for_resume_and_cancelled_one_never_raises() {
      using (var scheduler = new Scheduler()) {
        var agendum = new Agendum(scheduler);
        var raised = 0;
        agendum.Raised += _ => Interlocked.Increment(ref raised);
        Assert.True(agendum.Schedule_After(200));
        Assert.True(agendum.Suspend());
        // Sleeps well past the 200 ms due time while suspended, so any raise here would make the
        // count nonzero.
        Thread.Sleep(400);
        Assert.True(agendum.IsSuspended);
        Assert.Equal(0, raised);
        Assert.True(agendum.Resume());
        // raised is shared by ref, so it must be exactly 1 after the resume.
        Assert_Raises_Once(agendum, ref raised);

        var cancelled = new Agendum(scheduler);
        cancelled.Raised += _ => Interlocked.Increment(ref raised);
        Assert.True(cancelled.Schedule_After(50));
        Assert.True(cancelled.Cancel());
        Thread.Sleep(200);
        Assert.True(cancelled.IsCancelled && cancelled.Ensure_Inactive(true));
        // The cancelled agendum shares the counter, so its staying at 1 shows the cancelled one
        // never raised.
        Assert.Equal(1, raised);
      }
    }

    [Fact]
    public void Low_Prec_Timer_calls_its_action_once_unless_stopped() {
      var fired = 0;
      var woken = new ManualResetEvent(false);
      using (var timer = new Low_Prec_Timer(() => { Interlocked.Increment(ref fired); woken.Set(); })) {
        timer.Set(30);
        Assert.True(woken.WaitOne(patience));
        Thread.Sleep(100);
        // Re-armed for 100 ms and stopped at once, so 200 ms later only the first firing has
        // counted.
        timer.Set(100);
        Assert.True(timer.Stop());
        Thread.Sleep(200);
        Assert.Equal(1, fired);
        Assert.False(timer.Is_Running);
      }
    }

    static void Assert_Runs_In_Time_Order(Scheduler scheduler) {
      var order = new List<int>();
      var done = new ManualResetEvent(false);
      var start = scheduler.Now;
      // Registered first but due last, so the order must come from the times rather than from
      // registration; order is locked because actions run off the test thread.
      scheduler.Schedule_After(120, () => { lock (order) order.Add(3); done.Set(); });
      // The first action outlasts the gap to the second, so the timer is re-armed for a time
      // already past.
      scheduler.Schedule_At(start + 40, () => { lock (order) order.Add(1); Thread.Sleep(60); });
      scheduler.Schedule_At(start + 80, () => { lock (order) order.Add(2); });
      Assert.True(done.WaitOne(patience));
      Assert.Equal(new[] { 1, 2, 3 }, order);
    }

    static void Assert_Raises_Once(Agendum agendum) {
      var raised = 0;
      agendum.Raised += _ => Interlocked.Increment(ref raised);
      Assert.True(agendum.Schedule_After(50));
      Assert.True(agendum.IsPending);
      Assert_Raises_Once(agendum, ref raised);
      // Once raised, the agendum refuses another schedule.
      Assert.False(agendum.Schedule_After(10));
    }

    static void Assert_Raises_Once(Agendum agendum, ref int raised) {
      var watch = Stopwatch.StartNew();
      // Polls every 10 ms until raised or until patience runs out; the extra 100 ms afterwards
      // gives a second raise time to show up in the count.
      while (!agendum.IsRaised && watch.ElapsedMilliseconds < patience)
        Thread.Sleep(10);
      Thread.Sleep(100);
      Assert.True(agendum.IsRaised);
      Assert.Equal(1, raised);
    }

    /// <summary>
    /// A wait that never returns fails the test instead of hanging the run.
    /// </summary>
    static void Returns(ThreadStart wait) {
      // A background thread, so a thread stuck in the wait does not keep the process alive after
      // the failed assertion.
      var thread = new Thread(wait) { IsBackground = true };
      thread.Start();
      Assert.True(thread.Join(patience), "the wait did not return");
    }
  }
}
