using System;
using TorlaVel;
using Xunit;

namespace TorlaVel.Tests
{
    public class AboutViewModelTests
    {
        [Fact]
        public void AboutTextShowsTheProgramVersion()
        {
            Version version = typeof(AboutViewModel).Assembly.GetName().Version;

            Assert.Equal($"Alnotix VR Version {version.Major}.{version.Minor}.{version.Build}", new AboutViewModel().AlnotixVersion);
        }
    }
}
