using System;
using System.Threading;

namespace Task_Lib {
  /// <summary>
  /// One-shot timer built on the thread pool timer.
  /// </summary>
  public class Low_Prec_Timer : ITimer, IDisposable {
    private readonly Timer inner;
    private readonly Action act;
    private int disposed;
    private bool is_running;

    public Low_Prec_Timer(Action act) {
      inner = new Timer(Tick);
      this.act = act;
    }

    public void Dispose() {
      if (Interlocked.Exchange(ref disposed, 1) != 0)
        return;
      inner.Dispose();
    }

    #region ITimer
    public bool Is_Running {
      get { return is_running; }
      set { is_running = value; }
    }

    public void Set(long delay) {
      is_running = true;
      // An infinite period makes the thread pool timer fire once.
      inner.Change(delay, Timeout.Infinite);
    }

    public bool Stop() {
      if (!is_running)
        return false;
      else {
        // An infinite due time disables the timer without disposing it.
        inner.Change(Timeout.Infinite, Timeout.Infinite);
        is_running = false;
        return true;
      }
    }
    #endregion

    private void Tick(object state) {
      // This is cleared before act runs, so act can call Set again and leave the timer running.
      is_running = false;
      if (act != null)
        act();
    }
  }
}
