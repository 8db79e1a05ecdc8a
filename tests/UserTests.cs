using System;
using System.IO;
using Xunit;

// The client keeps its user, requester and console in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    public class UserTests
    {
        [Fact]
        public void InitializeUserAsksAgainUntilTheNameIsConfirmed()
        {
            Console.SetIn(new StringReader("Ann\nn\nBob\ny\n"));

            ClientUser.Instance.InitializeUser();

            Assert.Equal("Bob", ClientUser.Instance.GetUserData().displayName);
        }
    }
}
