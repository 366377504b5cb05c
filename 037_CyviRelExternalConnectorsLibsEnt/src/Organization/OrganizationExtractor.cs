/*
 * Finds organization names in text in two passes. First, four weighted regexes run in parallel,
 * and each hit is trimmed of a leading article and has its span recomputed. A hit is kept only if
 * the confidence calculator accepts it and it has one to five words outside the organization
 * terms. Second, suffix-stripped forms and acronyms of those hits are loaded into a phrase state
 * machine, and alias hits that overlap no earlier hit are added. OrganizationKeywordUtils loads
 * its word lists from an embedded JSON resource on first use, and OrganizationMerger uses its
 * acronyms to map short forms onto full normalized names.
 */
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.PhraseMatch;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Properties;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Utils;
using CyviRel.ExternalConnectors.Libs.StringUtilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Organization
{

    public class OrganizationExtractor
    {
        private readonly uint timeoutInSeconds;
        public string SourceName { get; set; }

        private readonly IList<WeightedPattern> orgPatterns;
        private readonly OrganizationConfidenceCalculator<EntityAnnotation> orgConfidenceCalculator;

        public OrganizationExtractor(string sourceName, uint timeoutInSeconds)
        {
            SourceName = sourceName;
            // Zero becomes ten seconds. The value is both each regex's timeout and the time budget
            // checked before alias matching.
            this.timeoutInSeconds = timeoutInSeconds == 0 ? 10 : timeoutInSeconds;
            orgConfidenceCalculator = new OrganizationConfidenceCalculator<EntityAnnotation>();
            // Each weight of 0.85 becomes the starting confidence of that pattern's hits. The last
            // pattern inserts OrgPrefixes entries as alternatives in a lookbehind, so building it
            // runs OrganizationKeywordUtils' static constructor. Its doubled braces are
            // interpolation escapes for \p{Ll}, \p{Lu}, \p{L} and {1,4}.
            orgPatterns = new List<WeightedPattern>
            {
                // "organization indicator word" greedy followed by some capitalized words and optional ampersands, optional indicators such as "and", "the", "of"
                new WeightedPattern(@"\b((International|INTERNATIONAL)\s)?(University|UNIVERSITY|College|COLLEGE|School|SCHOOL|Institute|INSTITUTE|Faculty|FACULTY|Department|DEPARTMENT|Board|BOARD|Court|COURT|Association|ASSOCIATION|Ass'n|Government|GOVERNMENT|National\sBank|NATIONAL\sBANK|Royal\sBank|ROYAL\sBANK|Union|UNION|US\sDepartment|US\sDept\.)((\s(of|OF|the|THE)){1,2}(\s\p{Lu}[\p{L}'\-]+)+){1,7}\b", 0.85),
                new WeightedPattern(@"\b(\p{Lu}[\p{L}'\-]+ ((&|and|AND) )?){1,7}(University|UNIVERSITY|College|COLLEGE|Institute|INSTITUTE|National\sBank|NATIONAL\sBANK|Royal\sBank|ROYAL\sBANK|School\sDistrict|SCHOOL\sDISTRICT)\b", 0.85),

                // A catch-all approach that safely detects company names that end with specific company org suffixes, most importantly LTD, but also things like INCORPORATED and LLC.
                new WeightedPattern(@"\b(\p{Ll}?\p{Lu}[\p{L}'\-\.]+( (&|of|OF|and|AND|for|FOR)?)?){1,7},? ((a\.s\.|A\.S\.|Ab\.|AB\.|Assoc\.|ASSOC\.|B\.V\.|C\.V\.|Co\.|CO\.|Corp\.|CORP\.|e\.U\.|e\.V\.|F\.P\.|Inc\.|INC\.|L\.L\.C\.|L\.L\.P\.|LDA\.|L\.P\.|Ltd\.|LTD\.|Ltda\.|LTDA\.|Ltee\.|LTEE\.|Ltée\.|LTÉE\.|m\.b\.H\.|N\.V\.|o\.o\.|O\.O\.|P\.L\.|P\.L\.C\.|P\.L\.L\.C\.| r\.l\.|R\.L\.|S\.A\.|S\.A\.S\.|S\.L\.|S\.L\.U\.|S\.N\.C\.|S\.P\.A\.|S\.R\.L\.|s\.r\.o\.|S\.R\.O\.|V\.O\.F\.)(?!\S)|(Ab|AB|Abp|ABP|AG|ApS|Ay|BV|CV|ETF|FI|GbR|GmbH|GMBH|Grp|GRP|Inc|INC|Ky|LLC|LLP|LDA|LP|Ltd|LTD|Ltda|LTDA|Ltee|LTEE|Ltée|LTÉE|mbH|nv|OG|OÜ|Oy|OY|Oyj|OYJ|PL|PLC|PLLC|S\.A|SA|SAS|SL|SLU|SNC|S\.R\.L|SRL|sro|SRO|SPC|SVC|VOF|Aktiebolag|AKTIEBOLAG|Assoc|ASSOC|Association|ASSOCIATION|Cooperativa|COOPERATIVA|Corporation|CORPORATION|Foundation|FOUNDATION|Holding|HOLDING|Incorporated|INCORPORATED|Limitada|LIMITADA|Limitata|LIMITATA|Limited|LIMITED|Limitée|LIMITÉE|Organization|Osakeyhtiö|OSAKEYHTIÖ|Society)\b)", 0.85),

                // Capture one to four capitalized words or abbreviations following indicator
                new WeightedPattern($@"(?<=\b({string.Join("|", OrganizationKeywordUtils.OrgPrefixes)}))(\s\p{{Ll}}?\p{{Lu}}[\p{{L}}'\-\.]+){{1,4}}\b", 0.85),
            };
        }

        /// <summary>
        /// Returns pattern hits first and then alias hits, with at most matchLimit in total; with
        /// no limit the cap is int.MaxValue. Alias matching is skipped once the pattern pass alone
        /// has used up the timeout.
        /// </summary>
        public IList<EntityAnnotation> ExtractEntities(string preprocessedText, string filePath, CultureInfo cultureInfo, int? matchLimit = null)
        {
            var entities = new List<EntityAnnotation>();
            var stopWatch = Stopwatch.StartNew();
            var limit = matchLimit ?? int.MaxValue;

            entities.AddRange(MatchPatterns(preprocessedText, "Organization", limit));
            if (entities.Count >= limit)
            {
                return entities;
            }

            // The remainder is what alias matching may add: a limit of 10 with 4 pattern hits
            // leaves 6.
            limit -= entities.Count;
            if (stopWatch.ElapsedMilliseconds < timeoutInSeconds * 1000)
            {
                entities.AddRange(MatchAliases(entities, preprocessedText, limit));
            }

            return entities;
        }

        /// <summary>
        /// Wraps each phrase-machine hit as an annotation with confidence 1.0 over the hit's start
        /// and end indexes.
        /// </summary>
        private IList<EntityAnnotation> MatchList(PhraseStateMachine psm, string text, string type)
        {
            return psm.FindMatches(text, t => new EntityAnnotation(t.OutputText, type, SourceName, t.StartIndex, t.EndIndex, 1.0));
        }

        private ISet<EntityAnnotation> MatchAliases(IList<EntityAnnotation> companies, string text, int matchLimit)
        {
            // Phrases are loaded between SetBulkLoad and CalcFailureAfterBulkLoad, and matching
            // runs only after that final call.
            var aliasMatcher = new PhraseStateMachine();
            aliasMatcher.SetBulkLoad();
            aliasMatcher.ReturnAfterAddition = false;
            foreach (var company in companies)
            {
                // The stripped name is added only when stripping changed it and its last word
                // isn't a stop word, so "Acme Oy" contributes "Acme" if the resource lets Oy be
                // dropped.
                var aliasNoSuffix = OrganizationKeywordUtils.RemoveSuffix(company.Text);
                var aliasTokens = EntityExtractorUtils.Tokenize(aliasNoSuffix);
                if (!company.Text.Equals(aliasNoSuffix)
                    && !OrganizationKeywordUtils.StopWords.Contains(aliasTokens[aliasTokens.Length - 1]))
                {
                    aliasMatcher.AddPhrase("1", aliasNoSuffix, "", 1.0);
                }

                // Acronyms shorter than three letters come back empty and are skipped, as are
                // acronyms that are stop words.
                var acronym = OrganizationKeywordUtils.GenerateAcronym(company.Text);
                if (!string.IsNullOrWhiteSpace(acronym)
                    && !OrganizationKeywordUtils.StopWords.Contains(acronym))
                {
                    aliasMatcher.AddPhrase("1", acronym, "", 1.0);
                }
            }
            aliasMatcher.CalcFailureAfterBulkLoad();

            var aliasMatches = MatchList(aliasMatcher, text, "Organization");

            // EntityAnnotation doesn't override equality, so the set keeps every hit, including
            // the same text found at different places.
            var results = new HashSet<EntityAnnotation>();
            // Spans are half-open, so an alias at 10–14 overlaps a name at 0–20 and is dropped,
            // while one starting exactly at a name's End is kept. This stops parts of already
            // found names from being reported twice.
            foreach (var aliasMatch in aliasMatches)
            {
                var included = false;
                var aliasOccurrence = aliasMatch.Occurrences[0];
                foreach (var company in companies)
                {
                    foreach (var companyOccurrence in company.Occurrences)
                    {
                        if (aliasOccurrence.End > companyOccurrence.Begin
                            && aliasOccurrence.Begin < companyOccurrence.End)
                        {
                            included = true;
                            break;
                        }
                    }

                    if (included)
                    {
                        break;
                    }
                }

                if (!included)
                {
                    results.Add(aliasMatch);
                    // IsFinal tells OrganizationMerger not to strip a suffix from this text again.
                    aliasOccurrence.IsFinal = true;
                    if (results.Count >= matchLimit)
                    {
                        break;
                    }
                }
            }
            return results;
        }

        private IEnumerable<EntityAnnotation> MatchPatterns(string text, string type, int matchLimit)
        {
            // Patterns run concurrently, so hits go into a thread-safe bag and their order varies
            // between runs. Overlapping hits from different patterns are all kept.
            var results = new ConcurrentBag<EntityAnnotation>();

            Parallel.ForEach(orgPatterns, weightedPattern =>
            {
                try
                {
                    var timeout = TimeSpan.FromSeconds(timeoutInSeconds);
                    // ExplicitCapture stops the unnamed groups from capturing, because only the
                    // whole match is used. A timeout ends only that pattern and keeps the hits it
                    // already added.
                    var matches = Regex.Matches(text, weightedPattern.Pattern, RegexOptions.ExplicitCapture, timeout);
                    foreach (Match match in matches)
                    {
                        var entity = match.Value;
                        var begin = match.Index;
                        var end = begin + match.Length;
                        if (this.PostProcessRegex(text, ref entity, ref begin, ref end))
                        {
                            var annotation = new EntityAnnotation(entity, type, SourceName, begin, end, weightedPattern.Weight);
                            this.ReviseConfidence(annotation);
                            // Annotations that ReviseConfidence set to zero are dropped.
                            if (annotation.Confidence > 0.0)
                            {
                                results.Add(annotation);
                            }

                            // The count covers all patterns, so other threads may push it past the
                            // limit before they check it. Take then trims the surplus.
                            if (results.Count >= matchLimit)
                            {
                                return;
                            }
                        }
                    }
                }
                catch (RegexMatchTimeoutException) { }
            });

            return results.Take(matchLimit);
        }

        /// <summary>
        /// Trims whitespace and one leading "the", "an" or "a", then finds the remaining text
        /// inside the original span to correct the offsets. "The Acme Group Ltd" matched at 5–23
        /// becomes "Acme Group Ltd" at 9–23. Returns false when the calculator rejects the text or
        /// nothing is left.
        /// </summary>
        private bool PostProcessRegex(string text, ref string entity, ref int begin, ref int end)
        {
            entity = entity.Trim();

            var entityLower = entity.ToLowerInvariant();
            if (entityLower.StartsWith("the "))
            {
                entity = entity.Substring(4);
            }
            else if (entityLower.StartsWith("an "))
            {
                entity = entity.Substring(3);
            }
            else if (entityLower.StartsWith("a "))
            {
                entity = entity.Substring(2);
            }

            begin += text.Substring(begin, end - begin).IndexOf(entity);
            end = begin + entity.Length;

            if (!orgConfidenceCalculator.IsCandidateOrganization(entity))
            {
                return false;
            }

            return !string.IsNullOrEmpty(entity);
        }

        /// <summary>
        /// This function revises the confidence of the entity by calculating whether it should be treated as an organization or not.
        /// </summary>
        private void ReviseConfidence(EntityAnnotation entity)
        {
            // Zeroes confidence when no token, or more than five tokens, fall outside OrgTerms.
            // Three tokens with one organization term leave two and keep 0.85, while text made
            // only of organization terms is dropped.
            var terms = EntityExtractorUtils.Tokenize(entity.Text);

            var companyTermCount = CountCompanyTerms(terms);
            var remainingTerms = terms.Length - companyTermCount;
            if (remainingTerms < 1)
            {
                entity.Confidence = 0.0;
                return;
            }

            if (remainingTerms > 5)
            {
                entity.Confidence = 0.0;
            }
        }

        private int CountCompanyTerms(string[] terms)
        {
            var count = 0;
            foreach (var term in terms)
            {
                // OrgTerms ignores case and also holds every configured suffix, so "LTD" and "Ltd"
                // both count.
                if (OrganizationKeywordUtils.OrgTerms.Contains(term))
                {
                    ++count;
                }
            }

            return count;
        }
    }

    public static class OrganizationKeywordUtils
    {
        public static readonly HashSet<string> OrgPrefixes;
        public static readonly HashSet<string> OrgTerms;
        public static readonly HashSet<string> StopWords;
        public static readonly HashSet<string> CaseSensitiveOrgSuffixes;
        public static readonly HashSet<string> CaseInsensitiveOrgSuffixes;
        public static readonly Dictionary<string, bool> ValidWithoutSuffixBySuffix;
        public static readonly HashSet<string> FriendlyOrgSuffixes;

        /// <summary>
        /// Reads the embedded resource as UTF-8 JSON once, before any member is first used.
        /// Prefixes, terms and stop words compare ignoring case, and each suffix goes into either
        /// the case-insensitive or the exact-case set according to its flag.
        /// </summary>
        static OrganizationKeywordUtils()
        {
            OrgPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            OrgTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            CaseSensitiveOrgSuffixes = new HashSet<string>();
            CaseInsensitiveOrgSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            ValidWithoutSuffixBySuffix = new Dictionary<string, bool>();

            FriendlyOrgSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var configurationJson = Encoding.UTF8.GetString(Resources.org_resources);
            var orgConfiguration = JsonConvert.DeserializeObject<OrganizationConfiguration>(configurationJson);
            StopWords.UnionWith(orgConfiguration.Stopwords);
            OrgPrefixes.UnionWith(orgConfiguration.Prefixes);
            OrgTerms.UnionWith(orgConfiguration.Terms);

            foreach (var orgSuffix in orgConfiguration.Suffixes)
            {
                var suffix = orgSuffix.Suffix;

                if (orgSuffix.IsCaseInsensitive)
                {
                    CaseInsensitiveOrgSuffixes.Add(suffix);
                    // Case-insensitive suffixes are keyed in lower case, so RemoveSuffix finds
                    // them by lowering the token. Add throws on a repeated key, which fails the
                    // whole type initializer.
                    ValidWithoutSuffixBySuffix.Add(suffix.ToLower(), orgSuffix.IsValidWithoutSuffix);
                }
                else
                {
                    CaseSensitiveOrgSuffixes.Add(suffix);
                    ValidWithoutSuffixBySuffix.Add(suffix, orgSuffix.IsValidWithoutSuffix);
                }

                if (orgSuffix.IsValidWithOtherSuffixes)
                {
                    FriendlyOrgSuffixes.Add(suffix);
                }

                // This makes every suffix count as an organization term in ReviseConfidence.
                if (!OrgTerms.Contains(suffix))
                {
                    OrgTerms.Add(suffix);
                }
            }
        }

        /// <summary>
        /// Checks the case-insensitive set first. With ignoreCase, the exact-case set is copied
        /// into a new case-insensitive set on every call.
        /// </summary>
        public static bool IsSuffix(string term, bool ignoreCase = false)
        {
            if (CaseInsensitiveOrgSuffixes.Contains(term))
            {
                return true;
            }

            if (ignoreCase)
            {
                return new HashSet<string>(CaseSensitiveOrgSuffixes, StringComparer.OrdinalIgnoreCase).Contains(term);
            }

            return CaseSensitiveOrgSuffixes.Contains(term);
        }

        /// <summary>
        /// Removes the last word only if it is a known suffix marked valid without suffix, then
        /// trims and drops any comma left before it. With Inc so marked, "Acme, Inc" becomes
        /// "Acme," and then "Acme".
        /// </summary>
        public static string RemoveSuffix(string text)
        {
            var result = text;
            var tokens = new Regex(@"\s+|,\s*", RegexOptions.None, TimeSpan.FromSeconds(2)).Split(result);
            var lastToken = tokens[tokens.Length - 1];
            var isCaseSensitiveSuffix = CaseSensitiveOrgSuffixes.Contains(lastToken);
            var isCaseInsensitiveSuffix = CaseInsensitiveOrgSuffixes.Contains(lastToken);
            if (isCaseSensitiveSuffix || isCaseInsensitiveSuffix)
            {
                var isValidIndividually = false;
                if (isCaseInsensitiveSuffix)
                {
                    ValidWithoutSuffixBySuffix.TryGetValue(lastToken.ToLower(), out isValidIndividually);
                }
                else
                {
                    ValidWithoutSuffixBySuffix.TryGetValue(lastToken, out isValidIndividually);
                }

                if (isValidIndividually)
                {
                    result = result.Substring(0, result.Length - lastToken.Length).Trim();
                    if (result.EndsWith(","))
                    {
                        result = result.Substring(0, result.Length - 1).Trim();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Generate an acronym from all the capitalized words
        /// </summary>
        public static string GenerateAcronym(string text)
        {
            // Takes the first letter of each word that starts in uppercase after suffix removal.
            // "North Atlantic Trading Oy" gives "NAT" if Oy is removed and "NATO" if not, and
            // fewer than three letters give an empty string.
            var acronym = "";
            var words = RemoveSuffix(text).SplitByWhitespace();
            foreach (var word in words)
            {
                if (!string.IsNullOrEmpty(word) && char.IsUpper(word, 0))
                {
                    acronym += word[0];
                }
            }
            if(acronym.Length < 3)
            {
                acronym = "";
            }
            return acronym;
        }
    }

    public class OrganizationMerger<T> : DefaultMerger<T> where T : EntityAnnotation
    {
        public OrganizationMerger()
        {
        }

        /// <summary>
        /// Builds acronym-to-name pairs before delegating. The first occurrence that produces a
        /// given acronym wins.
        /// </summary>
        public override List<T> Merge(List<T> input)
        {
            // For every org name acronym (only in capitals) get the longer org name and po as normalized value
            var orgNamesByAcronym = new Dictionary<string, string>();
            foreach (var crtAnnotation in input)
            {
                foreach (var crtOccurence in crtAnnotation.Occurrences)
                {
                    var acronym = OrganizationKeywordUtils.GenerateAcronym(crtOccurence.Text);
                    if (!string.IsNullOrWhiteSpace(acronym) && !orgNamesByAcronym.ContainsKey(acronym))
                    {
                        orgNamesByAcronym.Add(acronym, NormalizeOrgName(crtOccurence));
                    }
                }
            }

            // Before merging, try to replace every org acronym (only in capitals) with its full org name
            Normalizer = occurrence => orgNamesByAcronym.ContainsKey(occurrence.Text)
                ? orgNamesByAcronym[occurrence.Text]
                : NormalizeOrgName(occurrence);

            // Normalizer must be set before this call, and the setting stays on the instance
            // afterwards. An occurrence whose text exactly and case-sensitively equals an acronym
            // key takes that full name's normalized form, so "NAT" groups with "North Atlantic
            // Trading Oy".
            return base.Merge(input);
        }

        /// <summary>
        /// Alias hits marked IsFinal keep their text. Other names lose a removable suffix first,
        /// then go through the shared string normalizer.
        /// </summary>
        private string NormalizeOrgName(EntityAnnotationOccurrence annotation)
        {
            var nameTextNoSuffix = annotation.IsFinal ? annotation.Text : OrganizationKeywordUtils.RemoveSuffix(annotation.Text);
            return EntityExtractorUtils.GetStringNormalizer()(nameTextNoSuffix);
        }
    }
}
