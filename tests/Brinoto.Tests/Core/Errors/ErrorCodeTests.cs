using System;
using System.Linq;
using Brinoto.Core.Errors;
using Xunit;

namespace Brinoto.Tests.Core.Errors;

public class ErrorCodeTests
{
    [Fact]
    public void EveryCodeHasItsOwnNumberExceptTheTwoNamesForNoError()
    {
        string[] names = Enum.GetNames(typeof(ErrorCode));
        int distinct = names.Select(n => (int)Enum.Parse(typeof(ErrorCode), n)).Distinct().Count();

        Assert.Equal(names.Length - 1, distinct);
    }
}
