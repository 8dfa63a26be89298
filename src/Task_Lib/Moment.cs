/*
 * Represents a point in milliseconds, or infinity when no value is held; the default struct is
 * infinity. Every comparison and operator goes through Compare, which orders infinity after every
 * number. Min and Max fold a sequence with those operators.
 */
using System;
using System.Collections.Generic;

namespace Task_Lib {
  public struct Moment : IComparable<Moment> {
    private readonly long? when;
    public Moment(long when) {
      this.when = when;
    }
    public static Moment Infinity { get { return new Moment(); } }
    public bool Is_Infinity { get { return !when.HasValue; } }

    #region Object
    public override int GetHashCode() {
      // Infinity hashes as int.MaxValue, the same as Moment(int.MaxValue); equal moments still
      // hash equally.
      return (int)(when ?? int.MaxValue);
    }

    public override bool Equals(object obj) {
      if (!(obj is Moment))
        return false;
      else
        return this == (Moment)obj;
    }
    public int CompareTo(Moment other) {
      return Compare(this, other);
    }

    public static int Compare(Moment m1, Moment m2) {
      // Lifted equality on the nullable values treats two infinities as equal. Compare(Moment(5),
      // Infinity) is -1, and Compare(Infinity, Moment(5)) is 1.
      if (m1.when == m2.when) //Infinities equal as well
        return 0;
      else if (!(m1.when.HasValue && m2.when.HasValue))
        return m1.when.HasValue ? -1 : 1; //Infinity is always greater then a number.
      else
        return m1.when < m2.when ? -1 : 1;
    }

    public override string ToString() {
      if (!when.HasValue)
        return "Infinity";
      else
        return when.ToString();
    }
    #endregion

    #region Operators
    public static bool operator <(Moment m1, Moment m2) {
      return Compare(m1, m2) < 0;
    }
    public static bool operator >(Moment m1, Moment m2) {
      return Compare(m1, m2) > 0;
    }
    public static bool operator ==(Moment m1, Moment m2) {
      return Compare(m1, m2) == 0;
    }
    public static bool operator !=(Moment m1, Moment m2) {
      return Compare(m1, m2) != 0;
    }
    public static bool operator <=(Moment m1, Moment m2) {
      return Compare(m1, m2) <= 0;
    }
    public static bool operator >=(Moment m1, Moment m2) {
      return Compare(m1, m2) >= 0;
    }
    /// <summary>
    /// Difference in milliseconds, or null if either moment is infinite.
    /// </summary>
    public static long? operator -(Moment m1, Moment m2) {
      // Moment(250) - Moment(100) is 150.
      return m1.when.HasValue && m2.when.HasValue
        ? m1.when.Value - m2.when.Value
        : new long?();
    }
    public static Moment operator +(Moment m1, long msecs) {
      // Adding to infinity returns infinity unchanged; Moment(100) + 50 is Moment(150).
      return m1.when.HasValue ? new Moment(m1.when.Value + msecs) : m1;
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Compare first and all others in "other" and return the earliest one.
    /// </summary>
    public static Moment Min(Moment first, IEnumerable<Moment> other) {
      Moment min = first;
      foreach (var next in other) {
        // Strict greater-than keeps the first of equal moments. With first set to Infinity and the
        // others 7 and 3, the result is 3.
        if (min > next)
          min = next;
      }
      return min;
    }
    public static Moment Max(Moment first, IEnumerable<Moment> other) {
      Moment max = first;
      // An infinite first value is already the maximum, so the sequence is not read. Otherwise the
      // loop stops at the first infinity it takes.
      if (!max.Is_Infinity) {
        foreach (var next in other) {
          if (max < next) {
            max = next;
            if (next.Is_Infinity) {
              /* It will never get greater than this. */
              break;
            }
          }
        }
      }
      return max;
    }
    #endregion
  }
}
