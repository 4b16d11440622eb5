/*
 * Keeps one compiled Regex per distinct pattern string in a static dictionary, so repeated Match
 * calls with the same pattern reuse it. A pattern that the Regex constructor rejects throws and is
 * not stored.
 */
namespace Megalith.Meta
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public static class RegexCache
    {
        static readonly Dictionary<string, Regex> FExpressions = new Dictionary<string, Regex>();

        public static Regex QueryExpression(string expr)
        {
            if (!FExpressions.TryGetValue(expr, out var e))
            {
                e = new Regex(expr);
                FExpressions.Add(expr, e);
            }

            return e;
        }

        public static bool Match(string expr, string data)
        {
            var r = QueryExpression(expr);

            return r.IsMatch(data);
        }
    }

}
