using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// Names that bind a column to a header cell. The cell text is compared after lowering it and
    /// stripping accents: first for equality, then as a prefix, then as a substring.
    /// </summary>
    public class ColumnImportInfo
    {
        public List<string> EqualsColumnNames { get; } = new List<string>();

        public List<string> StartWithColumnNames { get; } = new List<string>();

        public List<string> ContainsColumnNames { get; } = new List<string>();

        /// <summary>
        /// Every name given is an equal-match name: a prefix or substring match would bind a
        /// column such as Id to an earlier header cell such as CategoryId. Empty names are left
        /// out.
        /// </summary>
        public ColumnImportInfo(params string[] equalsNames)
        {
            foreach (var name in equalsNames)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    EqualsColumnNames.Add(name);
                }
            }
        }
    }

    /// <summary>
    /// A date column; DateFormat is read from the "(dd/MM/yyyy)" part of its header cell.
    /// </summary>
    public class DateColumnImportInfo : ColumnImportInfo
    {
        public DateColumnImportInfo(params string[] equalsNames)
            : base(equalsNames)
        {
        }

        public string DateFormat { get; set; }
    }
}
