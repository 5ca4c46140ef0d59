using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Service.Connection;
using Brinoto.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class FailureClassifierTests
{
    [Theory]
    [InlineData(ErrorCode.ServerUnreachable, FailureCategory.Retryable, true)]
    [InlineData(ErrorCode.OperationCancelled, FailureCategory.Retryable, false)]
    [InlineData(ErrorCode.DisconnectCleanupIncomplete, FailureCategory.Recoverable, false)]
    [InlineData(ErrorCode.ElevationRequired, FailureCategory.UserActionRequired, false)]
    [InlineData(ErrorCode.UnsupportedOperatingSystem, FailureCategory.Unsupported, false)]
    [InlineData(ErrorCode.EngineCrashLoop, FailureCategory.Fatal, false)]
    public void EachFailureHasOneCategoryAndOneAnswerToWhetherItIsRetried(ErrorCode code, FailureCategory category, bool mayReconnect)
    {
        // OperationCancelled shows that a Retryable category alone does not mean a reconnect.
        FailureVerdict verdict = FailureClassifier.Classify(code);
        Assert.Equal(category, verdict.Kind);
        Assert.Equal(mayReconnect, verdict.MayReconnect);

        // The wire report and the reconnect policy read the same table.
        ConnectionFailure failure = ConnectionStatusMapper.ToFailure(code, ConnectionPhase.Verifying, ProblemKind.ServerUnreachable);
        Assert.Equal(category, failure.Category);
        Assert.Equal(mayReconnect, failure.Retryable);
        Assert.Equal(category == FailureCategory.UserActionRequired, failure.UserActionRequired);
        Assert.Equal((int)code, failure.Code);
        Assert.Equal(code.ToString(), failure.CodeName);
        Assert.Equal(ConnectionState.Verifying, failure.Stage);
        Assert.Equal((int)ConnectionProblem.ServerUnreachable, failure.Problem);

        // A fresh budget and a manual clock leave the code as the only variable in the decision.
        ReconnectDecision decision = ReconnectPolicy.CreateForTests()
            .Decide(code, new ReconnectBudget(new ManualClock()), true, false, 0.5, true).Decision;
        Assert.Equal(mayReconnect ? ReconnectDecision.Retry : ReconnectDecision.UserActionRequired, decision);
    }
}
