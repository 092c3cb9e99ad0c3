/*
 * Follows the sign-in lifecycle against the test service: login stores a usable token, refresh
 * replaces only tokens near expiry, and logout forgets and revokes the token. Whether the service
 * still accepts a token is tested with a GET to /api/credits, which throws ApiException when
 * refused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    [Collection("core")]
    public class DeviceCodeAuthTests
    {
        private static Task<string> Credits(string token) =>
            ApiProxy.ExecuteAsync("/api/credits", "", "GET", token, CancellationToken.None);

        [Fact]
        public async Task LoginSavesATokenTheServiceAccepts()
        {
            // Cleared first so LoginAsync starts with no stored token.
            TokenStore.Clear();
            Assert.True(await DeviceCodeAuth.LoginAsync("Test (Revit)"));
            Assert.True(DeviceCodeAuth.IsLoggedIn);
            await Credits(DeviceCodeAuth.CurrentToken);
        }

        [Fact]
        public async Task RefreshReplacesOnlyATokenWithUnderSevenDaysLeft()
        {
            var longLived = await ServiceFixture.NewTokenAsync();
            // Eight days left is beyond the seven-day threshold, so the same token must remain
            // current.
            TokenStore.Save(longLived, DateTime.UtcNow.AddDays(8));
            await DeviceCodeAuth.RefreshIfNeededAsync();
            Assert.Equal(longLived, DeviceCodeAuth.CurrentToken);

            var expiring = await ServiceFixture.NewTokenAsync();
            TokenStore.Save(expiring, DateTime.UtcNow.AddDays(6));
            await DeviceCodeAuth.RefreshIfNeededAsync();
            Assert.NotEqual(expiring, DeviceCodeAuth.CurrentToken);
            // Replacements from the service are valid for 90 days, hence more than 89 from now.
            Assert.True(TokenStore.ExpiresAtUtc > DateTime.UtcNow.AddDays(89));
            await Credits(DeviceCodeAuth.CurrentToken);
        }

        [Fact]
        public async Task LogoutClearsAndRevokesTheToken()
        {
            var token = await ServiceFixture.NewTokenAsync();
            TokenStore.Save(token, DateTime.UtcNow.AddDays(30));
            await DeviceCodeAuth.LogoutAsync();

            Assert.False(DeviceCodeAuth.IsLoggedIn);
            // Revoked on the service, the old token now draws a 401.
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => Credits(token))).StatusCode);
        }
    }
}
