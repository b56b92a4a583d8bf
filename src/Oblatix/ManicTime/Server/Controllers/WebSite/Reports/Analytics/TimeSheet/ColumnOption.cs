/*
 * Describes one time sheet column: a name, a column type, a function giving an activity's row
 * values, a multiple-columns flag and a function that names a column by its index.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class ColumnOption : IColumnOption
    {
        public string Name { get; set; }
        public ColumnType ColumnType { get; set; }
        public Func<TimeSheetActivity, IEnumerable<object>> Rows { get; set; }
        public bool MultipleColumns { get; set; }
        public Func<int, string> GetIndexName { get; set; }
    }
}
