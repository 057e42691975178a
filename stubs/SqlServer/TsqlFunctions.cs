// Stand-in for SQL Server (not the real server): SQL Server's meaning of string comparison,
// '+', dates and value conversion, registered as SQLite functions and a collation.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class TsqlFunctions
    {
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            SqliteFunction.RegisterFunction(typeof(TsqlCollation));
            SqliteFunction.RegisterFunction(typeof(TsqlAdd));
            SqliteFunction.RegisterFunction(typeof(TsqlDateAdd));
            SqliteFunction.RegisterFunction(typeof(TsqlDateDiff));
            SqliteFunction.RegisterFunction(typeof(TsqlFix));
        }

        public static bool IsNull(object v)
        {
            return v == null || v == DBNull.Value;
        }

        /// <summary>Text of a value as SQL Server converts it to varchar.</summary>
        public static string ToText(object v)
        {
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is decimal) return ((decimal)v).ToString(CultureInfo.InvariantCulture);
            // Dates become ISO text here, whereas SQL Server's default conversion of datetime to
            // varchar gives text in the form 'Jan  1 2000 12:00AM'.
            if (v is DateTime) return DateText((DateTime)v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static string DateText(DateTime d)
        {
            return d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>A date from a value; '' is 1900-01-01 as in SQL Server.</summary>
        public static DateTime ToDate(object v)
        {
            if (v is DateTime) return (DateTime)v;
            string s = ToText(v).Trim();
            if (s.Length == 0) return new DateTime(1900, 1, 1);
            DateTime d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
                return d;
            throw new TsqlException("Conversion failed when converting date and/or time from character string '" + s + "'.");
        }

        public static object ToInteger(object v)
        {
            if (IsNull(v)) return DBNull.Value;
            if (v is string)
            {
                string s = ((string)v).Trim();
                long l;
                if (s.Length == 0) return 0L;
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
                throw new TsqlException("Conversion failed when converting the varchar value '" + v + "' to data type int.");
            }
            if (v is bool) return (bool)v ? 1L : 0L;
            return Convert.ToInt64(Math.Truncate(Convert.ToDouble(v, CultureInfo.InvariantCulture)));
        }

        public static object ToReal(object v)
        {
            if (IsNull(v)) return DBNull.Value;
            string s = v as string;
            if (s != null && s.Trim().Length == 0) return 0.0;
            double d;
            if (s != null && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new TsqlException("Error converting data type varchar to numeric.");
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>String comparison ignoring case and trailing spaces, as SQL Server's default collation.</summary>
    [SqliteFunction(Name = "TSQL", FuncType = FunctionType.Collation)]
    internal class TsqlCollation : SqliteFunction
    {
        public override int Compare(string param1, string param2)
        {
            return string.Compare((param1 ?? "").TrimEnd(' '), (param2 ?? "").TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>'+': joins strings when an operand is a string, adds numbers otherwise.</summary>
    [SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class TsqlAdd : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            object a = args[0], b = args[1];
            if (TsqlFunctions.IsNull(a) || TsqlFunctions.IsNull(b)) return DBNull.Value;
            // A string and a number are joined as text here, so '1'+2 gives '12'. SQL Server
            // instead converts the string to the number's type and gives 3.
            if (a is string || b is string) return TsqlFunctions.ToText(a) + TsqlFunctions.ToText(b);
            if (a is long && b is long) return (long)a + (long)b;
            return Convert.ToDouble(a, CultureInfo.InvariantCulture) + Convert.ToDouble(b, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>DATEADD(unit, n, date).</summary>
    [SqliteFunction(Name = "tsql_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class TsqlDateAdd : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (TsqlFunctions.IsNull(args[1]) || TsqlFunctions.IsNull(args[2])) return DBNull.Value;
            DateTime d = TsqlFunctions.ToDate(args[2]);
            int n = Convert.ToInt32(TsqlFunctions.ToInteger(args[1]));
            switch (args[0].ToString().ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": d = d.AddYears(n); break;
                case "month": case "mm": case "m": d = d.AddMonths(n); break;
                case "hour": case "hh": d = d.AddHours(n); break;
                case "minute": case "mi": case "n": d = d.AddMinutes(n); break;
                // Any other unit, such as week or second, adds days here, while SQL Server adds
                // weeks or seconds for those units.
                default: d = d.AddDays(n); break;
            }
            return TsqlFunctions.DateText(d);
        }
    }

    /// <summary>DATEDIFF(unit, a, b): the unit boundaries crossed from a to b.</summary>
    [SqliteFunction(Name = "tsql_datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class TsqlDateDiff : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (TsqlFunctions.IsNull(args[1]) || TsqlFunctions.IsNull(args[2])) return DBNull.Value;
            DateTime a = TsqlFunctions.ToDate(args[1]), b = TsqlFunctions.ToDate(args[2]);
            switch (args[0].ToString().ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return (long)(b.Year - a.Year);
                case "month": case "mm": case "m": return (long)((b.Year - a.Year) * 12 + b.Month - a.Month);
                case "hour": case "hh": return (long)(b.Date.AddHours(b.Hour) - a.Date.AddHours(a.Hour)).TotalHours;
                case "minute": case "mi": case "n": return (long)(b.Date.AddMinutes(b.Hour * 60 + b.Minute) - a.Date.AddMinutes(a.Hour * 60 + a.Minute)).TotalMinutes;
                // Likewise, week and second fall back to counting days here, unlike SQL Server.
                default: return (long)(b.Date - a.Date).TotalDays;
            }
        }
    }

    /// <summary>Stores a value as SQL Server would in a column of that kind: 'i' integer, 'n' number, 'd' date.</summary>
    [SqliteFunction(Name = "tsql_fix", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class TsqlFix : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            object v = args[0];
            if (!(v is string)) return v;
            switch (args[1].ToString())
            {
                case "i": return TsqlFunctions.ToInteger(v);
                case "n": return TsqlFunctions.ToReal(v);
                default: return TsqlFunctions.DateText(TsqlFunctions.ToDate(v));
            }
        }
    }
}
