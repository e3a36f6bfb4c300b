using System.Linq;
using Xunit;

namespace SuperWingman.Tests
{
    /// <summary>The Android head: the start, its dependency services and its USB broadcast.</summary>
    [Collection("app")]
    public class StartTests
    {
        readonly AppFixture _app;
        public StartTests(AppFixture app) { _app = app; }

        [Fact]
        public void TabletStartShowsMainPageAndConnectsOverBluetooth()
        {
            Assert.IsType<MainPage>(_app.Host.CurrentPage);
            _app.Connect();
            // Since the start: another test class may have connected the shared app first.
            Assert.True(_app.WaitForUnit("unit: device info request", 0));
            Assert.True(_app.WaitForUnit("unit: meter group 01", 0));
            // The 1-8 strips show once connected.
            Assert.True(_app.WaitFor(() => _app.Shows("Input 8"), 10));
        }

        [Fact]
        public void PhoneStartShowsMainPageMobileAndItsDeviceList()
        {
            var output = Phone.Run("wait 3", "show");
            Assert.Contains("MainPageMobile (phone", output);
            Assert.Contains("A1B2C3D4E5F6", output);
        }
    }
}
