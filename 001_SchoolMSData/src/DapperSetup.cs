/*
 * Configures Dapper once per process so that underscore column names map to matching property
 * names, and DateOnly and Money get custom conversions. A DateOnly travels as invariant yyyy-MM-dd
 * text, and a Money travels as its whole Paise count in a 64-bit integer.
 */
using System.Data;
using System.Globalization;
using Dapper;
using SchoolMS.Core;

namespace SchoolMS.Data;

internal static class DapperSetup
{
    private static int _initialized;

    public static void EnsureInitialized()
    {
        // Exchange sets the flag and returns its old value, so only the first caller, even under
        // concurrent calls, registers the handlers.
        if (Interlocked.Exchange(ref _initialized, 1) == 1) return;

        DefaultTypeMap.MatchNamesWithUnderscores = true;
        SqlMapper.AddTypeHandler(new DateOnlyHandler());
        SqlMapper.AddTypeHandler(new MoneyHandler());
    }

    private sealed class DateOnlyHandler : SqlMapper.TypeHandler<DateOnly>
    {
        public override void SetValue(IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = DbType.String;
            parameter.Value = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public override DateOnly Parse(object value)
            => DateOnly.ParseExact((string)value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private sealed class MoneyHandler : SqlMapper.TypeHandler<Money>
    {
        public override void SetValue(IDbDataParameter parameter, Money value)
        {
            parameter.DbType = DbType.Int64;
            parameter.Value = value.Paise;
        }

        public override Money Parse(object value) => new(Convert.ToInt64(value, CultureInfo.InvariantCulture));
    }
}
