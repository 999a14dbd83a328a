/*
 * Wraps a single DateTime and renders it as ISO 8601 text with a numeric offset or Z suffix, as a
 * date-only string, or in a space-separated form without a zone. Values start at the current local
 * time unless a constructor supplies text or a DateTime, and an empty string marks the value
 * invalid through MinValue. Equality, comparison and arithmetic operators act on the wrapped
 * DateTime, and subtraction yields a Duration counted in hours. String output takes its offset
 * from GetTimeZone, which reads the machine's current zone for the stored instant.
 */
using System;
namespace O365Comm.Utilities
{
	public class ISODateTime
	{
		public System.DateTime DateTime
		{
			get
			{
				return mDateTime;
			}
			set
			{
				mDateTime = value;
			}
		}

		public int UTCHours
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		public int Second
		{
			get
			{
				return mDateTime.Second;
			}
		}

		public int Minute
		{
			get
			{
				return mDateTime.Minute;
			}
		}

		public int Hour
		{
			get
			{
				return mDateTime.Hour;
			}
		}

		/// <summary>
		/// Integer division of the day of year: days 1 to 6 give 0, day 7 gives 1 and day 14 gives
		/// 2.
		/// </summary>
		public int Week
		{
			get
			{
				return mDateTime.DayOfYear / 7;
			}
		}

		public int UTCMinutes
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// Setting false stores MinValue so the getter then reports false; setting true leaves the
		/// stored value unchanged.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return mDateTime != System.DateTime.MinValue && mDateTime != System.DateTime.MaxValue;
			}
			set
			{
				if (!value)
				{
					mDateTime = System.DateTime.MinValue;
				}
			}
		}

		public bool IsMidnight
		{
			get
			{
				return mDateTime.Hour == 0 && mDateTime.Minute == 0 && mDateTime.Second == 0;
			}
		}

		public bool IsNoon
		{
			get
			{
				return mDateTime.Hour == 12 && mDateTime.Minute == 0 && mDateTime.Second == 0;
			}
		}

		/// <summary>
		/// Defaults to local now, so the parameterless constructor captures the moment of creation.
		/// </summary>
		private System.DateTime mDateTime = System.DateTime.Now;

		public ISODateTime()
		{
		}

		public ISODateTime(bool useUTC)
		{
			if (useUTC)
			{
				mDateTime = System.DateTime.Now.ToUniversalTime();
				return;
			}
			mDateTime = System.DateTime.Now;
		}

		public ISODateTime(string isodt)
		{
			// A null or empty string sets MinValue; a text with a zone is converted to local time.
			if (isodt == null || isodt.Length == 0)
			{
				mDateTime = System.DateTime.MinValue;
				return;
			}
			mDateTime = System.DateTime.Parse(isodt, System.Globalization.CultureInfo.InvariantCulture);
		}

		public ISODateTime(System.DateTime dt)
		{
			mDateTime = dt;
		}

		public void AddMinutes(double minutes)
		{
			mDateTime = mDateTime.AddMinutes(minutes);
		}

		public void AddHours(double hours)
		{
			mDateTime = mDateTime.AddHours(hours);
		}

		public void ClearUTC()
		{
		}

		public System.DateTime ToDateTime()
		{
			return mDateTime;
		}

		/// <summary>
		/// Walks forward a day at a time while the weekday number stays above the start's, so it
		/// stops on the first Sunday after the date: from Wednesday it passes Thursday to Saturday
		/// and returns Sunday, and from Sunday it returns the Sunday seven days later, keeping the
		/// time of day.
		/// </summary>
		public ISODateTime ToNextWeek()
		{
			System.DateTime next = mDateTime.AddDays(1d);
			while (next.DayOfWeek > mDateTime.DayOfWeek)
			{
				next = next.AddDays(1d);
			}
			return new ISODateTime(next);
		}

		/// <summary>
		/// Accepts either another ISODateTime or a bare DateTime and compares through
		/// DateTime.Equals; GetHashCode hashes the same value so the two stay consistent.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is ISODateTime)
			{
				return mDateTime.Equals((obj as ISODateTime).DateTime);
			}
			return obj is System.DateTime && mDateTime.Equals((System.DateTime)obj);
		}

		public override int GetHashCode()
		{
			return mDateTime.GetHashCode();
		}

		public override string ToString()
		{
			string dateText = mDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
			string zone = GetTimeZone(mDateTime);
			return string.Format("{0}{1}", dateText, zone);
		}

		public string ToDateOnlyString()
		{
			// The time is written as fixed midnight text, but the zone still comes from the full
			// stored instant.
			string dateText = mDateTime.ToString("yyyy'-'MM'-'dd'T00:00:00'");
			string zone = GetTimeZone(mDateTime);
			return string.Format("{0}{1}", dateText, zone);
		}

		public string ToZuluString()
		{
			// A local or unspecified value is read as local time and converted to UTC.
			return mDateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
		}

		public string ToSharePointZuluString()
		{
			return mDateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
		}

		/// <summary>
		/// Uses the local zone's offset at that instant, so daylight saving can change it; a zero
		/// offset gives Z, and an offset of minus five hours gives -05:00.
		/// </summary>
		public static string GetTimeZone(System.DateTime dt)
		{
			string zone = "Z";
			System.TimeSpan offset = System.TimeZone.CurrentTimeZone.GetUtcOffset(dt);
			if (offset.Hours != 0 || offset.Minutes != 0)
			{
				string sign = offset.Hours < 0 ? "-" : "+";
				int hours = System.Math.Abs(offset.Hours);
				int minutes = System.Math.Abs(offset.Minutes);
				zone = string.Format("{0}{1:D2}:{2:D2}", sign, hours, minutes);
			}
			return zone;
		}

		/// <summary>
		/// Two null references are equal and a single null is unequal, so comparing against null
		/// never dereferences either side.
		/// </summary>
		public static bool operator ==(ISODateTime p1, ISODateTime p2)
		{
			if (ReferenceEquals(p1, null) && ReferenceEquals(p2, null))
			{
				return true;
			}
			if (ReferenceEquals(p1, null))
			{
				return false;
			}
			if (ReferenceEquals(p2, null))
			{
				return false;
			}
			return p1.DateTime == p2.DateTime;
		}

		public static bool operator !=(ISODateTime p1, ISODateTime p2)
		{
			return !(p1 == p2);
		}

		/// <summary>
		/// The difference is passed as fractional hours, so two values ninety minutes apart give
		/// 1.5.
		/// </summary>
		public static Duration operator -(ISODateTime p1, ISODateTime p2)
		{
			return new Duration((p1.DateTime - p2.DateTime).TotalHours);
		}

		public static Duration operator -(ISODateTime p1, System.DateTime p2)
		{
			return new Duration((p1.DateTime - p2).TotalHours);
		}

		public static ISODateTime operator -(ISODateTime p1, Duration p2)
		{
			return new ISODateTime(p1.DateTime.AddHours(-p2.Hours));
		}

		public static ISODateTime operator +(ISODateTime p1, Duration p2)
		{
			return new ISODateTime(p1.DateTime.AddHours(p2.Hours));
		}

		public static bool operator >(ISODateTime p1, ISODateTime p2)
		{
			return p1.DateTime > p2.DateTime;
		}

		public static bool operator >=(ISODateTime p1, ISODateTime p2)
		{
			return p1.DateTime >= p2.DateTime;
		}

		public static bool operator >(ISODateTime p1, System.DateTime p2)
		{
			return p1.DateTime > p2;
		}

		public static bool operator >(System.DateTime p1, ISODateTime p2)
		{
			return p1 > p2.DateTime;
		}

		public static bool operator <(ISODateTime p1, ISODateTime p2)
		{
			return p1.DateTime < p2.DateTime;
		}

		public static bool operator <=(ISODateTime p1, ISODateTime p2)
		{
			return p1.DateTime <= p2.DateTime;
		}

		public static bool operator <(ISODateTime p1, System.DateTime p2)
		{
			return p1.DateTime < p2;
		}

		public static bool operator <(System.DateTime p1, ISODateTime p2)
		{
			return p1 < p2.DateTime;
		}
	}
}
