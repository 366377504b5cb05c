using MFilesAPI;
using System.Collections.Generic;

namespace CyviRel.Aino.Analytics
{
   /// <summary>
   /// Data class for unique analytics data set.
   /// </summary>
   public class LicensedLoginAccount
   {
      /// <summary>
      /// Id of the user account.
      /// </summary>
      public string UserId { get; private set; }

      /// <summary>
      /// Domain name of the login account.
      /// </summary>
      public string DomainName { get; private set; }

      /// <summary>
      /// Username of the login account.
      /// </summary>
      public string UserName { get; private set; }

      /// <summary>
      /// License type assigned to the login account.
      /// </summary>
      public string LicenseType { get; private set; }

      /// <summary>
      /// A constructor.
      /// </summary>
      /// <param name="userId"></param>
      /// <param name="loginAccount"></param>
      /// <param name="licenseType"></param>
      public LicensedLoginAccount(int userId, LoginAccount loginAccount, string licenseType)
      {
         // The "D" format gives plain decimal digits, e.g. 42 becomes "42", so the value compares
         // as a string.
         this.UserId = userId.ToString(@"D");
         this.DomainName = loginAccount.DomainName;
         this.UserName = loginAccount.UserName;
         this.LicenseType = licenseType;
      }

      /// <summary>
      /// A constructor.
      /// </summary>
      private LicensedLoginAccount()
      {
      }

      /// <summary>
      /// Default representation for an unknown account.
      /// </summary>
      public static readonly LicensedLoginAccount UnknownLoginAccount = new LicensedLoginAccount()
      {
         UserId = @"UNKNOWN",
         DomainName = @"UNKNOWN",
         UserName = @"UNKNOWN",
         LicenseType = @""
      };

      /// <summary>
      /// Value equality over all four fields lets CreateEvent recognise UnknownLoginAccount even
      /// when it is a separate instance with the same values.
      /// </summary>
      public override bool Equals(object obj)
      {
         return obj is LicensedLoginAccount account &&
                UserId == account.UserId &&
                DomainName == account.DomainName &&
                UserName == account.UserName &&
                LicenseType == account.LicenseType;
      }

      /// <summary>
      /// Combines the same four fields as Equals so equal accounts hash alike; null strings hash to
      /// 0 and multiplication overflow simply wraps in an unchecked context.
      /// </summary>
      public override int GetHashCode()
      {
         // Each step multiplies the running hash and adds one field's hash, so field order changes
         // the result.
         var hashCode = 1037259838;
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UserId);
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DomainName);
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UserName);
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LicenseType);
         return hashCode;
      }
   }
}
