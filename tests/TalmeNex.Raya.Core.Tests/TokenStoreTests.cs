using System;
using System.IO;
using TalmeNex.Raya.Core;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    public class TokenStoreTests
    {
        public TokenStoreTests()
        {
            // The core's files (and Mono's DPAPI key) go to a fresh folder, never the user's own.
            var dir = Path.Combine(Path.GetTempPath(), "raya-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
        }

        [Fact]
        public void SavedTokenLoadsBack()
        {
            TokenStore.Save("tok-123", DateTime.UtcNow.AddDays(1));
            Assert.Equal("tok-123", TokenStore.Load());
        }
    }
}
