/*
 * Exercises the date types: ISODateTime arithmetic with Duration and DateTime operands, its text
 * forms in local-offset, date-only, Zulu and SharePoint styles, parsing and the IsValid switch,
 * and the SharePoint helpers that choose local or UTC output from the DateTimeKind. Expected
 * strings that depend on the machine's zone are built at run time from the same conversions, so
 * the tests pass in any time zone.
 */
using System;
using O365Comm.Utilities;
using Xunit;

namespace O365Comm.Tests
{
    public class DateTests
    {
        [Fact]
        public void SubtractingDatesGivesHoursThatMoveADate()
        {
            var start = new ISODateTime(new DateTime(2026, 3, 5, 9, 0, 0));
            var end = new ISODateTime(new DateTime(2026, 3, 5, 10, 30, 0));

            // From 9:00 to 10:30, Duration.Hours is 1.5. Swapping the operands gives -1.5, and a
            // plain DateTime of 11:00 on the right gives -2.0.
            Duration length = end - start;
            Assert.Equal(1.5, length.Hours);
            Assert.Equal(-1.5, (start - end).Hours);
            Assert.Equal(-2.0, (start - new DateTime(2026, 3, 5, 11, 0, 0)).Hours);

            // Adding and subtracting give a new date and leave the operand as it was.
            ISODateTime later = start + length;
            Assert.True(later == end);
            Assert.Equal(1.5, (later - start).Hours);
            // Duration(0.25) is a quarter hour, so 10:30 minus it lands on 10:15, while end still
            // holds 10:30.
            Assert.Equal(new DateTime(2026, 3, 5, 10, 15, 0), (end - new Duration(0.25)).DateTime);
            Assert.Equal(new DateTime(2026, 3, 5, 10, 30, 0), end.DateTime);
        }

        [Fact]
        public void ISODateTimeTextFormsAndValidity()
        {
            var dt = new DateTime(2026, 7, 1, 14, 5, 9);
            var iso = new ISODateTime(dt);

            Assert.Equal("2026-07-01T14:05:09" + ISODateTime.GetTimeZone(dt), iso.ToString());
            Assert.Equal("2026-07-01T00:00:00" + ISODateTime.GetTimeZone(dt), iso.ToDateOnlyString());
            Assert.Equal(dt.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'"), iso.ToZuluString());
            // The SharePoint Zulu form uses a space as separator and has no zone mark, and it
            // still shows the local clock 14:05:09 with no conversion to UTC.
            Assert.Equal("2026-07-01 14:05:09", iso.ToSharePointZuluString());
            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(dt);
            Assert.Equal(offset == TimeSpan.Zero, ISODateTime.GetTimeZone(dt) == "Z");

            Assert.True(iso.IsValid);
            Assert.False(new ISODateTime(string.Empty).IsValid);
            // Text with no time part parses to midnight, and text with a trailing Z is read as UTC
            // and turned into local time.
            Assert.Equal(new DateTime(2020, 1, 1), new ISODateTime("2020-01-01").DateTime);
            Assert.Equal(new DateTime(2026, 3, 5, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), new ISODateTime("2026-03-05T10:00:00Z").DateTime);
            iso.IsValid = false;
            Assert.Equal(DateTime.MinValue, iso.DateTime);
        }

        [Fact]
        public void SharePointDatesAreLocalOrZulu()
        {
            var utc = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
            var local = new DateTime(2026, 12, 1, 23, 45, 30, DateTimeKind.Local);

            // A UTC value is written in local time, a local one as it is.
            Assert.Equal(utc.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss"), SharePoint.ToDateTimeFormat(utc, false));
            Assert.Equal("2026-12-01T10:00:00Z", SharePoint.ToDateTimeFormat(utc, true));
            Assert.Equal("2026-12-01T23:45:30", SharePoint.ToDateTimeFormat(local, false));
            Assert.Equal(local.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'"), SharePoint.ToDateTimeFormat(local, true));
            Assert.Equal("2026-12-01T00:00:00", SharePoint.ToDateOnlyFormat(local));

            var spDate = new SharePointISODateTime(utc);
            Assert.Equal(SharePoint.ToDateTimeFormat(utc, false), spDate.ToString());
            // Equals compares against the local form of the UTC value it was built from.
            Assert.True(spDate.Equals(utc.ToLocalTime()));
        }
    }
}
