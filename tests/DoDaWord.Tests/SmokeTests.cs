using Xunit;

namespace DoDaWord.Tests
{
    [Collection("device")]
    public class SmokeTests
    {
        private ServerFixture _server;

        public SmokeTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void DashboardShowsItsButtons()
        {
            using (var device = new TestDevice(_server, _server.NewUser()))
            {
                var screen = device.WaitFor("Instructions");
                Assert.Contains("label: Play!", screen);
                Assert.Contains("label: Games", screen);
            }
        }
    }
}
