/*
 * Runs the reachability probe and the update check against the test service, which offers version
 * 1.0.5.
 */
using System.Threading.Tasks;
using Xunit;

namespace TalmeNex.Raya.Core.Tests
{
    [Collection("core")]
    public class ServiceCallTests
    {
        [Fact]
        public async Task ServiceIsReachable()
        {
            Assert.True(await RayaHttp.ReachableAsync());
            Assert.Null(RayaHttp.LastProbeError);
        }

        [Fact]
        public async Task UpdateIsOfferedOnceADayUnlessSkippedOrPostponed()
        {
            // Called first so an offer already made today does not hide this one.
            RayaUpdate.RemindLater("revit");
            var info = await RayaUpdate.CheckAsync("revit", "1.0.4");
            Assert.Equal("1.0.5", info.Version);
            Assert.Equal(ServiceFixture.BaseUrl + "/download/raya-revit-1.0.5.zip", info.DownloadUrl);
            Assert.Equal("Raya for revit 1.0.5", info.ReleaseNotes);
            // These values come straight from the fields of the service's version reply.
            Assert.Equal(("windows", "2025", 1048576L), (info.Os, info.MinHost, info.FileSizeBytes));

            // A second check on the same day gives null.
            Assert.Null(await RayaUpdate.CheckAsync("revit", "1.0.4"));

            RayaUpdate.RemindLater("revit");
            Assert.NotNull(await RayaUpdate.CheckAsync("revit", "1.0.4"));

            RayaUpdate.SaveSkipped("revit", "1.0.5");
            RayaUpdate.RemindLater("revit");
            // A skipped version stays hidden even after RemindLater.
            Assert.Null(await RayaUpdate.CheckAsync("revit", "1.0.4"));
        }
    }
}
