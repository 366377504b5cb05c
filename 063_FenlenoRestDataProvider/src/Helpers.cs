/*
 * Base64-encodes a string's UTF-8 bytes; for example, "ab" becomes "YWI=".
 */
using System;
using System.Text;

namespace Fenleno.RestDataProvider
{
  public static class Helpers
  {
    public static string Base64Encode(this string plainText)
    {
      var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
      return Convert.ToBase64String(plainTextBytes);
    }
  }
}
