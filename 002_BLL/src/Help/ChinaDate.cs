/*
 * Converts Gregorian dates into lunar year, month and day through one shared
 * ChineseLunisolarCalendar. The private Month helper folds the calendar's 13-month numbering back
 * to 1–12 and flags the leap month, and both GetSunYearDate and GetMonth go through it.
 */
using System;
using System.Globalization;

namespace BLL
{
    /// <summary>
    /// 农历: 公历日期的农历年月日 (农历生日、纪念日按农历比较)
    /// </summary>
    public static class ChinaDate
    {
        private static readonly ChineseLunisolarCalendar china = new ChineseLunisolarCalendar();
        private static readonly string[] monthNames = { "正月", "二月", "三月", "四月", "五月", "六月", "七月", "八月", "九月", "十月", "冬月", "腊月" };
        private static readonly string[] dayNames = { "初一", "初二", "初三", "初四", "初五", "初六", "初七", "初八", "初九", "初十",
            "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十",
            "廿一", "廿二", "廿三", "廿四", "廿五", "廿六", "廿七", "廿八", "廿九", "三十" };

        /// <summary>
        /// 农历月 (1-12), 闰月取所闰之月
        /// </summary>
        private static int Month(DateTime dt, out bool leap)
        {
            // In a leap year the calendar numbers months 1 to 13, and GetLeapMonth gives the leap
            // month's position. For example, with GetLeapMonth = 5, month 5 is the leap fourth
            // month (returns 4, leap true) and month 6 returns 5. In other years leapMonth is 0,
            // so the month passes through unchanged.
            int month = china.GetMonth(dt);
            int leapMonth = china.GetLeapMonth(china.GetYear(dt));
            leap = month == leapMonth;
            return leapMonth > 0 && month >= leapMonth ? month - 1 : month;
        }

        /// <summary>
        /// 公历日期对应的农历年月日 (农历日大于公历该月天数时取月末, 如二月三十)
        /// </summary>
        public static DateTime GetSunYearDate(DateTime dt)
        {
            int year = china.GetYear(dt);
            int month = Month(dt, out _);
            // Lunar values are packed into a DateTime for comparison. A lunar 30th of the second
            // month is clamped to February's last day (28 or 29), since DateTime would reject it.
            return new DateTime(year, month, Math.Min(china.GetDayOfMonth(dt), DateTime.DaysInMonth(year, month)));
        }

        /// <summary>
        /// 农历月名, 如 正月、闰四月、腊月
        /// </summary>
        public static string GetMonth(DateTime dt)
        {
            int month = Month(dt, out bool leap);
            return (leap ? "闰" : "") + monthNames[month - 1];
        }

        /// <summary>
        /// 农历日名, 如 初一、十五、廿九
        /// </summary>
        public static string GetDay(DateTime dt)
        {
            return dayNames[china.GetDayOfMonth(dt) - 1];
        }
    }
}
