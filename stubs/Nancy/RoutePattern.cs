// Part of the Nancy stand-in: a route path such as "/agent/status/{token}/{providerId:guid}" or
// "/agent/settings/{token}/{page?Add_new}", matched segment by segment against a request path.
using System;
using System.Collections.Generic;

namespace Nancy
{
    internal class RoutePattern
    {
        private readonly List<Segment> _segments = new List<Segment>();

        public RoutePattern(string path)
        {
            Path = path;
            foreach (var text in SplitPath(path))
            {
                _segments.Add(Segment.Parse(text));
            }
        }

        public string Path { get; private set; }

        public static string[] SplitPath(string path)
        {
            var trimmed = (path ?? string.Empty).Trim('/');
            return trimmed.Length == 0 ? new string[0] : trimmed.Split('/');
        }

        /// <summary>
        /// Matches the (already unescaped) segments of a request path. Returns the captured
        /// values, or null when the path does not fit; score ranks competing matches (literal
        /// segments weigh most, defaults filled in least).
        /// </summary>
        public DynamicDictionary Match(string[] segments, out int score)
        {
            score = 0;
            if (segments.Length > _segments.Count)
            {
                return null;
            }
            var values = new DynamicDictionary();
            for (var i = 0; i < _segments.Count; i++)
            {
                var segment = _segments[i];
                if (i >= segments.Length)
                {
                    if (!segment.Optional)
                    {
                        return null;
                    }
                    values[segment.Name] = segment.Default;
                    continue;
                }
                var text = segments[i];
                if (segment.Name == null)
                {
                    if (!string.Equals(segment.Literal, text, StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    score += 4;
                }
                else if (text.Length == 0)
                {
                    return null;
                }
                else if (segment.IsGuid)
                {
                    Guid guid;
                    if (!Guid.TryParse(text, out guid))
                    {
                        return null;
                    }
                    values[segment.Name] = guid;
                    score += 3;
                }
                else
                {
                    values[segment.Name] = text;
                    score += 2;
                }
            }
            return values;
        }

        private class Segment
        {
            public string Literal;
            public string Name;
            public bool Optional;
            public string Default;
            public bool IsGuid;

            public static Segment Parse(string text)
            {
                // A greedy capture such as {path*} is taken here as an ordinary one-segment
                // capture whose name keeps the star, and a regex segment is taken as a literal,
                // while Nancy gives each of these its own matching.
                if (!(text.StartsWith("{", StringComparison.Ordinal) && text.EndsWith("}", StringComparison.Ordinal)))
                {
                    return new Segment { Literal = text };
                }
                var inner = text.Substring(1, text.Length - 2);
                var segment = new Segment();
                var question = inner.IndexOf('?');
                if (question >= 0)
                {
                    segment.Optional = true;
                    var defaultText = inner.Substring(question + 1);
                    segment.Default = defaultText.Length == 0 ? null : defaultText;
                    inner = inner.Substring(0, question);
                }
                var colon = inner.IndexOf(':');
                if (colon >= 0)
                {
                    var constraint = inner.Substring(colon + 1);
                    // Only the guid constraint is known here, and any other throws when the
                    // pattern is built, unlike Nancy, which also accepts constraints such as int,
                    // bool and alpha.
                    if (!string.Equals(constraint, "guid", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new NotSupportedException("Unsupported route constraint: " + constraint);
                    }
                    segment.IsGuid = true;
                    inner = inner.Substring(0, colon);
                }
                segment.Name = inner;
                return segment;
            }
        }
    }
}
