/*
 * An immutable start-and-end pair of any type; Interval.Create infers the type from its arguments.
 */
namespace Oblatix.ManicTime.Shared.Intervals;

public class Interval<T>
{
    public Interval(T start, T end)
    {
        Start = start;
        End = end;
    }

    public T Start { get; }

    public T End { get; }
}

public static class Interval
{
    public static Interval<T> Create<T>(T start, T end) => new(start, end);
}
