using System;
using System.IO;
using System.Security.Principal;
using Brinoto.Platform.Access;
using Xunit;

namespace Brinoto.Tests.Platform.Access;

public class AuthorizedUserStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinoto-users-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void AccountsAreRecordedOnceAndOnlyAccountsAreAccepted()
    {
        Directory.CreateDirectory(_root);
        var alice = new SecurityIdentifier("S-1-5-21-1004336348-1177238915-682003330-1001");
        var bob = new SecurityIdentifier("S-1-5-21-1004336348-1177238915-682003330-1002");
        var store = new AuthorizedUserStore(AuthorizedUserStore.PathUnder(_root));
        Assert.Empty(store.Read());

        store.Add(alice);
        store.Add(bob);
        store.Add(alice);
        Assert.Throws<ArgumentException>(() => store.Add(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)));

        Assert.Equal(new[] { alice, bob }, new AuthorizedUserStore(AuthorizedUserStore.PathUnder(_root)).Read());
    }
}
