using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Network;
using Brinoto.Service.Network;

// The outcome of the auto/override/encrypted resolver decision. Fail-closed:
// Refused carries an ErrorCode and no plan, so a caller cannot accidentally
// proceed on a plan it forgot to check - Succeeded is false and Plan is null.
namespace Brinoto.Service.Connection;

public sealed class ResolverSelectionResult
{
	private ResolverSelectionResult(ResolverPlan plan, ErrorCode failure, string detail)
	{
		Plan = plan;
		FailureCode = failure;
		Detail = detail;
	}

	public ResolverPlan? Plan { get; private set; }

	public ErrorCode FailureCode { get; private set; }

	public string? Detail { get; private set; }

	public bool Succeeded
	{
		// Success is judged only by having a plan, so a refusal can never pass as success.
		get { return Plan != null; }
	}

	internal static ResolverSelectionResult Chosen(ResolverPlan plan)
	{
		return new ResolverSelectionResult(plan, ErrorCode.None, string.Empty);
	}

	internal static ResolverSelectionResult Refused(ErrorCode code, string detail)
	{
		// Every refusal carries no plan, so Succeeded is false and Plan is null for any refused
		// result.
		return new ResolverSelectionResult(null, code, detail);
	}
}
