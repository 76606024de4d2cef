using System.Globalization;

namespace ValroNor;

/// <summary>The lunar date under the clock key, as Korean calendars print it.</summary>
internal static class LunarDays
{
    private static readonly KoreanLunisolarCalendar Calendar = new();

    /// <summary>"음력 3월 15일"; a leap month reads "음력 윤4월 15일". Empty outside the calendar's range.</summary>
    public static string LunarText(DateTime date)
    {
        if (date < Calendar.MinSupportedDateTime || date > Calendar.MaxSupportedDateTime) return "";
        int year = Calendar.GetYear(date), month = Calendar.GetMonth(date), day = Calendar.GetDayOfMonth(date);
        // In a year with a leap month the calendar numbers months 1 to 13: the leap month comes
        // right after the month it repeats, and every month from it on is one higher than its name.
        int leap = Calendar.GetLeapMonth(year);
        bool isLeap = leap > 0 && month == leap;
        if (leap > 0 && month >= leap) month--;
        return $"음력 {(isLeap ? "윤" : "")}{month}월 {day}일";
    }
}
