/*
 * Validates a connector declaration and its custom configuration, comparing against the previously
 * saved configuration when one is given, and returns errors and warnings as a lazily produced
 * sequence. ValidateConfiguration checks the authentication mode, then chains the findings of the
 * location checks, the checks on changes from the old settings, the backup-file checks and the
 * domain-controller check, in that order. The helpers share no state and only read the
 * configuration objects. Because every method here is an iterator, no check runs until the caller
 * enumerates the result.
 */
using CyviRel.ExternalConnectors.NetworkFolderConnector;
using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Win32Api.IO;
using CyviRel.Win32Api;
using System.Net.NetworkInformation;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration
{
    public static class ConfigurationValidator
    {
        /// <summary>
        /// If the caller stops enumerating early, only the findings produced so far have been
        /// computed. A null declaration skips the authentication check, and a null customConfig
        /// skips every configuration check, so passing both as null yields an empty sequence.
        /// </summary>
        public static IEnumerable<ValidationFinding> ValidateConfiguration(RepositoryConnectorDeclaration declaration, ConfigurationRoot customConfig, ConfigurationRoot oldCustomConfig)
        {
            // Only ActiveDirectory and Windows authentication are accepted. Any other mode yields
            // one error against the declaration's AuthenticationType slot.
            if (declaration != null
                && declaration.AuthenticationMode != ExtensionAuthenticationMode.ActiveDirectory
                && declaration.AuthenticationMode != ExtensionAuthenticationMode.Windows)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Error,
                    "Declaration",
                    "AuthenticationType",
                    "Configuration",
                    ErrorStrings.AuthenticationTypeNotValid);
            }

            if (customConfig != null)
            {
                foreach (var validationResult in ValidateLocations(customConfig))
                {
                    yield return validationResult;
                }

                foreach (var validationResult in ValidateLocationSettings(customConfig, oldCustomConfig))
                {
                    yield return validationResult;
                }

                foreach (var validationResult in ValidateBackupFile(customConfig))
                {
                    yield return validationResult;
                }

                // The domain controller name matters only when the flag is set. A null or empty
                // name with the flag on is an error, and with the flag off the name is ignored.
                if (customConfig.SearchFromSpecificDomainController && string.IsNullOrEmpty(customConfig.DomainController))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error, 
                        "CustomConfiguration", 
                        "SearchFromSpecificDomainController", 
                        "Configuration",
                        ErrorStrings.DomainControllerNeedsToBeSpecified);
                }
            }
        }

        /// <summary>
        /// Checks the single location or every entry of Locations, depending on LocationMode. A
        /// first pass checks each path on its own and records its host and whether it is local or
        /// remote. Checks across locations (host count, identities, duplicate paths, mixed access)
        /// run only in Multiple mode. The network-credentials warning at the end applies in both
        /// modes.
        /// </summary>
        private static IEnumerable<ValidationFinding> ValidateLocations(ConfigurationRoot customConfig)
        {
            // A null location entry or null path becomes "", so it is reported as an empty path
            // instead of failing later. This is a deferred query, so it runs again when it is
            // enumerated a second time for the duplicate-path check.
            var locationPathsToCheck = customConfig.LocationMode == LocationMode.Single
                ? new[] { customConfig.ConfigurationSingleLocation }
                : customConfig.Locations.Select(location => location?.Path ?? "");

            var invalidPathChars = Path.GetInvalidPathChars();

            var hostSet = new HashSet<string>();
            bool containsLocalLocation = false;
            bool containsRemoteLocation = false;
            foreach (var pathToCheck in locationPathsToCheck)
            {
                var configurationSlot = customConfig.LocationMode == LocationMode.Single
                    ? "ConfigurationSingleLocation"
                    : "Locations";

                if (string.IsNullOrEmpty(pathToCheck))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        configurationSlot,
                        "Configuration",
                        ErrorStrings.LocationPathEmpty);
                    // Skipping the remaining checks means an empty path adds no host and sets
                    // neither the local nor the remote flag.
                    continue;
                }

                // There is no continue here, so a path with illegal characters still goes through
                // the expansion checks below and can produce a second error.
                if (pathToCheck.Any(character => invalidPathChars.Contains(character)))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        configurationSlot,
                        "Configuration",
                        ErrorStrings.PathContainsIllegalChars);
                }

                var normalizedPath = pathToCheck.ToLower();
                // The path must already be in its expanded full form. Both sides are lowercased,
                // so only a difference other than letter case rejects the path.
                var expandedPath = FileApiWrapper.GetFullPathName(normalizedPath).ToLowerInvariant();

                if (normalizedPath != expandedPath)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        configurationSlot,
                        "Configuration",
                        ErrorStrings.PathNotAcceptable);
                }
                else if (FilePathUtilities.IsPathInvalidForConfig(pathToCheck))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        configurationSlot,
                        "Configuration",
                        ErrorStrings.PathNotAcceptable);
                }
                else
                {
                    // Only paths that pass both checks are counted. Lowercasing the host means
                    // "SRV1" and "srv1" count as one host.
                    var hostName = FilePathUtilities.GetHostName(pathToCheck).ToLowerInvariant();
                    hostSet.Add(hostName);
                    // Any accepted path that is not classified as remote counts as local.
                    if (FilePathUtilities.IsRemoteUncPath(pathToCheck, false))
                    {
                        containsRemoteLocation = true;
                    }
                    else
                    {
                        containsLocalLocation = true;
                    }
                }
            }

            if(customConfig.LocationMode == LocationMode.Multiple)
            {
                // Spanning more than one host is only a warning. For example, paths on "srv1" and
                // "SRV1" give one host and no warning, while paths on "srv1" and "srv2" give a
                // warning.
                if (hostSet.Count > 1)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Warning,
                        "CustomConfiguration",
                        "Locations",
                        "Configuration",
                        ErrorStrings.LocationsMustResideOnSameHost);
                }

                // Identities may not contain any invalid path character or either directory
                // separator.
                var invalidIdentityChars = invalidPathChars.Union(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                    .ToArray();

                // A null location or null identity becomes "". The list is materialized because it
                // is walked twice, once for the format checks and once for the duplicate check.
                var locationIdentities = customConfig.Locations.Select(loc => loc?.Identity ?? "").ToList();
                foreach (var pathToCheck in locationIdentities)
                {
                    // A blank identity gets only the empty error. Otherwise surrounding whitespace
                    // is checked. The invalid-character check below runs in both cases, so a
                    // single identity can produce two errors.
                    if (string.IsNullOrWhiteSpace(pathToCheck))
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "CustomConfiguration",
                            "Locations",
                            "Configuration",
                            ErrorStrings.IdentityCannotBeEmpty);
                    }
                    else if (string.Compare(pathToCheck, pathToCheck.Trim()) != 0)
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "CustomConfiguration",
                            "Locations",
                            "Configuration",
                            string.Format(ErrorStrings.IdentityCannotStartOrEndWithWhitespace, pathToCheck));
                    }

                    if (pathToCheck.Any(character => invalidIdentityChars.Contains(character)))
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "CustomConfiguration",
                            "Locations",
                            "Configuration",
                            string.Format(ErrorStrings.IdentityCannotContainInvalidCharacters, pathToCheck));
                    }
                }

                // Only the first occurrence of an identity is kept, so an identity listed three
                // times yields two errors. Empty identities also match each other, so two blank
                // identities produce a duplicate error in addition to their empty errors.
                var identityList = new List<string>();
                foreach (var identity in locationIdentities)
                {
                    // The path / identity already exists in the list, so it's not valid.
                    var identityExist = false;
                    // This is a linear scan with a case-insensitive invariant-culture comparison,
                    // so the cost grows with the square of the number of locations.
                    foreach (var usedIdentity in identityList)
                    {
                        var invariantcultureIgnoreCase = StringComparison.InvariantCultureIgnoreCase;
                        if (string.Compare(identity, usedIdentity, invariantcultureIgnoreCase) == 0)
                        {
                            identityExist = true;
                            break;
                        }
                    }

                    if (identityExist)
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "CustomConfiguration",
                            "Locations",
                            "Configuration",
                            string.Format(ErrorStrings.IdentityCannotBeUsedTwice, identity));
                    }
                    else
                        identityList.Add(identity);
                }

                var pathSet = new HashSet<string>();
                foreach (var pathToCheck in locationPathsToCheck)
                {
                    // The path / identity already exists in the list, so it's not valid.
                    if (!pathSet.Add(pathToCheck?.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant()))
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error,
                            "CustomConfiguration",
                            "Locations",
                            "Configuration",
                            string.Format(ErrorStrings.PathCannotBeUsedTwice, pathToCheck));
                    }
                }

                // Mixing accepted local and remote paths is only a warning, and only under
                // Automatic access.
                if ((customConfig.LocationAccessMode == LocationAccessMode.Automatic) && (containsLocalLocation && containsRemoteLocation))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Warning,
                        "CustomConfiguration",
                        "Location Type",
                        "Configuration",
                        ErrorStrings.LocationsBothLocalAndRemote);
                }

            }

            // This check sits outside the Multiple block, so it also applies in Single mode: any
            // accepted local path combined with NetworkCredentials access gives a warning.
            if ((customConfig.LocationAccessMode == LocationAccessMode.NetworkCredentials) && containsLocalLocation)
            {
                yield return new ValidationFinding(
                    ValidationFindingType.Warning,
                    "CustomConfiguration",
                    "Location Type",
                    "Configuration",
                    ErrorStrings.AccessWithNetworkCredentialsToLocalFolder);
            }
        }

        /// <summary>
        /// Compares the new settings with the saved ones. With no old configuration, nothing is
        /// yielded.
        /// </summary>
        private static IEnumerable<ValidationFinding> ValidateLocationSettings(ConfigurationRoot newCustomConfig, ConfigurationRoot oldCustomConfig)
        {
            if (oldCustomConfig != null)
            {
                var oldWasMultiple = oldCustomConfig.LocationMode == LocationMode.Multiple;
                var oldWasSingleWithPath = oldCustomConfig.LocationMode == LocationMode.Single
                                        && !string.IsNullOrEmpty(oldCustomConfig.ConfigurationSingleLocation);
                // Changing the mode is an error only if the old configuration was Multiple, or
                // Single with a non-empty path. For example, an old Single setting with an empty
                // path may switch to Multiple without error.
                if ((oldCustomConfig.LocationMode != newCustomConfig.LocationMode)
                 && (oldWasMultiple || oldWasSingleWithPath))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        "LocationMode",
                        "Configuration",
                        string.Format(
                            ErrorStrings.LocationModeCannotBeChanged));
                }
                else if (newCustomConfig.LocationMode == LocationMode.Multiple)
                {
                    // The identity check needs both location lists to be non-null and non-empty.
                    if ((oldCustomConfig.Locations != null) && (oldCustomConfig.Locations.Count > 0)
                     && (newCustomConfig.Locations != null) && (newCustomConfig.Locations.Count > 0))
                    {
                        // Maps each old identity to its path, both lowercased and with trailing
                        // separators trimmed. Old entries with a null identity are left out.
                        var oldPathsByIdentity = new Dictionary<string, string>();
                        foreach (var oldLocation in oldCustomConfig.Locations)
                        {
                            if (oldLocation.Identity != null)
                            {
                                oldPathsByIdentity.Add(
                                    oldLocation.Identity.ToLowerInvariant(),
                                    oldLocation.Path.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant());
                            }
                        }

                        foreach (var location in newCustomConfig.Locations)
                        {
                            var newIdentity = location?.Identity?.ToLowerInvariant();
                            var newPath = location?.Path?.TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
                            // Flags a path that was saved under a different identity, which means
                            // the identity of an existing folder was changed. For example, old
                            // "docs" → "\\srv\share\docs" with new "papers" → "\\srv\share\docs\"
                            // matches after trimming and yields an error. Keeping both the
                            // identity and the path, or using a new path, passes.
                            if (oldPathsByIdentity.Any(oldLoc => (oldLoc.Key != newIdentity) && oldLoc.Value == newPath))
                            {
                                yield return new ValidationFinding(
                                    ValidationFindingType.Error,
                                    "CustomConfiguration",
                                    "Locations",
                                    "Configuration",
                                    string.Format(ErrorStrings.IdentityCannotBeChanged, location.Path));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The backup prefix is checked only when UseBackupFile protection is selected.
        /// </summary>
        private static IEnumerable<ValidationFinding> ValidateBackupFile(ConfigurationRoot customConfig)
        {
            if (customConfig.DataIntegrityProtection.ProtectionMode == DataIntegrityProtectionMode.UseBackupFile)
            {
                if (string.IsNullOrEmpty(customConfig.DataIntegrityProtection.BackupFilePrefix))
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        "BackupFilePrefix",
                        "Configuration",
                        ErrorStrings.BackupPrefixEmpty);
                }

                var invalidCharacters = Path.GetInvalidFileNameChars();
                // The null-conditional with == true means a null prefix gets only the empty error
                // above. A non-empty prefix must contain only characters allowed in file names,
                // because it becomes part of backup file names.
                if (customConfig.DataIntegrityProtection.BackupFilePrefix?.Any(character => invalidCharacters.Contains(character)) == true)
                {
                    yield return new ValidationFinding(
                        ValidationFindingType.Error,
                        "CustomConfiguration",
                        "BackupFilePrefix",
                        "Configuration",
                        ErrorStrings.BackupPrefixNotValid);
                }
            }
        }
    }
}
