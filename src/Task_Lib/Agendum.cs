/*
 * Tracks one delayed job through a state machine with these states: not started (0), scheduled,
 * raised, cancelled or suspended. Each transition is made by a compare-and-exchange on state.
 * Every scheduling hands the Scheduler a callback closed over the token object current at that
 * moment. Rescheduling, Suspend and Cancel replace the token, so only the callback holding the
 * current token can raise. Suspend stores the time left so Resume can queue a new callback for
 * that remainder.
 */
using System;
using System.Threading;
using LinqBridge;

namespace Task_Lib {
  public class Agendum {
    private const int
      INT_SUSPENDED = 4,
      INT_CANCELLED = 3,
      INT_RAISED = 2,
      INT_SCHEDULED = 1;

    public event Action<Agendum> Raised;

    public Scheduler Scheduler { get; private set; }
    public Agendum(Scheduler sch) {
      this.Scheduler = sch;
    }
    
    private int state;
    private long? scheduled;
    private long? suspended;
    private volatile object token;

    public bool Schedule_After(long delay) {
      int prev = state;
      // Only the initial or scheduled state may schedule. Rescheduling a pending job swaps the
      // token, so the earlier callback finds a mismatch and does nothing.
      if (prev > INT_SCHEDULED || Interlocked.CompareExchange(ref state, INT_SCHEDULED, prev) != prev)
        return false;
      else if (IsRaised)
        return false;
      else {
        object close = this.token = new object();
        this.Scheduler.Schedule_After(delay, () => Maybe_Raise(close));
        // The due time is kept for Suspend. Scheduled at Now 100 with delay 50 gives 150; Suspend
        // at 120 leaves 30, and Resume at 200 makes the job due at 230.
        scheduled = this.Scheduler.Now + delay;
        return true;
      }
    }

    public bool Suspend() {
      if (Interlocked.CompareExchange(ref state, INT_SUSPENDED, INT_SCHEDULED) != INT_SCHEDULED)
        return false;
      else {
        suspended = scheduled.Value - this.Scheduler.Now;
        // A new token, issued once the state is suspended, leaves the queued callback nothing to do.
        this.token = new object();
        return true;
      }
    }

    public bool Resume() {
      if (Interlocked.CompareExchange(ref state, INT_SCHEDULED, INT_SUSPENDED) != INT_SUSPENDED)
        return false;
      else {
        // Resume keeps the token that Suspend issued, which the callback queued before Suspend
        // does not hold.
        object close = token;
        this.Scheduler.Schedule_After(suspended.Value, () => Maybe_Raise(close));
        scheduled = this.Scheduler.Now + suspended.Value;
        suspended = null;
        return true;
      }
    }

    public bool Ensure_Inactive(bool try_suspend) {
      // Returns false only when neither step succeeds and the state is none of suspended,
      // cancelled or initial, as with a raised job.
      if (try_suspend && Suspend())
        return true;
      else if (Cancel())
        return true;
      else if (IsSuspended || IsCancelled || IsInit)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Returns true if it was scheduled or not yet scheduled and we could successfully cancel it.
    /// </summary>
    public bool Cancel() {
      // The token is cleared before the state changes, so a queued callback no longer matches.
      Interlocked.Exchange(ref token, null);
      int prev = Interlocked.CompareExchange(ref state, INT_CANCELLED, INT_SCHEDULED);
      if (prev == INT_SCHEDULED)
        return true;
      else {
        // A job that was never scheduled can also be cancelled from the initial state. Raised,
        // suspended and cancelled jobs return false.
        if (prev == 0)
          prev = Interlocked.CompareExchange(ref state, INT_CANCELLED, 0);
        return prev == 0;
      }
    }

    public bool IsInit {
      get {
        return state == 0;
      }
    }

    public bool IsPending {
      get {
        return state == INT_SCHEDULED;
      }
    }

    public bool IsSuspended {
      get {
        return state == INT_SUSPENDED;
      }
    }

    public bool IsCancelled {
      get {
        return state == INT_CANCELLED;
      }
    }

    public bool IsRaised {
      get {
        return state == INT_RAISED;
      }
    }

    #region Scheduling Helpers
    private void Maybe_Raise(object token) {
      if (token != this.token)
        return;
      // Only a scheduled job is raised; a suspended one stays suspended.
      if (Interlocked.CompareExchange(ref state, INT_RAISED, INT_SCHEDULED) != INT_SCHEDULED)
        return;
      // The handler is copied first, so an unsubscribe between the null check and the call cannot
      // leave a null.
      var h = Raised;
      if (h != null)
        h(this);
    }
    #endregion
  }
}
