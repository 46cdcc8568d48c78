using System;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A clock time to whole seconds.</summary>
public readonly record struct DateTimeSeconds
{
    private DateTimeSeconds(DateTime value)
    {
        Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }

    public DateTime Value { get; }

    public static explicit operator DateTimeSeconds(DateTime value) => new(value);

    public static implicit operator DateTime(DateTimeSeconds value) => value.Value;
}
