/*
 * Converts a phone screen's pixel size and DPI, together with the headset's lens distance,
 * field-of-view angles and vertical alignment, into a normalized offset and a scale factor.
 */
using System;

namespace TorlaVel
{
    public static class DistortionUtils
    {
        public static void CalculateDistortionForDevice(uint deviceX, uint deviceY, float xdpi, float ydpi, 
            int screenToLensD, 
            int fovO, int fovI, int fovT, int fovB, 
            string vAlign, int trayToLensCenterD,
            out float deltaX, out float deltaY,
            out float scaleX, out float scaleY)
        {
            float sizeInMmX = GetSizeInMm(deviceX, xdpi);
            float sizeInMmY = GetSizeInMm(deviceY, ydpi);

            // The scale is the physical width covered by both half-angles at the lens distance,
            // divided by the screen width. For example, 50° and 50° at 42 mm give (1.19+1.19)*42 ≈
            // 100 mm, which over a 70 mm screen is about 1.43.
            scaleX = (float)((Math.Tan(ConvertToRadians(fovO)) + Math.Tan(ConvertToRadians(fovI))) * screenToLensD / sizeInMmX);
            scaleY = (float)((Math.Tan(ConvertToRadians(fovT)) + Math.Tan(ConvertToRadians(fovB))) * screenToLensD / sizeInMmY);
            // A zero result, from zero angles or a zero distance, is replaced by the identity
            // scale 1.
            if (scaleX == 0)
                scaleX = 1;
            if (scaleY == 0)
                scaleY = 1;
            deltaX = 0;


            if (vAlign != "Center")
            {
                // The gap between the screen's mid-height and the lens-centre distance, as a
                // fraction of the screen height. For example, 1920 px at 480 dpi is 101.6 mm, so
                // (50.8-35)/101.6 ≈ 0.156. Bottom negates it, and any value other than Center or
                // Bottom keeps it positive.
                deltaY = sizeInMmY / 2 - trayToLensCenterD;
                deltaY = deltaY / sizeInMmY;
                if (vAlign == "Bottom")
                {
                    deltaY = deltaY * -1.0f;
                }
            }
            else
            {
                deltaY = 0;
            }
        }

        public static float GetSizeInMm(uint sizeInPixels, float dpi)
        {
            // Pixels divided by dots per inch gives inches, and multiplying by 25.4 gives
            // millimetres: 1080 px at 480 dpi is 2.25 in, or 57.15 mm. A dpi of 0 gives infinity
            // or NaN rather than an exception.
            return (sizeInPixels / dpi) * 25.4f;
        }

        public static double ConvertToRadians(double angle)
        {
            return (Math.PI / 180.0f) * angle;
        }
    }
}
