using System;
using SolviVio.Common;

namespace SolviVio
{
    /// <summary>
    /// A simple helper class for using shared logic associated with Flagged Features
    /// </summary>
    public class FlaggedFeatureHelper
    {

        /// <summary>
        /// Value name that holds the binary execution mode under a feature-flag key.
        /// </summary>
        public const string BINARY_EXEC_MODE_REGISTER_LABEL = "_BinaryExecutionMode";
        public const string REG_SERVER_FF_KEY_SEGMENT = "\\Server\\FeatureFlags";
        public const string REG_SERVERTOOLS_FF_KEY_SEGMENT = "\\ServerTools\\FeatureFlags";
        public const string REG_CLIENT_FF_KEY_SEGMENT = "\\Client\\FeatureFlags";

        /// <summary>
        /// The concept of AckMode is to opt-in to some features in a binary released at one maturity level without first upgrading the binary itself.
        ///  The main principle behind AckMode is: 
        ///  
        ///     -> A current execution mode should run the same features as its respective release.
        ///  
        /// For example, as actions are not flagged in a Production release, we can consider a current execution mode of Production
        /// to run all non-flagged actions, and therefore, leave the execution mode at the default value should run the expected behaviors for that application maturity.
        /// 
        /// On the other hand, by setting the current execution mode to Alpha, we are saying that we want the binary to
        /// run as if it were an Alpha binary, which would result in all flagged features at the Alpha maturity to run in addition to
        /// all Production features that are released with the Alpha version of the app.
        /// 
        /// Likewise, by setting the execution mode at the Development level, we are opting in to *all* features that are in development mode.
        /// 
        /// The current execution mode of Off doesn't really make sense and therefore is treated like the default value of Prod.
        /// </summary>
        public static bool AckMode(string mfVersion, string featureName, string regKey)
        {
            // A missing or unreadable mode falls back to Prod.
            var currentBinaryExecMode = TryReadingRegisterSetting(mfVersion, BINARY_EXEC_MODE_REGISTER_LABEL, regKey);
            if (currentBinaryExecMode == MFFeatureFlagMaturity.Unspecified)
            {
                currentBinaryExecMode = MFFeatureFlagMaturity.Prod;
            }

            //If the mode has been set to Off then treat it as if it were Prod
            if (currentBinaryExecMode == MFFeatureFlagMaturity.Off)
            {
                currentBinaryExecMode = MFFeatureFlagMaturity.Prod;
            }

            // With no override, the feature stays Unspecified and is accepted only in Dev mode.
            MFFeatureFlagMaturity featureMaturity = MFFeatureFlagMaturity.Unspecified;
            //Check if there is a feature flag set for this specific action overriding the maturity default
            var featureMaturityLevelOverride = TryReadingRegisterSetting(mfVersion, featureName, regKey);
            if (featureMaturityLevelOverride != MFFeatureFlagMaturity.Unspecified)
            {
                featureMaturity = featureMaturityLevelOverride;
            }

            // Each mode accepts features at its own level or more mature: Dev accepts all, Alpha
            // accepts Alpha and Prod, Prod accepts only Prod.
            switch (currentBinaryExecMode)
            {
                case MFFeatureFlagMaturity.Dev: //In Dev, ack everything
                    return true;

                case MFFeatureFlagMaturity.Alpha:
                    if (featureMaturity == MFFeatureFlagMaturity.Alpha || featureMaturity == MFFeatureFlagMaturity.Prod)
                    {
                        return true;
                    }
                    break;

                case MFFeatureFlagMaturity.Prod:
                    if (featureMaturity == MFFeatureFlagMaturity.Prod)
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }


        /// <summary>
        /// Returns Unspecified when the value is missing, unreadable or not one of the four exact
        /// uppercase strings.
        /// </summary>
        internal static MFFeatureFlagMaturity TryReadingRegisterSetting(string mfVersion, string featureName, string regKey)
        {
            try
            {
                // Keys live under the given version's subkey followed by a segment such as
                // \Server\FeatureFlags.
                var mfilesRegKey = "Software\\Motive\\M-Files\\" + mfVersion + regKey;
                var value = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.RegistryAccessFlags.SystemNative, mfilesRegKey, featureName);

                if (value != null && value.GetValue() != null)
                {
                    var currentExecMode = value.GetValue().ToString();

                    // The match is case-sensitive; "Prod" would be treated as Unspecified.
                    switch (currentExecMode)
                    {
                        case "OFF":
                            return MFFeatureFlagMaturity.Off;
                        case "DEV":
                            return MFFeatureFlagMaturity.Dev;
                        case "ALPHA":
                            return MFFeatureFlagMaturity.Alpha;
                        case "PROD":
                            return MFFeatureFlagMaturity.Prod;

                    }
                }
            }
            catch (Exception)
            {
                
            }

            //If no value found, return the default of the app starting executionmode
            return MFFeatureFlagMaturity.Unspecified;
        }


        /// <summary>
        /// Returns the raw registry text without validating it, or empty if the value is missing or
        /// cannot be read.
        /// </summary>
        public static string GetServerBinaryExecutionMode(string mfVersion)
        {
            //hardcoded config 
            var mfilesRegKey = REG_SERVER_FF_KEY_SEGMENT;

            try
            {
                var mfServerRegKey = "Software\\Motive\\M-Files\\" + mfVersion + mfilesRegKey;
                var value = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.RegistryAccessFlags.SystemNative, mfServerRegKey, BINARY_EXEC_MODE_REGISTER_LABEL);

                if (value != null && value.GetValue() != null)
                {
                    return value.GetValue().ToString();
                }
            }
            catch(Exception)
            {

            }
            return "";
        }

        /// <summary>
        /// Returns the override in uppercase, e.g. "ALPHA", or empty when none is set.
        /// </summary>
        public static string GetServerFeatureFlagMaturityLevelOverride(string mfVersion, string featureName)
        {
            var featureMaturityLevelOverride = TryReadingRegisterSetting(mfVersion, featureName, REG_SERVER_FF_KEY_SEGMENT);
            if (featureMaturityLevelOverride != MFFeatureFlagMaturity.Unspecified)
            {
                return featureMaturityLevelOverride.ToString("g").ToUpperInvariant();
            }

            return "";
        }

    }
}
