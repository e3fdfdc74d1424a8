// Stand-in for the host CRM program's Act framework: sorts, which order a query, and filters,
// each a clause of SQL text that a manager ANDs into its WHERE.
using System;
using System.ComponentModel;
using System.Globalization;
using Act.Framework.ComponentModel;
using Act.Shared.Collections;

namespace Act.Shared.Collections
{
    public class SortCriteria
    {
        internal DBFieldDescriptor Field { get; }
        internal ListSortDirection Direction { get; }

        public SortCriteria(DBFieldDescriptor field, ListSortDirection direction)
        {
            Field = field;
            Direction = direction;
        }
    }
}

namespace Act.Framework
{
    public interface IFilterCriteria
    {
        string GetClause();
    }

    /// <summary>
    /// TABLENAME.COLUMNNAME = literal: NULL for an empty value, the number for a Number, Currency
    /// or Decimal field whose value parses, else the value quoted.
    /// </summary>
    public class ComparisonFilterCriteria : IFilterCriteria
    {
        public enum Operation { Equal }

        private readonly DBFieldDescriptor field;
        private readonly string value;

        public ComparisonFilterCriteria(DBFieldDescriptor field, Operation operation, string value)
        {
            this.field = field;
            this.value = value;
        }

        public string GetClause()
        {
            string literal;
            decimal number;
            if (string.IsNullOrEmpty(value))
                literal = "NULL";
            else if (field.ACTFieldType >= 7 && field.ACTFieldType <= 9 &&
                decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                literal = number.ToString(CultureInfo.InvariantCulture);
            else
                literal = "'" + value.Replace("'", "''") + "'";
            return field.TableName + "." + field.ColumnName + " = " + literal;
        }
    }

    public class StaticTextFilterCriteria : IFilterCriteria
    {
        private readonly string text;

        public StaticTextFilterCriteria(string text)
        {
            this.text = text;
        }

        public string GetClause()
        {
            return text;
        }
    }
}

namespace Act.Framework.Notes
{
    public class NoteSortCriteria : SortCriteria
    {
        public NoteSortCriteria(DBFieldDescriptor field, ListSortDirection direction) : base(field, direction) { }
    }
}

namespace Act.Framework.Histories
{
    public class HistorySortCriteria : SortCriteria
    {
        public HistorySortCriteria(DBFieldDescriptor field, ListSortDirection direction) : base(field, direction) { }
    }
}

namespace Act.Framework.Activities
{
    public enum FirstInstanceRestriction { NotApplicable }

    public interface IActivityFilterCriteria : IFilterCriteria { }

    public class ActivitySortCriteria : SortCriteria
    {
        public ActivitySortCriteria(DBFieldDescriptor field, ListSortDirection direction) : base(field, direction) { }
    }

    public class ActivityComparisonFilterCriteria : ComparisonFilterCriteria, IActivityFilterCriteria
    {
        public ActivityComparisonFilterCriteria(DBFieldDescriptor field, Operation operation, string value)
            : base(field, operation, value) { }
    }

    public class ActivityStaticTextFilterCriteria : StaticTextFilterCriteria, IActivityFilterCriteria
    {
        public ActivityStaticTextFilterCriteria(string text) : base(text) { }
    }

    /// <summary>
    /// The field's date between the two dates, both included.
    /// </summary>
    public class ActivityDateFilterCriteria : IActivityFilterCriteria
    {
        private readonly DBFieldDescriptor field;
        private readonly DateTime from, to;

        public ActivityDateFilterCriteria(DBFieldDescriptor field, DateTime from, DateTime to)
        {
            this.field = field;
            this.from = from;
            this.to = to;
        }

        public string GetClause()
        {
            const string format = "yyyy-MM-dd HH:mm:ss";
            return field.TableName + "." + field.ColumnName + " BETWEEN '" +
                from.ToString(format, CultureInfo.InvariantCulture) + "' AND '" +
                to.ToString(format, CultureInfo.InvariantCulture) + "'";
        }
    }
}
