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
        /// Each argument fills the list of the same position. Empty names are left out, because
        /// every header starts with and contains the empty string.
        /// </summary>
        public ColumnImportInfo(string equalsName, string startWithName, string containsName)
        {
            AddName(EqualsColumnNames, equalsName);
            AddName(StartWithColumnNames, startWithName);
            AddName(ContainsColumnNames, containsName);
        }

        private static void AddName(List<string> names, string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                names.Add(name);
            }
        }
    }

    /// <summary>
    /// A date column; DateFormat is read from the "(dd/MM/yyyy)" part of its header cell.
    /// </summary>
    public class DateColumnImportInfo : ColumnImportInfo
    {
        public DateColumnImportInfo(string equalsName, string startWithName, string containsName)
            : base(equalsName, startWithName, containsName)
        {
        }

        public string DateFormat { get; set; }
    }
}
