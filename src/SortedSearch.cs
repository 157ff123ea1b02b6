/*
 * Binary searches over a sorted IList, given a comparer that returns a positive number when the
 * item ranks above the value and a negative one when it ranks below. Each search covers either the
 * whole list or a start/count window. An exact match is returned as soon as it is hit, so among
 * equal items any one of them may be the result.
 */
using System.Collections.Generic;

public static class SortedSearch
{
  // この値以下の値を持つ items の末尾の index を返します
  // 見つからない場合は -1 を返します。

  public static int LowerBound<TItem, TValue>(IList<TItem> items, TValue value, KeyComparer<TItem, TValue, int> comparer)
  {
    // これを呼ぶ場合は items が null であるケースを除去する必要がある
    return LowerBoundInRange(items, value, comparer, 0, items.Count);
  }

  // この値以上の値を持つ items の先頭の index を返します
  // 見つからない場合は -1 を返します。

  public static int UpperBound<TItem, TValue>(IList<TItem> items, TValue value, KeyComparer<TItem, TValue, int> comparer)
  {
    // これを呼ぶ場合は items が null であるケースを除去する必要がある
    return UpperBoundInRange(items, value, comparer, 0, items.Count);
  }

  public static int LowerBoundInRange<TItem, TValue>(IList<TItem> items, TValue value, KeyComparer<TItem, TValue, int> comparer, int start, int count)
  {
    // An empty window returns -1 before any item is read.
    if (count == 0)
    {
      return -1;
    }

    int low = start;
    int high = start + count - 1;

    while (low < high)
    {
      int mid = (low + high) >> 1;
      int order = comparer(items[mid], value);
      if (order > 0)
      {
        high = mid - 1;
      }
      else if (order < 0)
      {
        low = mid + 1;
      }
      else
      {
        return mid;
      }
    }

    // The loop ends either with low == high on one candidate not yet checked, or with low one past
    // high. For example, [10, 20] with value 5 leaves low 0 and high -1, so the result is -1.
    if (low == high)
    {
      if (comparer(items[low], value) <= 0)
      {
        return low;
      }
      // Tracing [10, 20, 30] with value 25: the mid at index 1 (20) is below the value, so low
      // becomes 2. Item 30 is above the value, so the answer is index 1.
      int previous = low - 1;
      return previous < start ? -1 : previous;
    }

    int last = low - 1;
    return last < start ? -1 : last;
  }

  public static int UpperBoundInRange<TItem, TValue>(IList<TItem> items, TValue value, KeyComparer<TItem, TValue, int> comparer, int start, int count)
  {
    if (count == 0)
    {
      return -1;
    }

    int low = start;
    int high = start + count - 1;

    while (low < high)
    {
      int mid = (low + high) >> 1;
      int order = comparer(items[mid], value);
      if (order > 0)
      {
        high = mid - 1;
      }
      else if (order < 0)
      {
        low = mid + 1;
      }
      else
      {
        return mid;
      }
    }

    // end is exclusive. An answer at end or beyond falls outside the window and becomes -1.
    int end = start + count;

    if (low == high)
    {
      if (comparer(items[low], value) >= 0)
      {
        return low;
      }
      // Tracing [10, 20, 30] with value 35: low settles at 2, 30 < 35, and next is 3, which equals
      // end, so the result is -1.
      int next = low + 1;
      return next >= end ? -1 : next;
    }

    // Tracing [10, 20] with value 5: high drops to -1, so the first index is 0.
    int first = high + 1;
    return first >= end ? -1 : first;
  }
}
