using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using TorlaVel;
using Xunit;

namespace TorlaVel.Tests
{
    public class UserSettingsUtilsTests
    {
        [Fact]
        public void DeviceScreenParamsComeBackAndZeroKeepsKnownValue()
        {
            UserSettingsUtils.SaveDeviceScreenParams(401.5f, 402.5f, 1920, 1080);
            UserSettingsUtils.SaveDeviceScreenParams(0, 0, 0, 0);

            UserSettingsUtils.GetDeviceScreenParams(out float xdpi, out float ydpi, out uint width, out uint height);
            Assert.Equal(401.5f, xdpi);
            Assert.Equal(402.5f, ydpi);
            Assert.Equal(1920u, width);
            Assert.Equal(1080u, height);
        }

        [Fact]
        public void InstanceIdIsMadeOnceThenKept()
        {
            Guid instanceId = UserSettingsUtils.GetAlnotixInstanceId();

            Assert.NotEqual(Guid.Empty, instanceId);
            Assert.Equal(instanceId, UserSettingsUtils.GetAlnotixInstanceId());
        }
    }

    public class HeadsetProfilesTests
    {
        [Fact]
        public void ShippedProfilesAreListed()
        {
            var headsets = UserSettingsUtils.GetAllHeadsets();

            Assert.Equal(new[] { "Default", "NoDistortion", "Custom" }, headsets.Select(h => h.Type));
            Assert.Equal(0.441f, headsets[0].kx1);
            Assert.Equal(0, headsets[1].kx2);
            Assert.Null(UserSettingsUtils.GetHeadset("Unknown"));
        }

        [Fact]
        public void ProfilesReadTheSameUnderDecimalCommaCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(0.441f, UserSettingsUtils.GetHeadset("Default").kx1);
                Assert.Equal(0.156f, UserSettingsUtils.GetAllHeadsets()[0].ky2);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SavedCustomProfileComesBack()
        {
            Headset saved = UserSettingsUtils.GetHeadset("Custom");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(UserSettingsUtils.SaveHeadsetConfig(new Headset
                {
                    Type = "Custom", Name = "Custom", kx1 = 0.3f, kx2 = 0.2f, screenToLenseDistance = 40,
                    fovOuter = 51, fovInner = 52, fovTop = 53, fovBottom = 54, verticalAlign = "Top", trayToLensCenterDistance = 30
                }));
                Thread.CurrentThread.CurrentCulture = culture;

                Headset custom = UserSettingsUtils.GetHeadset("Custom");
                Assert.Equal(0.3f, custom.ky1);
                Assert.Equal(0.2f, custom.ky2);
                Assert.Equal(new[] { 40, 51, 52, 53, 54, 30 }, new[] { custom.screenToLenseDistance, custom.fovOuter,
                    custom.fovInner, custom.fovTop, custom.fovBottom, custom.trayToLensCenterDistance });
                Assert.Equal("Top", custom.verticalAlign);
                Assert.False(UserSettingsUtils.SaveHeadsetConfig(new Headset { Type = "Unknown" }));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                UserSettingsUtils.SaveHeadsetConfig(saved);
            }
        }
    }
}
