using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Task_Lib {
  /// <summary>
  /// Create a Windows multimedia timer.
  /// </summary>
  /// <remarks>
  /// Timer objects must be kept alive as long as needed, else the GC finalizes
  /// them, so here they're GC'd to end the timing.
  /// </remarks>
  internal class Hi_Prec_Timer : ITimer, IDisposable {
    public delegate void TimerEventHandler(
      int id,
      int msg,
      IntPtr user,
      int dw1,
      int dw2
    );

    /// <summary>
    /// Starts timer event.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int timeSetEvent(
      int delay,
      int resolution,
      TimerEventHandler handler,
      IntPtr user,
      int eventType
    );

    /// <summary>
    /// Stops timer event.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int timeKillEvent(int id);

    /// <summary>
    /// Time begin period event.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int timeBeginPeriod(int msec);

    /// <summary>
    /// Time end period event.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int timeEndPeriod(int msec);

    /// <summary>
    /// Longer delays are split up. Example: 2,500,000 fires at 1,000,000, then 1,000,000, then
    /// 500,000, and only then calls handler.
    /// </summary>
    private const int max_interval = 1000000; //System interval must be less than this.

    const int
      INT_RESOLUTION = 4, //Specifies the resolution of the timer event.
      TIME_ONESHOT = 0,  //Program timer for single event.
      TIME_PERIODIC = 1,  //Program for continuous periodic event.
      EVENT_TYPE = 0; //Single event that calls the callback function.

    long chop;
    /// <summary>
    /// The delegate is kept in a field so the GC cannot collect it while native code still holds
    /// the callback.
    /// </summary>
    readonly TimerEventHandler tick;
    readonly Action handler;
    volatile int
      disposed = 0,
      timer_id = 0;

    #region Constructor and Destructor
    /// <summary>
    /// Initialize a new instance of the <see cref="Hi_Prec_Timer"/> class.
    /// </summary>
    public Hi_Prec_Timer(Action handler) {
      if (handler == null)
        throw new ArgumentNullException("handler", "handler is null.");
      this.handler = handler;
      this.tick = Tick;
    }
    #endregion

    private readonly object locker = new object();
    // Timer event
    private void Tick(int _1, int _2, IntPtr _3, int _4, int _5) {
      lock (locker) {
        // timer_id is 0 after Stop, so a callback already in flight is dropped.
        if (timer_id == 0) //"late" event.
          return;
        if (chop > 0) {
          // This passes false so the period begun by the first Set is not begun again; only the
          // final event ends it.
          Set(chop, false); //All other pars of begin and end period have been already done.
        } else {
          // The final event clears timer_id, as Low_Prec_Timer clears is_running, so a later Stop
          // or Set neither kills the spent event nor ends the period again.
          timer_id = 0;
          handler();
          timeEndPeriod(INT_RESOLUTION);
        }
      }
    }

    /// <summary>
    /// The finalizer kills the native event so it cannot fire into a collected object.
    /// </summary>
    ~Hi_Prec_Timer() { Stop(); }

    public void Dispose() {
      if (Interlocked.Exchange(ref disposed, 1) != 0)
        return;
      Stop();
      GC.SuppressFinalize(this);
    }

    #region ITimer
    public bool Is_Running {
      get { return timer_id != 0; }
    }
    public bool Stop() { return Stop(true); }
    private bool Stop(bool time_end_period) {
      int copy;
      lock (locker) {
        // The Exchange lets only one caller get a given id, so each event is killed once.
        copy = Interlocked.Exchange(ref timer_id, 0);
        if (copy == 0) //Timer not running     
          return false;

        //Kill timer   
        timeKillEvent(copy);
        if (time_end_period)
          timeEndPeriod(INT_RESOLUTION);
        return true;
      }
    }

    public void Change(long delay, long a) { Set(delay); }
    public void Set(long delay) { Set(delay, true); }

    /// <summary>
    /// Start the timer.
    /// </summary>
    private void Set(long delay, bool time_begin_period) {
      // The native call takes an int, so a delay that does not fit throws instead of being
      // truncated.
      if (delay != (int)delay)
        throw new ArgumentOutOfRangeException();
      if (disposed != 0)
        throw new ObjectDisposedException("Hi_Prec_Timer");

      lock (locker) {
        Stop(time_begin_period);
        // A zero or negative delay runs handler on the thread pool without any native timer or
        // period change.
        if (delay <= 0) {
          ThreadPool.QueueUserWorkItem(_ => handler());
          return;
        }

        //Set event resolution      
        if (time_begin_period)
          timeBeginPeriod(INT_RESOLUTION);

        // If chop is positive, Tick re-arms with it. If zero or less, the next event is the last
        // one.
        chop = delay - max_interval;
        delay = Math.Min(delay, max_interval);
        //Request timer "delay"
        timer_id = timeSetEvent((int)delay, INT_RESOLUTION, tick, IntPtr.Zero, EVENT_TYPE);

        //If timer not get the request
        if (timer_id == 0)
          throw new InvalidOperationException();
      }
    }
    #endregion
  }
}
