/*
 * Checks the pure rule helpers at their edges without starting the host. It covers power codes and
 * lease matching, teleport destinations, float parsing and resource skipping. It also covers the
 * nonce, action and report-shape rules that remote control applies to routed calls.
 */
using Xunit;
namespace VikingAllfather.Tests
{
    public class RulesTests
    {
        [Fact]
        public void PowerRulesHold()
        {
            string token = new string('a', 32);
            // Power codes run from 0 to 10, so 11 and -1 are refused.
            Assert.True(PowerRules.ValidCode(10)); Assert.False(PowerRules.ValidCode(11)); Assert.False(PowerRules.ValidCode(-1));
            // Both pairs must agree, yet 0 with 0 and two empty tokens fail even though they are
            // equal, so an unset lease never matches.
            Assert.True(PowerRules.MatchesLease(5, 5, token, token)); Assert.False(PowerRules.MatchesLease(6, 5, token, token)); Assert.False(PowerRules.MatchesLease(0, 0, token, token)); Assert.False(PowerRules.MatchesLease(5, 5, "", ""));
        }
        [Fact]
        public void RulesHold()
        {
            float value;
            // The point (7500, 0, 7500) lies about 10607 from the origin in x and z and is
            // refused, while x 10500 on its own passes. y must stay within -1000 to 10000, and NaN
            // fails.
            Assert.True(Rules.ValidDestination(10500f, -1000f, 0f)); Assert.True(Rules.ValidDestination(0f, 10000f, 0f)); Assert.False(Rules.ValidDestination(7500f, 0f, 7500f)); Assert.False(Rules.ValidDestination(0f, -1001f, 0f)); Assert.False(Rules.ValidDestination(0f, 10001f, 0f)); Assert.False(Rules.ValidDestination(float.NaN, 0f, 0f));
            // Surrounding spaces are trimmed and a dot is the separator. A comma form fails, and
            // so does 1e39, which is beyond float range.
            Assert.True(Rules.FiniteFloat(" -12.5 ", out value)); Assert.Equal(-12.5f, value); Assert.False(Rules.FiniteFloat("12,5", out value)); Assert.False(Rules.FiniteFloat("1e39", out value));
            Assert.True(Rules.SkipResourceConsumption(0, false, true)); Assert.False(Rules.SkipResourceConsumption(0, true, false)); Assert.True(Rules.SkipResourceConsumption(2, true, false)); Assert.False(Rules.SkipResourceConsumption(1, false, true));
        }
        [Fact]
        public void RemoteRulesHold()
        {
            // A nonce must be 32 characters in lowercase Guid "N" form, so an uppercase string or
            // one of 31 characters fails.
            Assert.True(RemoteRules.ValidNonce(System.Guid.NewGuid().ToString("N"))); Assert.False(RemoteRules.ValidNonce(new string('A', 32))); Assert.False(RemoteRules.ValidNonce(new string('a', 31)));
            // Action codes stop at 9.
            Assert.True(RemoteRules.ValidAction(9)); Assert.False(RemoteRules.ValidAction(10));
            // A report is accepted only when both ids match and are nonzero and all three flags
            // hold. Turning the last flag false alone is enough to reject it.
            Assert.True(RemoteRules.AcceptReport(5, 5, true, true, true)); Assert.False(RemoteRules.AcceptReport(0, 0, true, true, true)); Assert.False(RemoteRules.AcceptReport(5, 6, true, true, true)); Assert.False(RemoteRules.AcceptReport(5, 5, true, true, false));
            // The allowed shape depends on the action: Position needs its first flag, Deaths
            // allows at most 3 entries, and Status allows no entries.
            Assert.True(RemoteRules.ValidReportShape(RemoteAction.Position, true, true, 0)); Assert.False(RemoteRules.ValidReportShape(RemoteAction.Position, false, true, 0)); Assert.True(RemoteRules.ValidReportShape(RemoteAction.Deaths, true, false, 3)); Assert.False(RemoteRules.ValidReportShape(RemoteAction.Deaths, true, false, 4)); Assert.False(RemoteRules.ValidReportShape(RemoteAction.Status, true, false, 1));
        }
    }
}
