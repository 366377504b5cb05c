using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// Describes a "flag" for exception data.
    /// </summary>
    public class SensitivityFlag : IEquatable<SensitivityFlag>
    {

        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static class Ids
        {
            public const string Title = "CONTENT_TITLE";
            public const string UserName = "USER_NAME";
            public const string AccountName = "ACCOUNT_NAME";
            public const string DisplayId = "DISPLAY_ID";
            public const string ExternalRepositoryName = "EXT_REPO_NAME";
            public const string ExternalRepositoryId = "EXT_REPO_ID";
            public const string PropertyValueText = "PROPVAL_TEXT";
            public const string Alias = "ALIAS";
        }

        /// <summary>
        /// Defines the available <see cref="SensitivityFlag">SensitivityFlags</see>.
        /// </summary>
        private static readonly Dictionary<string, SensitivityFlag> definedFlags = new Dictionary<string, SensitivityFlag>();

        /// <summary>
        /// Defines the synchronization lock for access to the defined <see cref="SensitivityFlag">SensitivityFlags</see>.
        /// </summary>
        private static readonly ReaderWriterLockSlim rwlock = new ReaderWriterLockSlim();
        
        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag Title = Define(Ids.Title);
        
        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag UserName = Define(Ids.UserName);
        
        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag AccountName = Define(Ids.AccountName);

        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag DisplayId = Define(Ids.DisplayId);

        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag ExternalRepositoryName = Define(Ids.ExternalRepositoryName);
        
        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag ExternalRepositoryId = Define(Ids.ExternalRepositoryId);

        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag PropertyValueText = Define(Ids.PropertyValueText);

        /// <summary>
        /// Defines the default <see cref="SensitivityFlag"/>.
        /// </summary>
        public static readonly SensitivityFlag Alias = Define(Ids.Alias);

        /// <summary>
        /// Defines (i.e. registers) a <see cref="SensitivityFlag"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if a <see cref="SensitivityFlag"/> already exists with the provided <see cref="Id" />.</exception>
        /// <returns>The defined <see cref="SensitivityFlag" />.</returns>
        public static SensitivityFlag Define(string id, string name = null, string description = null)
        {
            // Ids are compared in upper case, so ids differing only in case are duplicates. The
            // check and the add take the lock separately, so a concurrent define of the same id
            // can still fail in Add.
            if (IsDefined(id))
                throw new InvalidOperationException($"{nameof(SensitivityFlag)} '{id}' is already defined.");

            var flag = new SensitivityFlag(id)
            {
                Name = name,
                Description = description
            };

            rwlock.EnterWriteLock();
            try
            {
                definedFlags.Add(flag.Id, flag);
            }
            finally
            {
                rwlock.ExitWriteLock();
            }

            return flag;
        }

        /// <summary>
        /// Indicates whether a <see cref="SensitivityFlag" /> is defined.
        /// </summary>
        public static bool IsDefined(string id)
        {
            var defined = false;
            // A null id throws here.
            ReadAccess(() => defined = definedFlags.ContainsKey(id.ToUpper()));
            return defined;
        }

        /// <summary>
        /// Finds the <see cref="SensitivityFlag">SensitivityFlag</see> with the provided <see cref="Id" /> if it exists.  Returns null if no match is found.
        /// </summary>
        public static SensitivityFlag Find(string id)
        {
            SensitivityFlag flag = null;
            ReadAccess(() => definedFlags.TryGetValue(id.ToUpper(), out flag));
            return flag;
        }

        /// <summary>
        /// Gets an enumerable containing all known <see cref="SensitivityFlag">SensitivityFlags</see>.
        /// </summary>
        public static IEnumerable<SensitivityFlag> GetAll()
        {
            IEnumerable<SensitivityFlag> flags = null;
            // Copied to an array inside the lock so callers can enumerate without holding it.
            ReadAccess(() => flags = definedFlags.Values.ToArray());
            return flags;
        }

        private static void ReadAccess(Action action)
        {
            rwlock.EnterReadLock();
            try
            {
                action.Invoke();
            }
            finally
            {
                rwlock.ExitReadLock();
            }
        }

        /// <summary>
        /// Converts the provided string different <see cref="SensitivityFlag">SensitivityFlags</see>, if they exist.  Ignores unrecognized flags.
        /// </summary>
        public static IEnumerable<SensitivityFlag> FromNames(IEnumerable<string> flagNames)
        {
            // Null input yields nothing; null, empty and unknown names are skipped.
            if (null == flagNames)
                yield break;

            foreach (var flagName in flagNames)
            {
                if (string.IsNullOrEmpty(flagName))
                    continue;

                var safePropertyFlag = SensitivityFlag.Find(flagName);
                if (null != safePropertyFlag)
                    yield return safePropertyFlag;
            }
        }

        /// <summary>
        /// Defines a unique identifier for the <see cref="SensitivityFlag"/>.
        /// </summary>
        public string Id { get; }
        
        /// <summary>
        /// Defines the <see cref="SensitivityFlag"/>'s name.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Defines the <see cref="SensitivityFlag"/>'s description.
        /// </summary>
        public string Description { get; set; }


        /// <summary>
        /// Private constructor to enforce creation through <see cref="Define"/>.
        /// </summary>
        private SensitivityFlag(string id)
        {
            // Stored upper case so lookups are case-insensitive; equality and hashing depend on
            // this.
            Id = id.ToUpper();
        }

        public override string ToString()
        {
            return GetType().Name + ":" + Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SensitivityFlag);
        }

        public bool Equals(SensitivityFlag otherFlag)
        {
            return (null != otherFlag) && (Id == otherFlag.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
