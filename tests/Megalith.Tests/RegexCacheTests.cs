/*
 * Checks that RegexCache matches a string against a pattern and returns the same expression object
 * whenever that pattern is queried again.
 */
namespace Megalith.Tests
{
    using Megalith.Meta;
    using Xunit;

    public class RegexCacheTests
    {
        [Fact]
        public void MatchTestsTheStringAgainstOneKeptExpressionPerPattern()
        {
            Assert.True(RegexCache.Match("^[a-z]+[0-9]$", "order7"));
            // Fails because the pattern ends after exactly one digit.
            Assert.False(RegexCache.Match("^[a-z]+[0-9]$", "order77"));
            Assert.Same(RegexCache.QueryExpression("^[a-z]+[0-9]$"), RegexCache.QueryExpression("^[a-z]+[0-9]$"));
        }
    }
}
