/*
 * Checks the Task type directly, with no Manager involved. Single tasks run at most once, roll
 * back on failure, expire past their expiry, keep a thrown exception and can be cancelled. Other
 * tests cover blocking waits, sequential and parallel composites under each Failure_Handling and
 * Expiry_Options value, and Copy. Step builds the subtasks, writing each run, rollback and expiry
 * to a shared log whose order the tests compare.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Task_Lib.Tests {
  public class TaskTests {
    /// <summary>
    /// The "now" passed to Run_Or_Expire; Step tasks keep default(Moment) as expiry, which the
    /// value tests show equals Moment.Infinity, so zero never lies past it.
    /// </summary>
    static readonly Moment zero = new Moment(0);

    [Fact]
    public void Task_runs_once_rolls_back_expires_keeps_exception_and_cancels() {
      int runs = 0, finished = 0;
      // ++runs > 0 both counts calls and returns true, so the work succeeds.
      var ok = new Task(() => ++runs > 0);
      ok.Finished += (sender, e) => finished++;
      Assert.True(ok.Run_Or_Expire(zero));
      // A second call returns false and neither reruns the work nor raises Finished again, so runs
      // and finished stay at 1.
      Assert.False(ok.Run_Or_Expire(zero));
      Assert.Equal(1, runs);
      Assert.Equal(1, finished);
      Assert.Equal(Task_State.Ran_OK, ok.State);

      // The work returns false without counting, so runs going from 1 to 2 shows the rollback ran
      // once.
      var failed = new Task(() => false, () => ++runs > 0);
      failed.Run_Or_Expire(zero);
      Assert.Equal(2, runs);
      Assert.True(failed.Is_Rolled_Back && failed.Is_Failed);

      Moment? expired_at = null;
      var late = new Task(() => ++runs > 0, m => expired_at = m, new Moment(10));
      // Now 11 is past expiry 10: the call returns true, the work is skipped (runs stays 2) and
      // the expiry callback receives 11.
      Assert.True(late.Run_Or_Expire(new Moment(11)));
      Assert.Equal(2, runs);
      Assert.Equal(new Moment(11), expired_at);
      Assert.True(late.Is_Expired);

      var boom = new InvalidOperationException();
      var throwing = new Task(() => { throw boom; });
      // The work's own exception instance is rethrown and also kept on the task, along with the
      // state the task was in when it threw.
      Assert.Same(boom, Assert.Throws<InvalidOperationException>(() => throwing.Run_Or_Expire(zero)));
      Assert.Same(boom, throwing.Exception);
      Assert.True(throwing.Has_Exception);
      Assert.Equal(Task_State.Running, throwing.State_Before_Exception);

      var cancelled = new Task(() => ++runs > 0);
      Assert.True(cancelled.Cancel());
      // Cancelled before any run, the task refuses to run and its work is never called.
      Assert.False(cancelled.Run_Or_Expire(zero));
      Assert.True(cancelled.Is_Cancelled);
      Assert.Equal(2, runs);
    }

    [Fact]
    public void Waits_block_until_tasks_are_done() {
      var gate = new ManualResetEvent(false);
      // slow holds its pool thread until the gate is set, so only fast can be done when
      // Wait_For_Any returns.
      Task slow = new Task(() => gate.WaitOne()), fast = new Task(() => true);
      ThreadPool.QueueUserWorkItem(_ => slow.Run_Or_Expire(zero));
      ThreadPool.QueueUserWorkItem(_ => fast.Run_Or_Expire(zero));
      Task.Wait_For_Any(new[] { slow, fast });
      Assert.True(fast.Is_Done);
      Assert.False(slow.Is_Done);
      // Opens the gate 50 ms later from another thread, so Wait_Until_Done must truly block first.
      ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(50); gate.Set(); });
      slow.Wait_Until_Done();
      Assert.True(slow.Is_Successful);
      Task.Wait_For_All(new[] { slow, fast });

      var cancelled = new Task(() => true);
      // This waiter blocks on a task nobody runs; only Cancel can release it, and the 10 s bound
      // on Join fails the test instead of hanging.
      var waiter = new Thread(cancelled.Wait_Until_Done) { IsBackground = true };
      waiter.Start();
      Thread.Sleep(50);
      Assert.True(cancelled.Cancel());
      Assert.True(waiter.Join(10000), "a wait on a cancelled task did not return");
    }

    [Fact]
    public void Sequential_composite_runs_subtasks_in_order() {
      var log = new List<string>();
      var composite = Task.Make_Composite(new[] { Step(log, "a"), Step(log, "b") }, Expiry_Options.None, Failure_Handling.Abort);
      composite.Run_Or_Expire(zero);
      Assert.Equal(new[] { "a", "b" }, log);
      Assert.True(composite.Is_Successful && composite.Is_Composite);
    }

    [Fact]
    public void Sequential_composite_stops_at_the_first_failure_and_unwinds_in_reverse() {
      var log = new List<string>();
      var tasks = new[] { Step(log, "a"), Step(log, "b"), Step(log, "c", false), Step(log, "d") };
      var composite = Task.Make_Composite(tasks, Expiry_Options.None, Failure_Handling.Abort);
      composite.Run_Or_Expire(zero);
      // Trace: a and b succeed, c fails, rollback goes back through c, b and a, and d is never
      // started.
      Assert.Equal(new[] { "a", "b", "c", "-c", "-b", "-a" }, log);
      Assert.Equal(Task_State.Failed_Rolled_Back, composite.State);
      Assert.True(tasks[0].Is_Rolled_Back && tasks[1].Is_Rolled_Back && tasks[2].Is_Rolled_Back);
      Assert.True(tasks[3].Is_Not_Started);
    }

    [Fact]
    public void Failure_handling_decides_how_unwinding_goes_on_after_a_failed_rollback() {
      var log = new List<string>();
      // Under Abort, b's rollback fails and unwinding stops there: a is never rolled back and
      // stays Ran_OK, and the composite ends Rollback_Failed.
      var tasks = new[] { Step(log, "a"), Step(log, "b", true, false), Step(log, "c", false) };
      var composite = Task.Make_Composite(tasks, Expiry_Options.None, Failure_Handling.Abort);
      composite.Run_Or_Expire(zero);
      Assert.Equal(new[] { "a", "b", "c", "-c", "-b" }, log);
      Assert.Equal(Task_State.Rollback_Failed, composite.State);
      Assert.Equal(Task_State.Rollback_Failed, tasks[1].State);
      Assert.Equal(Task_State.Ran_OK, tasks[0].State);

      log.Clear();
      tasks = new[] { Step(log, "a"), Step(log, "b", true, false), Step(log, "c", false) };
      // Ignore goes on past b's failed rollback to -a, and the composite still ends
      // Failed_Rolled_Back.
      composite = Task.Make_Composite(tasks, Expiry_Options.None, Failure_Handling.Ignore);
      composite.Run_Or_Expire(zero);
      Assert.Equal(new[] { "a", "b", "c", "-c", "-b", "-a" }, log);
      Assert.Equal(Task_State.Failed_Rolled_Back, composite.State);
      Assert.Equal(Task_State.Rollback_Failed, tasks[1].State);

      var attempts = 0;
      // The rollback fails on the first two attempts and succeeds on the third; the second subtask
      // fails so rollback starts, and under Retry attempts ends at 3.
      var flaky = new Task(() => true, () => ++attempts == 3);
      composite = Task.Make_Composite(new[] { flaky, new Task(() => false, () => true) }, Expiry_Options.None, Failure_Handling.Retry);
      composite.Run_Or_Expire(zero);
      Assert.Equal(3, attempts);
      Assert.True(flaky.Is_Rolled_Back && composite.Is_Rolled_Back);
    }

    [Fact]
    public void Parallel_composite_runs_all_and_unwinds_in_reverse_when_one_fails() {
      var log = new List<string>();
      var composite = Task.Make_Async_Composite(new[] { Step(log, "a"), Step(log, "b") }, Expiry_Options.None, Failure_Handling.Abort);
      // Subtasks may run in any order here, so only the number of entries is checked.
      composite.Run_Or_Expire(zero);
      Assert.True(composite.Is_Successful);
      Assert.Equal(2, log.Count);

      log.Clear();
      var tasks = new[] { Step(log, "a"), Step(log, "b", false), Step(log, "c") };
      composite = Task.Make_Async_Composite(tasks, Expiry_Options.None, Failure_Handling.Abort);
      // Three runs and three rollbacks give six entries; the last two must be -c then -a, while -b
      // need only appear exactly once.
      composite.Run_Or_Expire(zero);
      Assert.Equal(Task_State.Failed_Rolled_Back, composite.State);
      Assert.Equal(new[] { "-c", "-a" }, log.GetRange(4, 2));
      Assert.Single(log.FindAll(entry => entry == "-b"));
      Assert.True(tasks[0].Is_Rolled_Back && tasks[2].Is_Rolled_Back);
    }

    [Fact]
    public void Parallel_composite_gives_back_subtask_exceptions_together() {
      var boom = new InvalidOperationException();
      var composite = Task.Make_Async_Composite(new[] { new Task(() => true), new Task(() => { throw boom; }) }, Expiry_Options.None, Failure_Handling.Abort);
      // The successful subtask adds nothing, so the AggregateException holds just boom.
      var thrown = Assert.Throws<AggregateException>(() => composite.Run_Or_Expire(zero));
      Assert.Equal(new Exception[] { boom }, thrown.Exceptions);
      Assert.True(composite.Has_Exception);
    }

    [Fact]
    public void Composite_expiry_expires_the_subtasks_that_the_option_chooses() {
      // Only b (expiry 10) is past now 20. None expires nothing, All and By_Order expire all four
      // in array order, and Only_Expired expires only b. By_Expiry sorts by expiry, keeping the
      // two 30s in array order and putting Infinity last.
      Assert.Equal(new string[0], Expire_With(Expiry_Options.None));
      Assert.Equal(new[] { "xa", "xb", "xc", "xd" }, Expire_With(Expiry_Options.All));
      Assert.Equal(new[] { "xa", "xb", "xc", "xd" }, Expire_With(Expiry_Options.By_Order));
      Assert.Equal(new[] { "xb" }, Expire_With(Expiry_Options.Only_Expired));
      Assert.Equal(new[] { "xb", "xa", "xd", "xc" }, Expire_With(Expiry_Options.By_Expiry));
    }

    static List<string> Expire_With(Expiry_Options options) {
      var log = new List<string>();
      var tasks = new[] {
        Step(log, "a", true, true, new Moment(30)), Step(log, "b", true, true, new Moment(10)),
        Step(log, "c", true, true, Moment.Infinity), Step(log, "d", true, true, new Moment(30)) };
      var composite = Task.Make_Composite(tasks, options, Failure_Handling.Abort);
      Assert.True(composite.Run_Or_Expire(new Moment(20)));
      Assert.True(composite.Is_Expired);
      // The log length must equal the number of subtasks left expired, so every logged expiry
      // belongs to an expired subtask.
      Assert.Equal(log.Count, Array.FindAll(tasks, task => task.Is_Expired).Length);
      return log;
    }

    [Fact]
    public void Copy_is_a_fresh_task_with_the_same_work_and_a_new_expiry() {
      var runs = 0;
      var task = new Task(() => ++runs > 0);
      task.Run_Or_Expire(zero);
      // The copy starts afresh with expiry 5 while the original has already run; running it calls
      // the same work, taking runs to 2.
      var copy = task.Copy(new Moment(5));
      Assert.True(copy.Is_Not_Started);
      Assert.False(copy.Is_Composite);
      Assert.Equal(new Moment(5), copy.Expiry);
      copy.Run_Or_Expire(zero);
      Assert.Equal(2, runs);
      // A composite's copy stays composite.
      Assert.True(Task.Make_Composite(new[] { task }, Expiry_Options.None, Failure_Handling.Abort).Copy(zero).Is_Composite);
    }

    /// <summary>
    /// A subtask that logs its name when it runs, "-name" when it rolls back and "xname" when it
    /// expires.
    /// </summary>
    static Task Step(List<string> log, string name, bool ok = true, bool rollback_ok = true, Moment expiry = default(Moment)) {
      // Locking log keeps entries whole when parallel composites call these from several threads;
      // ok and rollback_ok are what the run and the rollback return, and an expiry left at
      // default(Moment) is Infinity.
      return new Task(
        () => { lock (log) log.Add(name); return ok; },
        () => { lock (log) log.Add("-" + name); return rollback_ok; },
        m => { lock (log) log.Add("x" + name); },
        expiry);
    }
  }
}
