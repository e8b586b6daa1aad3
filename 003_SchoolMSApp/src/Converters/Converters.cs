/*
 * WPF binding converters that turn view-model values into visibility, display text, dates and
 * compact rupee amounts. Each class stands alone with no shared state, and the string parameter is
 * read as "invert", a date format or "code".
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SchoolMS.Core;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Common;
using SchoolMS.Core.Students;

namespace SchoolMS.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts as visible, so null, false or any non-bool value gives
        // Collapsed unless inverted.
        var visible = value is true;
        if (parameter is string s && s == "invert") visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The reverse of Convert: Visible reads back as true, and with "invert" a Collapsed control
    /// reads back as true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility.Visible ^ (parameter is string s && s == "invert");
}

public sealed class HasValueToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, blank strings, a zero int or long and empty collections count as no value;
        // anything else counts as present, including zero of other numeric types.
        var has = value switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            long l => l != 0,
            ICollection c => c.Count > 0,
            _ => true,
        };
        if (parameter is string p && p == "invert") has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Turns enum and flag values into reader-facing text. Pass "code" to get the register-ready
/// attendance code instead of the description.</summary>
public sealed class DisplayTextConverter : IValueConverter
{
    /// <summary>
    /// Arm order matters, because the named enum members get custom wording and the other members
    /// of those enums fall through to the Enum arm's plain name. A string parameter replaces the
    /// default DateTime format.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        null => "",
        DateOnly d => d.ToDisplay(),
        DateTime dt => dt.ToString(parameter as string ?? "dd-MMM-yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture),
        StudentStatus.TcIssued => "TC issued",
        StudentStatus.PassedOut => "Passed out",
        FeeFrequency f => FeeText.Describe(f),
        PaymentMode p => FeeText.Describe(p),
        SalaryPaymentMode.BankTransfer => "Bank transfer",
        ComponentCalc.FixedAmount => "Fixed amount",
        ComponentCalc.PercentOfBasic => "% of basic",
        ComponentCalc.PercentOfGross => "% of gross (deductions only)",
        AttendanceStatus a => parameter as string == "code" ? AttendanceText.Code(a) : AttendanceText.Describe(a),
        Enum e => e.ToString(),
        _ => value.ToString() ?? "",
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

public sealed class DateOnlyToDateTimeConverter : IValueConverter
{
    /// <summary>
    /// A DateOnly becomes midnight of that day, so reading it back drops nothing, and any other
    /// value yields null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime dt ? DateOnly.FromDateTime(dt) : null;
}

public sealed class CompactMoneyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not Money m) return "";
        var rupees = m.Rupees;
        // Indian grouping sets the thresholds: 1_00_00_000 is a crore and 1_00_000 is a lakh. With
        // one optional decimal, 2,50,000 gives ₹2.5L, 1,23,45,678 gives ₹1.2Cr, and 950 gives
        // ₹950.
        return rupees >= 1_00_00_000m ? $"₹{rupees / 1_00_00_000m:0.#}Cr"
             : rupees >= 1_00_000m ? $"₹{rupees / 1_00_000m:0.#}L"
             : rupees >= 1_000m ? $"₹{rupees / 1_000m:0.#}K"
             : $"₹{rupees:0}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
