/*
 * Pins down RayaConfig's checks on API endpoints, message sources, navigation targets and external
 * video addresses, and the account video address built per language. Hosts are compared exactly,
 * so look-alike suffixes and userinfo tricks fail.
 */
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    public class RayaConfigTests
    {
        [Fact]
        public void EndpointMustBeAnAllowedPrefixAtAPathBoundary()
        {
            Assert.True(RayaConfig.IsAllowedEndpoint("/api/generate"));
            // A sub-path under an allowed prefix passes, and so does a query string on the next
            // line.
            Assert.True(RayaConfig.IsAllowedEndpoint("/api/generate-3d/job"));
            Assert.True(RayaConfig.IsAllowedEndpoint("/api/credits?full=1"));
            // A prefix followed directly by more letters fails, and matching is case-sensitive.
            Assert.False(RayaConfig.IsAllowedEndpoint("/api/generatesomething"));
            Assert.False(RayaConfig.IsAllowedEndpoint("/API/generate"));
            // The plugin auth paths are not among the allowed endpoints.
            Assert.False(RayaConfig.IsAllowedEndpoint("/api/plugin/auth/revoke"));
            Assert.False(RayaConfig.IsAllowedEndpoint(null));
        }

        [Fact]
        public void MessageSourceMustHaveATrustedOrigin()
        {
            // Sources with no web origin (empty, about:blank, data:) pass, as does https on the
            // bare host with any path and query.
            Assert.True(RayaConfig.IsTrustedMessageSource(""));
            Assert.True(RayaConfig.IsTrustedMessageSource("about:blank"));
            Assert.True(RayaConfig.IsTrustedMessageSource("data:text/html,x"));
            Assert.True(RayaConfig.IsTrustedMessageSource("https://panel-host.example/api/plugin/ui?v=1"));
            Assert.False(RayaConfig.IsTrustedMessageSource("https://panel-host.example.evil.test/"));
            // Plain http fails, and so does a non-default port, even on the www host.
            Assert.False(RayaConfig.IsTrustedMessageSource("http://www.panel-host.example/"));
            Assert.False(RayaConfig.IsTrustedMessageSource("https://www.panel-host.example:8443/"));
            Assert.False(RayaConfig.IsTrustedMessageSource("not a uri"));
        }

        [Fact]
        public void NavigationStaysOnTrustedOrigins()
        {
            Assert.True(RayaConfig.IsAllowedNavigation("https://www.panel-host.example/pl/konto"));
            Assert.True(RayaConfig.IsAllowedNavigation("about:blank"));
            Assert.False(RayaConfig.IsAllowedNavigation("https://www.panel-host.example.evil.test/"));
            // In this address evil.test is the real host and everything before the @ is userinfo.
            Assert.False(RayaConfig.IsAllowedNavigation("https://www.panel-host.example@evil.test/"));
            Assert.False(RayaConfig.IsAllowedNavigation("https://evil.test/"));
        }

        [Fact]
        public void ExternalVideoUrlMustBeHttpsOnATrustedHost()
        {
            Assert.True(RayaConfig.IsAllowedExternalVideoUrl("https://pub-1.r2.dev/v.mp4"));
            Assert.True(RayaConfig.IsAllowedExternalVideoUrl("https://panel-host.example/v.mp4"));
            // r2.dev must be a dot-separated parent of the host rather than a plain suffix, and
            // only https is accepted.
            Assert.False(RayaConfig.IsAllowedExternalVideoUrl("https://evilr2.dev/v.mp4"));
            Assert.False(RayaConfig.IsAllowedExternalVideoUrl("http://pub-1.r2.dev/v.mp4"));
            Assert.False(RayaConfig.IsAllowedExternalVideoUrl("::bad::"));
            Assert.False(RayaConfig.IsAllowedExternalVideoUrl(null));
        }

        [Fact]
        public void AccountVideoUrlUsesTheLanguagesSlug()
        {
            // Each language maps to its own path word after its code, for example pl to konto, and
            // the generation id goes in the query.
            Assert.Equal(RayaConfig.BaseUrl + "/pl/konto?generation=abc", RayaConfig.AccountVideoUrl("pl", "abc"));
            Assert.Equal(RayaConfig.BaseUrl + "/es/cuenta?generation=abc", RayaConfig.AccountVideoUrl("es", "abc"));
            Assert.Equal(RayaConfig.BaseUrl + "/it/account?generation=abc", RayaConfig.AccountVideoUrl("it", "abc"));
        }
    }
}
