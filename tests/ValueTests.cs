/*
 * Checks the value types and helpers the library is built on: Moment arithmetic and ordering with
 * its infinity, Work's expiry-ordered store of tasks, the Lazy wrapper, AggregateException, and
 * the OrderBy of the library's own System.Linq.Enumerable. The extern alias lets the ordering test
 * name that assembly's System.Linq.Enumerable apart from any other type of the same name.
 */
extern alias lib;
using System;
using System.Collections.Generic;
using Xunit;

namespace Task_Lib.Tests {
  public class ValueTests {
    [Fact]
    public void Moment_orders_and_computes_with_infinity_above_every_number() {
      Moment five = new Moment(5), inf = Moment.Infinity;
      // Infinity is default(Moment) and compares above even long.MaxValue.
      Assert.True(five < inf && inf > new Moment(long.MaxValue) && inf == default(Moment));
      Assert.True(new Moment(-3) < five && five == new Moment(5) && five != inf);
      Assert.Equal(3L, new Moment(8) - five);
      // A difference involving infinity has no number and comes back null, while adding to
      // infinity leaves it infinite.
      Assert.Null(inf - five);
      Assert.Equal(new Moment(7), five + 2);
      Assert.True((inf + 2).Is_Infinity);
      // Min and Max take a first moment plus an array and pick across all of them.
      Assert.Equal(five, Moment.Min(inf, new[] { new Moment(9), five }));
      Assert.Equal(inf, Moment.Max(five, new[] { inf, new Moment(9) }));
      Assert.Equal("5", five.ToString());
      Assert.Equal("Infinity", inf.ToString());
    }

    [Fact]
    public void Work_keeps_tasks_by_expiry() {
      // t5 and t5b share expiry 5, to check that ties keep insertion order.
      Task t5 = Make(new Moment(5)), t1 = Make(new Moment(1)), t5b = Make(new Moment(5)), inf = Make(Moment.Infinity);
      var work = new Work();
      work.Add(t5);
      work.Add_Range(new List<Task> { t1, t5b, inf });
      Assert.Equal(4, work.Count);
      Assert.Equal(new Moment(1), work.Get_First_Time());
      IEnumerable<Task> all;
      Assert.True(work.All(out all));
      Assert.Equal(new[] { t1, t5, t5b, inf }, all);

      List<Task> found;
      // Removing t5b with true takes the count from 4 to 3; the false calls below only look, and
      // Try_Get(out got, false) leaves the count at 3.
      Assert.True(work.At_Moment(new Moment(5), task => task == t5b, out found, true));
      Assert.Equal(new[] { t5b }, found);
      Assert.True(work.At_Moment(new Moment(5), out found, false));
      Assert.Equal(new[] { t5 }, found);
      Assert.False(work.At_Moment(new Moment(2), out found, true));

      Task got;
      Assert.True(work.Try_Get(out got, false));
      Assert.Same(t1, got);
      Assert.Equal(3, work.Count);
      Assert.True(work.Try_Get(out got));
      Assert.Same(t1, got);
      // Removes t5, leaving inf as the last task; after it is taken, the store reports empty in
      // every query.
      Assert.True(work.At_Moment(new Moment(5), task => true, out found, true));
      Assert.True(work.Try_Get(out got));
      Assert.Same(inf, got);
      Assert.False(work.Try_Get(out got));
      Assert.Null(work.Get_First_Time());
      Assert.False(work.All(out all));
    }

    [Fact]
    public void Lazy_runs_its_producer_once_until_forced() {
      var calls = 0;
      // The producer is not called when the wrapper is made, only on the first Value; Force calls
      // it again.
      var lazy = new Selveren.Service.Lazy<int>(() => ++calls);
      Assert.Equal(0, calls);
      Assert.Equal(1, lazy.Value);
      Assert.Equal(1, lazy.Value);
      Assert.Equal(2, lazy.Force());
      int value = lazy;
      Assert.Equal(2, value);
      // Implicit conversion from a plain value.
      Selveren.Service.Lazy<int> plain = 7;
      Assert.Equal(7, plain.Value);
    }

    [Fact]
    public void AggregateException_holds_all_and_the_first_as_inner() {
      Exception a = new InvalidOperationException(), b = new ArgumentException();
      var aggregate = new AggregateException(new[] { a, b });
      Assert.Equal(new[] { a, b }, aggregate.Exceptions);
      // The first exception becomes InnerException.
      Assert.Same(a, aggregate.InnerException);
      Assert.Empty(new AggregateException("none").Exceptions);
    }

    [Fact]
    public void Ordering_by_a_second_key_leaves_the_first_ordering_as_it_was() {
      var pairs = new[] { new[] { 1, 1 }, new[] { 0, 2 }, new[] { 1, 0 }, new[] { 0, 3 } };
      var by_first = lib::System.Linq.Enumerable.OrderBy(pairs, pair => pair[0]);
      var then_second = by_first.CreateOrderedEnumerable(pair => pair[1], null, false);
      // By first key the order is pairs[1], pairs[3] (key 0), then pairs[0], pairs[2] (key 1,
      // input order); the second key sorts within each group, swapping pairs[0] and pairs[2].
      Assert.Equal(new[] { pairs[1], pairs[3], pairs[2], pairs[0] }, then_second);
      // by_first still enumerates in its own order, so creating the derived ordering does not
      // change it.
      Assert.Equal(new[] { pairs[1], pairs[3], pairs[0], pairs[2] }, by_first);
    }

    static Task Make(Moment expiry) {
      // A no-op expiry callback, so only the expiry differs between these tasks.
      return new Task(() => true, _ => { }, expiry);
    }
  }
}
