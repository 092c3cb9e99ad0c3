/*
 * Checks that TokenStore gives a saved token back, keeps it out of the file in readable form, and
 * treats expired or cleared tokens as absent.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    [Collection("core")]
    public class TokenStoreTests
    {
        [Fact]
        public void SavedTokenLoadsBack()
        {
            TokenStore.Save("tok-123", DateTime.UtcNow.AddDays(1));
            Assert.Equal("tok-123", TokenStore.Load());
        }

        [Fact]
        public void TokenFileDoesNotHoldThePlainToken()
        {
            TokenStore.Save("plain-secret-token", DateTime.UtcNow.AddDays(1));
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya", "token.dat");
            // The raw file bytes are read as UTF-8 and searched for the token text.
            Assert.DoesNotContain("plain-secret-token", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        }

        [Fact]
        public void ExpiredOrClearedTokenLoadsAsNull()
        {
            // An expiry one minute in the past already makes Load return null.
            TokenStore.Save("old", DateTime.UtcNow.AddMinutes(-1));
            Assert.Null(TokenStore.Load());

            TokenStore.Save("cleared", DateTime.UtcNow.AddDays(1));
            TokenStore.Clear();
            Assert.Null(TokenStore.Load());
            // Clear removes the stored expiry as well as the token.
            Assert.Null(TokenStore.ExpiresAtUtc);
        }
    }
}
