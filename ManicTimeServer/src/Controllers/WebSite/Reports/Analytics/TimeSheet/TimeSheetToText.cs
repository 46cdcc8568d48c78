/*
 * Builds a time sheet as a jagged table of objects: the first row holds header entries and each
 * later row holds one tag node. The header lists one entry per generated column, one per totals
 * name (typed with the translated "total" label), then optional overall-total and notes entries.
 * Each data row follows the same order: column values, the node's rounded partial totals converted
 * from seconds to hours, the optional total, then optional comments. Header and rows only line up
 * when the count of totals names matches each node's partial totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class TimeSheetToText
    {
        public static object[][] GetText(
            IEnumerable<TagNode> nodes,
            IEnumerable<GeneratedColumn> columns,
            IEnumerable<object> totalsNames,
            bool includeTotal,
            bool includeComments,
            Translation translation)
        {
            // Materialized once because it is read for the header and again for every node.
            var generatedColumns = columns as ICollection<GeneratedColumn> ?? columns.ToArray();

            var header = generatedColumns.Select(a => new TimesheetHeader
            {
                Value = a.Name,
                Type = a.ColumnType.ToString()
            }).ToList();

            totalsNames.Each(a => header.Add(new TimesheetHeader
            {
                Value = a,
                Type = translation.Mapper.GetValueOrDefault("total")
            }));

            if (includeTotal)
            {
                header.Add(new TimesheetHeader
                {
                    Value = translation.Mapper.GetValueOrDefault("total"),
                    Type = translation.Mapper.GetValueOrDefault("total")
                });
            }

            if (includeComments)
            {
                header.Add(new TimesheetHeader
                {
                    Value = translation.Mapper.GetValueOrDefault("notes"),
                    Type = translation.Mapper.GetValueOrDefault("notes")
                });
            }

            // The header is boxed to objects so it can sit as the first row of the same array as
            // the data rows.
            var rows = new List<object[]>
            {
                header.Select(a => (object) a).ToArray()
            };
            foreach (var node in nodes)
            {
                var row = new List<object>();
                generatedColumns
                    .Each((a, c) =>
                    {
                        // A totals node keeps only its first column value, such as its label; its
                        // other generated columns become empty strings.
                        if (!node.IsTotalsNode || c == 0)
                        {
                            row.Add(node[a.Name]);
                            return;
                        }

                        row.Add("");
                    });
                node.RoundedPartialTotals
                    .Each(a => row.Add(TimeSpan.FromSeconds(a).TotalHours));
                if (includeTotal)
                {
                    row.Add(TimeSpan.FromSeconds(node.Total).TotalHours);
                }

                if (includeComments)
                {
                    row.Add(node.Comments);
                }

                rows.Add(row.ToArray());
            }

            return rows.ToArray();
        }
    }
}
