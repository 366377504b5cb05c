using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using MFilesAPI;

namespace SolviVio.Common
{
    /// <summary>
    /// Class that helps to detect changes between ObjVersion objects.
    /// </summary>
    public class ObjVerChanges
    {
        /// <summary>
        /// Creates object and detects changes using <see cref="PropertyValueChange"/> class.
        /// </summary>
        /// <remarks>
        /// Previous version is fetched from vault.
        /// </remarks>
        /// <param name="currentVersion">Current version, other version is automatically detected from CyviRel.</param>
        public ObjVerChanges(ObjVerEx currentVersion) : this(currentVersion, false)
        {
        }

        /// <summary>
        /// Creates object and detects changes using <see cref="PropertyValueChange"/> class.
        /// </summary>
        /// <remarks>
        /// Previous version is fetched from vault.
        /// </remarks>
        /// <param name="currentVersion">Current version, other version is automatically detected from CyviRel.</param>
        /// <param name="caseSensitive">If true, comparison uses case sensitive comparison.</param>
        public ObjVerChanges(ObjVerEx currentVersion, bool caseSensitive)
        {
            if (currentVersion == null)
            {
                throw new ArgumentNullException("currentVersion");
            }

            this.NewVersion = currentVersion;
            // OldVersion may be null here, and detection then treats every current property as
            // having no old value.
            this.OldVersion = currentVersion.PreviousVersion;
            this.caseSensitive = caseSensitive;
            // caseSensitive must be set before detection runs, because detection reads it. Changes
            // are computed once, here, and never refreshed afterwards.
            this.detectPropertyChanges();
        }

        /// <summary>
        /// Creates object and detects changes using <see cref="PropertyValueChange"/> class.
        /// </summary>
        /// <param name="laterVersion">Newer ObjVer (ie. "new ObjVer")</param>
        /// <param name="olderVersion">Older ObjVer (ie. "old ObjVer")</param>
        public ObjVerChanges(ObjVerEx laterVersion, ObjVerEx olderVersion) : this(laterVersion, olderVersion, false)
        {
        }
        /// <summary>
        /// Creates object and detects changes using <see cref="PropertyValueChange"/> class.
        /// </summary>
        /// <param name="laterVersion">Newer ObjVer (ie. "new ObjVer")</param>
        /// <param name="olderVersion">Older ObjVer (ie. "old ObjVer")</param>
        /// <param name="caseSensitive">If true, comparison uses case sensitive comparison.</param>
        public ObjVerChanges(ObjVerEx laterVersion, ObjVerEx olderVersion, bool caseSensitive)
        {
            if (laterVersion == null)
            {
                throw new ArgumentNullException("laterVersion");
            }

            this.NewVersion = laterVersion;
            // olderVersion is not checked, so a null value is handled like a missing previous
            // version.
            this.OldVersion = olderVersion;
            this.caseSensitive = caseSensitive;
            this.detectPropertyChanges();
        }

        /// <summary>
        /// Vault where the detection was done.
        /// </summary>
        public Vault Vault
        {
            get
            {
                return NewVersion.Vault;
            }
        }

        /// <summary>
        /// Filters changed properties that match the given argument
        /// </summary>
        /// <param name="props">MFIs to look for</param>
        /// <returns>True if any of the listed ones was changed, false otherwise</returns>
        public bool HasChanged(params MFIdentifier[] props)
        {
            if (props == null)
            {
                return false;
            }

            foreach (MFIdentifier arg in props)
            {
                if (arg != null)
                {
                    // Only the resolved property definition ID is compared against the recorded
                    // changes.
                    int ID = arg.Resolve(Vault, typeof(PropertyDef), false).ID;
                    // Changed builds a new filtered array on every read, so allProps is scanned
                    // once for each identifier.
                    foreach (PropertyValueChange pvch in Changed)
                    {
                        // Does the property (e.g. class, ID, whatever) match any of our properties:
                        if (pvch.PropertyDef == ID)
                        {
                            // One match among the listed identifiers is enough, so the remaining
                            // identifiers are not resolved.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Filters changed properties that match the given argument.
        /// </summary>
        /// <remarks>
        /// If only a single argument is given, which is an IEnumerable object
        /// (e.g. an array, list, or anything else that implements <see cref="IEnumerable"/>),
        /// objects are read from it instead. That is intended as the lone parameter list override.
        /// 
        /// If arguments are not in MFIdentifier format, <see cref="ExtensionMethods.ResolveID" />
        /// is used to resolve them.
        /// </remarks>
        /// <param name="props">MFIs to look for</param>
        /// <returns>True if any of the followed changed, false otherwise</returns>
        [Obsolete("Use overload with MFIdentifier type parameter(s) instead.")]
        public bool HasChanged(params object[] props)
        {
            // A null argument list means nothing was asked about, so it returns false instead of
            // throwing.
            if (props == null)
            {
                return false;
            }

            // Inline array detection:
            if (props.Length == 1 && props[0] is IEnumerable && !(props[0] is string))
            {
                props = ((IEnumerable)props[0]).Cast<object>().ToArray();
            }

            MFIdentifier[] args = new MFIdentifier[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                // Each argument is resolved through the vault whatever its form, so one mixed list
                // can hold IDs, aliases or other accepted values.
                args[i] = Vault.ResolveID(typeof(PropertyDef), props[i]);
            }

            // args is typed MFIdentifier[], so this call binds to the MFIdentifier overload and
            // does not recurse.
            return this.HasChanged(args);
        }

        /// <summary>
        /// List of changed properties
        /// </summary>
        public PropertyValueChange[] Changed
        {
            get
            {
                // Unchanged entries stay in allProps but are filtered out here.
                return allProps.Where(p => p.ChangeType != PropertyValueChangeType.Unchanged).ToArray();
            }
        }

        /// <summary>
        /// Returns the current (or newer) version of the object.
        /// </summary>
        public ObjVerEx NewVersion { get; private set; }
        /// <summary>
        /// Returns the old version of the object, or null if no older version was available.
        /// </summary>
        public ObjVerEx OldVersion { get; private set; }

        /// <summary>
        /// This holds one entry per property found in either version, unchanged ones included.
        /// </summary>
        private System.Collections.Generic.List<PropertyValueChange> allProps;
        private bool caseSensitive;


        /// <summary>
        /// Algorithm for property change detection
        /// </summary>
        private void detectPropertyChanges()
        {
            // The list is rebuilt from scratch, so calling this again does not duplicate entries.
            this.allProps = new System.Collections.Generic.List<PropertyValueChange>();

            // #1. Iterate all active properties
            // #2. Check whether the found property exists in the older document version
            // #3. Create the PVC object around the found instances
            // #3.5. If it doesn't; then this object is new.
            // #4. Iterate all properties from the old version
            // #5. Check if the new version has the property
            // #6. If it doesn't, then the property got removed.
            foreach (PropertyValue currentVersionPV in this.NewVersion.Properties)
            {
                // If OldVersion is null, we don't look to it
                if (OldVersion == null)
                {
                    this.allProps.Add(new PropertyValueChange(null, currentVersionPV));
                }
                else
                {
                    // The changed algorithm is based on the asserting property ID since some
                    // properties may be missing on either instance.

                    PropertyValue oldVersionPV = OldVersion.GetProperty(currentVersionPV.PropertyDef);

                    // Pairing is done by PropertyDef ID, not by position, so properties listed in
                    // a different order still match.
                    this.allProps.Add(new PropertyValueChange(oldVersionPV, currentVersionPV, this.caseSensitive));
                }
            }

            // Check whether the old version had a property which the new version doesn't
            if (OldVersion != null)
            {
                foreach (PropertyValue oldVersionPV in OldVersion.Properties)
                {
                    // Properties that exist in both versions were already added by the first loop.
                    // Only properties that disappeared are added here, so no property appears
                    // twice.
                    if (!NewVersion.HasProperty(oldVersionPV.PropertyDef))
                    {
                        // Add a new value change defined instance with an empty one:
                        this.allProps.Add(new PropertyValueChange(oldVersionPV, null));
                    }
                }
            }
        }
    }
}
