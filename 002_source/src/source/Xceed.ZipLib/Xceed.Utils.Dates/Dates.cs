/*
 * Packs and unpacks the bit fields of the 16-bit DOS date and time words and counts whole seconds
 * from the Unix epoch, clamping values outside either range instead of failing.
 */
using System;

namespace Xceed.Utils.Dates
{
  // Conversions between DateTime values and the MS-DOS and Unix representations
  // used by the zip format. DOS values are local times with a two-second
  // precision from 1980 to 2107; Unix values are seconds since 1970-01-01 UTC.
  internal static class Dates
  {
    public static void ToDosDateTime( DateTime value, out ushort dosDate, out ushort dosTime )
    {
      // Local and Unspecified values are taken as they are; only UTC values are shifted.
      if( value.Kind == DateTimeKind.Utc )
        value = value.ToLocalTime();

      // Clamping keeps Year - 1980 within 0 to 127, the seven bits above bit 9, so the year cannot
      // spill past 16 bits.
      if( value < mg_minimumDosDateTime )
        value = mg_minimumDosDateTime;
      else if( value > mg_maximumDosDateTime )
        value = mg_maximumDosDateTime;

      dosDate = ( ushort )( ( ( value.Year - 1980 ) << 9 ) | ( value.Month << 5 ) | value.Day );
      // Seconds are stored halved in five bits, so an odd second is dropped: 13:45:31 gives (13 <<
      // 11) | (45 << 5) | 15.
      dosTime = ( ushort )( ( value.Hour << 11 ) | ( value.Minute << 5 ) | ( value.Second / 2 ) );
    }

    public static DateTime FromDosDateTime( ushort dosDate, ushort dosTime )
    {
      int year = 1980 + ( dosDate >> 9 );
      int month = ( dosDate >> 5 ) & 0x0F;
      int day = dosDate & 0x1F;
      int hour = dosTime >> 11;
      int minute = ( dosTime >> 5 ) & 0x3F;
      // Only even seconds come back: a field of 15 gives 30. A zero month or day field makes the
      // constructor below throw.
      int second = ( dosTime & 0x1F ) * 2;

      // Invalid fields throw an ArgumentOutOfRangeException.
      return new DateTime( year, month, day, hour, minute, second, DateTimeKind.Local );
    }

    public static uint ToUnixDateTime( DateTime value )
    {
      // MinValue is read as "no date" and gives 0 before any conversion to UTC can shift it.
      if( value == DateTime.MinValue )
        return 0;

      if( value.Kind != DateTimeKind.Utc )
        value = value.ToUniversalTime();

      // Fractions are dropped: 1.9 seconds after the epoch gives 1.
      double seconds = Math.Floor( ( value - mg_unixEpoch ).TotalSeconds );

      if( seconds <= 0 )
        return 0;

      if( seconds >= uint.MaxValue )
        return uint.MaxValue;

      return ( uint )seconds;
    }

    public static DateTime FromUnixDateTime( uint value )
    {
      // The result has Local kind, matching what FromDosDateTime gives.
      return mg_unixEpoch.AddSeconds( value ).ToLocalTime();
    }

    private static readonly DateTime mg_minimumDosDateTime = new DateTime( 1980, 1, 1, 0, 0, 0, DateTimeKind.Local );
    private static readonly DateTime mg_maximumDosDateTime = new DateTime( 2107, 12, 31, 23, 59, 58, DateTimeKind.Local );
    private static readonly DateTime mg_unixEpoch = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
  }
}
