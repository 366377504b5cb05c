/*
 * Parses a dotted JSON path template whose segments may hold named placeholders such as <name> and
 * trailing array wildcards [*]. SelectMatchingTokens finds source tokens that fit the template,
 * running a broad Json.NET SelectTokens search with placeholders turned into wildcards and
 * filtering the hits with the regex from GetPathMatcher. ResolveSettablePath takes a source
 * template and one concrete source path and builds the concrete target path for that value. It
 * reads placeholder values from the path or from the source document and may insert objects into
 * the target so array indexes are concrete. Placeholder and wildcard positions are computed once
 * in the constructor.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace SolviVio.Configuration.JsonMapping
{
    public class JsonPathInfo
    {
        /// <summary>
        /// The lazy match makes "&lt;a&gt;_&lt;b&gt;" yield the two names a and b rather than one
        /// name spanning both.
        /// </summary>
        public static Regex PlaceholderPattern { get; private set; } = new Regex(@"<(.+?)>");

        public string[] Segments { get; private set; }

        /// <summary>
        /// Rebuilt from the normalized segments, so it has no "$." prefix and bracketed keys appear
        /// dotted: "$.a['b.c']" becomes "a.b_c".
        /// </summary>
        public string Path => string.Join(".", Segments);

        public bool ContainsPlaceholders => placeholdersBySegmentIndex.Count > 0;

        /// <summary>
        /// Maps segment index to placeholder names, with entries only for segments that contain at
        /// least one placeholder.
        /// </summary>
        private Dictionary<int, string[]> placeholdersBySegmentIndex;

        /// <summary>
        /// Only its length is read, in ResolveSettablePath.
        /// </summary>
        private int[] arrayWildCardSegmentIndexes;

        /// <summary>
        /// Bracketed keys are rewritten in dotted form with their own periods turned into
        /// underscores, so the split on '.' cannot cut a key apart; a leading "$." or "." is then
        /// dropped. Example: "$.a['b.c'].d" becomes "$.a.b_c.d", then "a.b_c.d", giving [a, b_c,
        /// d]. "items[*]" has no quotes and stays in one segment.
        /// </summary>
        public static string[] GetSegments(string path)
        {
            foreach(Match match in Regex.Matches(path, @"\['(.*?)'\]"))
            {
                string key = match.Groups[1].Value.Replace(".", "_"); // avoid periods in groups
                path = path.Replace(match.Value, $@".{key}");
            }

			if (path.StartsWith("$."))
				path = path.Substring(2);
			else if (path.StartsWith("."))
				path = path.Substring(1);

            return path.Split('.');
        }
        
        public static Dictionary<int, string[]> ResolvePlaceholders(string path)
        {
            return ResolvePlaceholders(GetSegments(path));
        }

        /// <summary>
        /// For example, "a.&lt;x&gt;_&lt;y&gt;.b" gives {1: [x, y]}.
        /// </summary>
        public static Dictionary<int, string[]> ResolvePlaceholders(string[] pathSegments)
        {
            var result = new Dictionary<int, string[]>();

            for(int i = 0; i < pathSegments.Length; i++)
            {
                var placeholders = ResolveSegmentPlaceholders(pathSegments[i]);
                if (placeholders != null)
                    result.Add(i, placeholders);
            }

            return result;
        }

        /// <summary>
        /// Returns the placeholder names in order of appearance, or null when there are none.
        /// </summary>
        public static string[] ResolveSegmentPlaceholders(string segment)
        {
            var matches = PlaceholderPattern.Matches(segment);
            if (matches != null && matches.Count > 0)
            {
                var result = new List<string>();

                foreach(Match match in matches)
                    result.Add(match.Groups[1].Value);

                return result.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Null, empty or whitespace-only paths throw ArgumentNullException.
        /// </summary>
        public JsonPathInfo(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path));

            Segments = GetSegments(path);
            placeholdersBySegmentIndex = ResolvePlaceholders(Segments);
            arrayWildCardSegmentIndexes = ResolveSegmentsWithWildCardArrayIndexes(Segments);
        }

        /// <summary>
        /// For "groups.&lt;name&gt;.value" the search runs "groups.*.value". If groups is an array,
        /// "*" also hits "groups[0].value", and the matcher drops that token because a placeholder
        /// must match a property name. Errors are rethrown wrapped with both paths.
        /// </summary>
        public IEnumerable<JToken> SelectMatchingTokens(JObject jsonObj)
        {
            var searchPath = GetTokenSearchPath();
            var pathMatcher = GetPathMatcher();
            var results = new List<JToken>();

            try
            {
                foreach(var token in jsonObj.SelectTokens(searchPath))
                {
                    if (pathMatcher.IsMatch(token.Path))
                        results.Add(token);
                }
            }
            catch(Exception e)
            {
                throw new Exception("Error resolving tokens in source to map.\n" +
                    $"Path: {this.Path}\nSearch Path: {searchPath}", e);
            }

            return results;
        }

        /// <summary>
        /// "a.&lt;n&gt;.items[*]" gives "a.*.items[*]" and "a.&lt;n&gt;[*]" gives "a.*[*]". Working
        /// on a clone keeps Segments unchanged.
        /// </summary>
        public string GetTokenSearchPath()
        {
            string[] segments = (string[])Segments.Clone();

            foreach(var idx in placeholdersBySegmentIndex.Keys)
                segments[idx] = SegmentHasArrayWildCard(segments[idx]) ? "*[*]" : "*";

            return string.Join(".", segments);
        }

        /// <summary>
        /// For "a.&lt;n&gt;.items[*].v", dots are escaped and "[*]" becomes a digit index. A
        /// placeholder after a dot becomes a group accepting ".name" or "['any key']", and any
        /// other placeholder becomes a run without '.', '[' or '&lt;'. The result is anchored at
        /// both ends. The dotted-placeholder rule relies on dots already being escaped, so the
        /// replacement order matters.
        /// </summary>
        public Regex GetPathMatcher()
        {
            var path = Path;

            path = path.Replace(".", @"\.");
            path = Regex.Replace(path, @"^\$\.", "");
            path = Regex.Replace(path, @"\[\*\]", @"\[\d+\]");
            path = Regex.Replace(path, @"\\\.<.+?>", @"(\['.+?'\]|\.[^.[<]+?)");
            path = Regex.Replace(path, "<.+?>", "[^.[<]+?");

            return new Regex("^" + path + "$");
        }

        /// <summary>
        /// Fills the target's "[*]" wildcards left to right with the source path's concrete
        /// indexes. Target "x[*].y[*]" with source "a[2].b[5].c" gives "x[2].y[5]". Wildcards left
        /// over once the indexes run out stay "[*]", and surplus source indexes are ignored.
        /// </summary>
        public static string SetPathIndexes(string targetPath, string sourceValuePath)
        {
            string replacedPath = targetPath;
            var wildCardPattern = new Regex(@"\[\*\]");
            var intPattern = new Regex(@"\[\d+\]");

            foreach (Match m in intPattern.Matches(sourceValuePath))
                replacedPath = wildCardPattern.Replace(replacedPath, m.Value, 1);

            return replacedPath;
        }

        /// <summary>
        /// In the regex built here, "[*]" accepts any bracketed text and each placeholder becomes a
        /// greedy capture group; other template characters are not escaped and act as regex syntax.
        /// The pattern is anchored only at the start. "item_&lt;id&gt;" against "item_7" gives {id:
        /// "7"}, while "&lt;a&gt;_&lt;b&gt;" against "x_y_z" gives a = "x_y", b = "z". Returns null
        /// when the template has no placeholders.
        /// </summary>
        public static Dictionary<string, string> ResolveSegmentPlaceholderValues(string templateSegment, string realSegment, string[] placeholders = null)
        {
            if (placeholders == null)
                placeholders = ResolveSegmentPlaceholders(templateSegment);

            // no placeholders, nothing to do here
            if (placeholders == null || placeholders.Count() < 1)
                return null;

            var pattern = @"^" + templateSegment.Replace("[*]", @"\[.+\]");

            foreach (string placeholder in placeholders)
                pattern = pattern.Replace("<" + placeholder + ">", "(.+)");

            var validationRegex = new Regex(pattern);
            var matches = validationRegex.Matches(realSegment);

            // all placeholders in the segment must be captured in a single match
            if (matches == null || matches.Count != 1 || matches[0].Groups.Count - 1 != placeholders.Length)
                throw new Exception("Segment is not compatible with the segment template.");
            
            var result = new Dictionary<string, string>();
            for (int i = 0; i < placeholders.Length; i++)
                result.Add(placeholders[i], matches[0].Groups[i + 1].Value);

            return result;
        }

        /// <summary>
        /// Both a template without placeholders and a concrete path with a different segment count
        /// throw. Template "groups.&lt;name&gt;.value" with "groups['a.b'].value" gives {1: {name:
        /// "a_b"}}, because GetSegments turned the key's period into an underscore.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> ResolvePlaceholderValuesFromPath(string path)
        {
            if (!ContainsPlaceholders)
                throw new Exception("The path does not contain any placeholders.\nPath: " + Path);

            var targetSegments = GetSegments(path);

            if (Segments.Length != targetSegments.Length)
                throw new Exception("Incompatible path.");

            var result = new Dictionary<int, Dictionary<string, string>>();
            
            foreach(var kp in placeholdersBySegmentIndex)
            {
                var idx = kp.Key;
                var placeholders = kp.Value;
                result.Add(idx, ResolveSegmentPlaceholderValues(Segments[idx], targetSegments[idx], placeholders));
            }

            return result;
        }

        /// <summary>
        /// Only a trailing "[*]" counts.
        /// </summary>
        public static bool SegmentHasArrayWildCard(string segment)
        {
            return segment.EndsWith("[*]");
        }
        
        public static int[] ResolveSegmentsWithWildCardArrayIndexes(string[] segments)
        {
            var resultSegments = new List<int>();

            for (int i = 0; i < segments.Length; i++)
                if (SegmentHasArrayWildCard(segments[i]))
                    resultSegments.Add(i);

            return resultSegments.ToArray();
        }
        
        /// <summary>
        /// Uses this instance as the target template and sourcePathInfo as the source template. All
        /// arguments are required.
        /// </summary>
        public string ResolveSettablePath(JObject source, JObject target, JsonPathInfo sourcePathInfo, string sourceValuePath)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (sourcePathInfo == null)
                throw new ArgumentNullException(nameof(sourcePathInfo));
            if (string.IsNullOrWhiteSpace(sourceValuePath))
                throw new ArgumentNullException(nameof(sourceValuePath));

            string targetPath = this.Path;

            // Source placeholders pick target array elements. Source "groups.<name>.value", target
            // "list[*].value" and value "groups.alpha.value" give {1: {name: alpha}}. The prefix
            // "list[*]" is searched for an object whose string "name" is "alpha", say list[2], so
            // the result is "list[2].value".
            if (sourcePathInfo.ContainsPlaceholders)
            {
                // Each target wildcard needs a source placeholder segment to choose its element.
                if (sourcePathInfo.placeholdersBySegmentIndex.Count < arrayWildCardSegmentIndexes.Length)
                    throw new Exception("The number of segments containing placeholders in the source path " +
                        "must be greater than or equal to the number of segements containing wild card arrays in the target path.\n" +
                        "Source Path: " + sourcePathInfo.Path + "\nTarget Path: " + Path);

                var sourcePlaceholders = sourcePathInfo.ResolvePlaceholderValuesFromPath(sourceValuePath);
                var resolvedSegments = new List<string>();

                var helper = new JObjectHelper();

                foreach(var sourcePlaceholder in sourcePlaceholders.Values)
                {
                    // Extends the prefix from its current length through the next wildcard
                    // segment, or to the end if no wildcard remains.
                    for (int i = resolvedSegments.Count; i < this.Segments.Length; i++)
                    {
                        resolvedSegments.Add(this.Segments[i]);
                        // stop at the first array-wildcard segment
                        if (SegmentHasArrayWildCard(this.Segments[i]))
                            break;
                    }

                    var path = string.Join(".", resolvedSegments);
                    JObject obj = null;

                    foreach (var token in target.SelectTokens(path))
                    {
                        if (token.Type == JTokenType.Object)
                        {
                            var objToken = (JObject)token;
                            bool match = true;

                            foreach(var kp in sourcePlaceholder)
                            {
                                var pv = objToken[kp.Key];

                                // Properties must be strings equal to the captured values, so a
                                // numeric property with the same digits does not match.
                                if (pv == null || pv.Type != JTokenType.String || pv.Value<string>() != kp.Value)
                                {
                                    match = false;
                                    break;
                                }
                            }

                            if (match)
                            {
                                obj = objToken;
                                break;
                            }
                        }
                    }

                    // When no element matches, a new object holding only the placeholder
                    // properties is written at the prefix through the helper, and the token it
                    // returns is used from then on.
                    if (obj == null)
                    {
                        obj = new JObject();

                        foreach(var kp in sourcePlaceholder)
                            obj[kp.Key] = new JValue(kp.Value);

                        obj = (JObject)helper.SetValue(target, path, obj);
                    }

                    // Swapping in the chosen object's concrete path lets later rounds and the
                    // final path build on its real index.
                    resolvedSegments = new List<string>(GetSegments(obj.Path));
                }

                for (int i = resolvedSegments.Count; i < this.Segments.Length; i++)
                    resolvedSegments.Add(this.Segments[i]);

                targetPath = string.Join(".", resolvedSegments);
            }
            else if (this.ContainsPlaceholders)
            {
                // Here only the target has placeholders, and their values are read from the source
                // document beside the found value; targetSegments holds the segments of
                // sourceValuePath. Source "items[*].value", target "byName.<name>" and value
                // "items[4].value" give prefix "items[4]". The string or integer at
                // "items[4].name", say "foo", then yields "byName.foo".
                var targetSegments = GetSegments(sourceValuePath);
                var resolvedSourceSegments = new List<string>();
                var resolvedTargetSegments = new List<string>();

                foreach (var kp in placeholdersBySegmentIndex)
                {
                    var idx = kp.Key;
                    var placeholder = kp.Value;

                    for (int i = resolvedTargetSegments.Count; i <= idx; i++)
                        resolvedTargetSegments.Add(this.Segments[i]);

                    // Indexes sourceValuePath segments in step with the source template, so the
                    // concrete path needs at least as many segments.
                    for (int i = resolvedSourceSegments.Count; i < sourcePathInfo.Segments.Length; i++)
                    {
                        resolvedSourceSegments.Add(targetSegments[i]);
                        if (SegmentHasArrayWildCard(sourcePathInfo.Segments[i]))
                            break;
                    }

                    foreach(var placeholderName in placeholder)
                    {
                        var placeholderPath = string.Join(".", resolvedSourceSegments) + "." + placeholderName;
                        var placeholderToken = source.SelectToken(placeholderPath);

                        if (placeholderToken == null || placeholderToken.Type != JTokenType.String && placeholderToken.Type != JTokenType.Integer)
                            throw new Exception("Placeholder value not found, or has invalid type.");

                        resolvedTargetSegments[idx] = resolvedTargetSegments[idx].Replace("<" + placeholderName + ">", placeholderToken.Value<string>());
                    }
                }

                for (int i = resolvedTargetSegments.Count; i < this.Segments.Length; i++)
                    resolvedTargetSegments.Add(this.Segments[i]);

                targetPath = string.Join(".", resolvedTargetSegments);
            }

            // Any wildcards still in the result take the source indexes in order. When neither
            // side has placeholders this is the only change: "out[*]" with "in[3]" gives "out[3]".
            return SetPathIndexes(targetPath, sourceValuePath);
        }
    }
}
