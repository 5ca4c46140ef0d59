using System;
using Brinoto.Core.Environment;
using Xunit;

namespace Brinoto.Tests.Core.Environment;

public class ClockSkewTests
{
    [Theory]
    [InlineData(30_000, ClockSkewSeverity.Acceptable)]
    [InlineData(30_001, ClockSkewSeverity.Warning)]
    [InlineData(-299_999, ClockSkewSeverity.Warning)]
    [InlineData(300_000, ClockSkewSeverity.Critical)]
    public void SkewIsJudgedByItsMagnitudeAgainstBothThresholds(long milliseconds, ClockSkewSeverity expected)
    {
        Assert.Equal(expected, ClockSkew.Classify(TimeSpan.FromMilliseconds(milliseconds)));
    }
}
