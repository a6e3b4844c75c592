using TorlaVel;
using Xunit;

namespace TorlaVel.Tests
{
    public class DistortionUtilsTests
    {
        // 2000 x 1000 pixels at 254 dpi: a screen of 200 x 100 mm
        private static void Calculate(string vAlign, int fov, out float deltaX, out float deltaY, out float scaleX, out float scaleY)
        {
            DistortionUtils.CalculateDistortionForDevice(2000, 1000, 254, 254, 50, fov, fov, fov, fov, vAlign, 35,
                out deltaX, out deltaY, out scaleX, out scaleY);
        }

        [Fact]
        public void CenterGivesNoShiftAndTopAndBottomShiftOppositeWays()
        {
            Calculate("Center", 45, out float deltaX, out float deltaY, out _, out _);
            Assert.Equal(0, deltaX);
            Assert.Equal(0, deltaY);

            Calculate("Top", 45, out _, out float topY, out _, out _);
            Calculate("Bottom", 45, out _, out float bottomY, out _, out _);
            Assert.Equal(0.15f, topY, 4);
            Assert.Equal(-0.15f, bottomY, 4);
        }

        [Fact]
        public void ScalesFollowTheFieldsOfView()
        {
            Calculate("Center", 45, out _, out _, out float scaleX, out float scaleY);
            Assert.Equal(0.5f, scaleX, 4);
            Assert.Equal(1.0f, scaleY, 4);

            Calculate("Center", 0, out _, out _, out scaleX, out scaleY);
            Assert.Equal(1, scaleX);
            Assert.Equal(1, scaleY);
        }
    }
}
