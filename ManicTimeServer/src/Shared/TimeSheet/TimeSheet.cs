using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Shared.TimeSheet;

public enum TotalType
{
    None,
    Day,
    Week,
    Month,
    Year
}

/// <summary>The total columns of a timesheet: one per day, week, month or year of its range, or one for no totals.</summary>
public interface IColumnGenerator
{
    List<DateTime> Columns { get; }

    int ColumnsCount { get; }

    DateTime[] DatesInRange(DateTime from, DateTime to);

    int GetColumnIndex(DateTime date);

    IEnumerable<object> GetTotalsHeaderNames(Translation translation);
}

/// <summary>A column of a timesheet's rows that describes them (such as a tag), before the total columns.</summary>
public class GeneratedColumn
{
    public GeneratedColumn(string name, string columnType)
    {
        Name = name;
        ColumnType = columnType;
    }

    public string Name { get; }

    public string ColumnType { get; }
}

/// <summary>A row of a timesheet: its value in each generated column, its partial totals and total in seconds and its notes.</summary>
public class TagNode
{
    private readonly Dictionary<string, object> _values = new();

    public object this[string columnName]
    {
        get => _values.GetValueOrDefault(columnName);
        set => _values[columnName] = value;
    }

    /// <summary>A row of totals over the rows above it; only its first column has a value.</summary>
    public bool IsTotalsNode { get; init; }

    public double[] RoundedPartialTotals { get; init; } = Array.Empty<double>();

    public double Total { get; init; }

    public string Comments { get; init; }
}

public class TimesheetHeader
{
    public object Value { get; set; }

    public string Type { get; set; }
}
