using System;

namespace CyviRel.Discovery.Helpers
{
	public static class ScheduledPauseHelper
	{

		public struct ScheduledPauseInfoStruct
		{
			public DayOfWeek dayAsNumber;
			public int hour;
			public int minute;
			public int durationInMinutes;
		}

		/// <summary>
		/// trigger must look like "Monday 14:30": a DayOfWeek name, one space, then hour:minute.
		/// Null or empty gives null, and a bad time gives null.
		/// </summary>
		public static ScheduledPauseInfoStruct? ParseConfiguration( string trigger, int duration )
		{
			if( string.IsNullOrEmpty( trigger ) )
			{
				return null;
			}

			var configString = trigger.Split( new string[] { " " }, StringSplitOptions.None );
			// Enum.Parse throws on an unknown day name, and a missing time part throws
			// IndexOutOfRange, so not every malformed input returns null.
			var dayAsNumber = (DayOfWeek)Enum.Parse( typeof( DayOfWeek ), configString[ 0 ] );

			var timeString = configString[ 1 ].Split( new string[] { ":" }, StringSplitOptions.None );
			// Hour and minute are not range-checked; values outside 0–23 or 0–59 make the DateTime
			// constructor throw later.
			if( !int.TryParse( timeString[ 0 ], out int hour ) )
			{ // Parsing has failed!
				return null;
			}

			if( !int.TryParse( timeString[ 1 ], out int minute ) )
			{ // Parsing has failed! 
				return null;
			}

			return new ScheduledPauseInfoStruct
			{
				dayAsNumber = dayAsNumber,
				hour = hour,
				minute = minute,
				durationInMinutes = duration
			};
		}

		/// <summary>
		/// Returns the time in milliseconds until the next trigger.
		/// </summary>
		/// <param name="scheduledPauseInfoStruct"></param>
		/// <returns></returns>
		/// <param name="isInitialTrigger"></param>
		/// <remarks><c>isInitialTrigger</c> allow this method to determine if indexing should resume when triggered, or if the next trigger should be set.</remarks>
		public static double TimeInMsUntilNextTrigger( ScheduledPauseInfoStruct scheduledPauseInfoStruct, bool isInitialTrigger )
		{
			if( isInitialTrigger )
			{ // Initial start. Create the trigger
				// The calculation runs in UTC, so the configured day and time are read as UTC.
				DateTime dateTime = DateTime.UtcNow;

				// Check if the trigger time has already passed today.
				if( dateTime.DayOfWeek == scheduledPauseInfoStruct.dayAsNumber )
				{
					// If today is the trigger day and the time has passed, the date moves forward
					// one day and the loop below then runs up to a week ahead. An exact-minute
					// match stays on today.
					if( dateTime.Hour > scheduledPauseInfoStruct.hour )
					{  // Timeout has already happened today. Go to next occurance. 
						dateTime = dateTime.AddDays( 1 );
					}
					else if( dateTime.Hour == scheduledPauseInfoStruct.hour )
					{
						if( dateTime.Minute > scheduledPauseInfoStruct.minute )
						{// Timeout has already happened today. Go to next occurance.
							dateTime = dateTime.AddDays( 1 );
						}
					}
				}

				// Find next dayOfWeek
				while( dateTime.DayOfWeek != scheduledPauseInfoStruct.dayAsNumber )
				{
					dateTime = dateTime.AddDays( 1 );
				}

				// Seconds are zeroed. Example: Monday 14:30 checked at Monday 14:30:40 UTC gives
				// about -40000 ms, a negative delay.
				var scheduleDate = new DateTime( dateTime.Year, dateTime.Month, dateTime.Day, scheduledPauseInfoStruct.hour, scheduledPauseInfoStruct.minute, 0 );

				// Calculate the time in MS until next trigger
				return ( scheduleDate - DateTime.UtcNow ).TotalMilliseconds;
			}
			else
			{ // Determine how long the pause should last.
				// In this mode the return value is the pause length. Example: 90 minutes gives
				// 5,400,000 ms. The int multiplication overflows for durations above about 35,791
				// minutes.
				return ( scheduledPauseInfoStruct.durationInMinutes * 60 * 1000 );
			}
		}
	}
}
