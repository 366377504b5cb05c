namespace CyviRel.Common.Definitions
{
    /// <summary>
    /// Helpers for selecting the System.Memory assembly version to use in an m-files task
    /// Allows the task to prefer a newer shared System.Memory over an older app-local copy.
    /// </summary>
    public static class SystemMemoryVersionSelector
    {
        /// <summary>
        /// Candidate System.Memory assembly discovered from a specific location.
        /// </summary>
        public struct Candidate
        {
            /// <summary>
            /// Bind path/location classification for the candidate.
            /// </summary>
            public CandidateLocation Location { get; }

            /// <summary>
            /// Assembly version of the candidate.
            /// </summary>
            public System.Version Version { get; }

            /// <summary>
            /// Initializes a new <see cref="Candidate"/> instance.
            /// </summary>
            /// <param name="location">Candidate location classification.</param>
            /// <param name="version">Candidate assembly version.</param>
            public Candidate(CandidateLocation location, System.Version version)
            {
                // Candidate is a value type, so default(Candidate) has a null Version and
                // AppDirectory as its location.
                Location = location;
                Version = version;
            }
        }

        /// <summary>
        /// Supported candidate locations for System.Memory selection.
        /// </summary>
        public enum CandidateLocation
        {
            /// <summary>
            /// The task app directory.
            /// </summary>
            AppDirectory,

            /// <summary>
            /// Shared runtime bind path for the host task.
            /// Note: This path should be the path to the runtime directory currently running the task (eg. cyvirel\bin).
            /// </summary>
            CyviRelBinAnyCpu
        }

        /// <summary>
        /// Checks whether the requested assembly name is the System.Memory assembly.
        /// </summary>
        /// <param name="assemblyName">Assembly name to evaluate.</param>
        /// <returns><see langword="true"/> if the assembly is System.Memory.</returns>
        public static bool IsSystemMemoryAssemblyName(string assemblyName)
        {
            // Ordinal, case-insensitive match on the simple name only; a full display name with
            // version or culture does not match.
            return string.Equals(assemblyName, "System.Memory", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Selects the newer System.Memory candidate between app-directory and m-files bind path values.
        /// </summary>
        /// <param name="appDirCandidate">Candidate from task app directory.</param>
        /// <param name="cyvirelCandidate">Candidate from m-files bind path.</param>
        /// <param name="requestedVersion">Assembly version requested by the caller.</param>
        /// <returns>The preferred candidate, or <see langword="null"/> when neither meets the requested version.</returns>
        public static Candidate? SelectNewerCandidate(Candidate? appDirCandidate, Candidate? cyvirelCandidate, System.Version requestedVersion)
        {
            var appDirSatisfies = appDirCandidate.HasValue && appDirCandidate.Value.Version >= requestedVersion;
            var cyvirelSatisfies = cyvirelCandidate.HasValue && cyvirelCandidate.Value.Version >= requestedVersion;

            if (appDirSatisfies && cyvirelSatisfies)
            {
                // On a tie the app-directory copy wins, so equal versions never switch to the
                // shared bind path copy.
                return appDirCandidate.Value.Version >= cyvirelCandidate.Value.Version
                    ? appDirCandidate
                    : cyvirelCandidate;
            }

            if (appDirSatisfies)
            {
                return appDirCandidate;
            }

            if (cyvirelSatisfies)
            {
                return cyvirelCandidate;
            }

            return null;
        }
    }
}
