/*
 * Turns multi-line text into a single line by replacing each kind of line break with one space.
 */
using System;

namespace CyviRel.Logging
{
  public static class StringExtensions
  {
    public static string WithoutLineEndings( this String @this )
    {
      // Null and empty input are returned unchanged.
      if ( string.IsNullOrEmpty( @this ) )
        return @this;

      string unicodeCarriageReturn = '\u2028'.ToString();
      string unicodeNextLine = '\u2029'.ToString();

      // "\r\n" is replaced before lone "\n" and "\r", so "a\r\nb" becomes "a b" rather than "a
      // b". U+2028 and U+2029 are the Unicode line and paragraph separators.
      return @this.Replace( "\r\n", " " ).Replace( "\n", " " ).Replace( "\r", " " ).Replace( unicodeCarriageReturn, " " ).Replace( unicodeNextLine, " " );
    }
  }
}
