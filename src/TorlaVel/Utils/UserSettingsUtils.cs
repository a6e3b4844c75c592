/*
 * Reads and writes the application's persisted settings and the headset profiles stored in an XML
 * file that is resolved against the current working directory. App calls these helpers at startup
 * to build ServerSettings and load the selected headset, and on each client connection to store
 * the device's screen parameters. Each headset helper reloads the file on every call and catches
 * any exception, returning null or false instead. A profile holds one k1 and one k2, so the x and
 * y coefficients always come out equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace TorlaVel
{
    public class UserSettingsUtils
    {
        /// <summary>
        /// Creates a new identifier the first time it finds an empty one and saves it at once, so
        /// later calls and later runs return the same value.
        /// </summary>
        public static Guid GetAlnotixInstanceId()
        {
            Guid instanceId = (Guid)Properties.Settings.Default["instanceId"];
            if (instanceId.Equals(Guid.Empty))
            {
                instanceId = Guid.NewGuid();
                Properties.Settings.Default["instanceId"] = instanceId;
                Properties.Settings.Default.Save();
            }

            return instanceId;
        }

        public static bool GetFullWidth()
        {
            return (bool)Properties.Settings.Default["sendFullWidth"];
        }

        public static string GetPromoCode()
        {
            return (string)Properties.Settings.Default["promoCode"];
        }

        /// <summary>
        /// Returns the values last stored by SaveDeviceScreenParams; App checks that all four are
        /// positive before using them.
        /// </summary>
        public static void GetDeviceScreenParams(out float xdpi, out float ydpi, out uint deviceWidthInPixels, out uint deviceHeightInPixels)
        {
            xdpi = (float)Properties.Settings.Default["xdpi"];
            ydpi = (float)Properties.Settings.Default["ydpi"];
            deviceWidthInPixels = (uint)Properties.Settings.Default["deviceWPixels"];
            deviceHeightInPixels = (uint)Properties.Settings.Default["deviceHPixels"];
        }

        /// <summary>
        /// Only positive values replace stored ones, so a device reporting 0 keeps the earlier
        /// reading; with xdpi 0 and ydpi 401, only ydpi changes. The settings are saved even when
        /// nothing changed.
        /// </summary>
        public static void SaveDeviceScreenParams(float xdpi, float ydpi, uint deviceWidthInPixels, uint deviceHeightInPixels)
        {
            if ( xdpi > 0 )
            {
                Properties.Settings.Default["xdpi"] = xdpi;
            }
            if ( ydpi > 0 )
            {
                Properties.Settings.Default["ydpi"] = ydpi;
            }
            if (deviceWidthInPixels > 0)
            {
                Properties.Settings.Default["deviceWPixels"] = deviceWidthInPixels;
            }           
            if (deviceHeightInPixels > 0)
            {
                Properties.Settings.Default["deviceHPixels"] = deviceHeightInPixels;
            }

            Properties.Settings.Default.Save();
        }

        public static List<Headset> GetAllHeadsets()
        {
            try
            {
                // The query is materialised inside the try, so one profile with a missing element
                // or unparsable number makes the whole result null rather than skipping that
                // profile.
                return (from h in XDocument.Load("AlnotixVrProfiles.xml").Descendants("Headset")
                        select new Headset
                        {
                            Type = h.Element("Type").Value,
                            Name = h.Element("Name").Value,
                            kx1 = float.Parse(h.Element("k1").Value, CultureInfo.InvariantCulture),
                            ky1 = float.Parse(h.Element("k1").Value, CultureInfo.InvariantCulture),
                            kx2 = float.Parse(h.Element("k2").Value, CultureInfo.InvariantCulture),
                            ky2 = float.Parse(h.Element("k2").Value, CultureInfo.InvariantCulture),
                            screenToLenseDistance = int.Parse(h.Element("screenToLenseD").Value),
                            fovOuter = int.Parse(h.Element("fovO").Value),
                            fovInner = int.Parse(h.Element("fovI").Value),
                            fovTop = int.Parse(h.Element("fovT").Value),
                            fovBottom = int.Parse(h.Element("fovB").Value),
                            verticalAlign = h.Element("verticalAlign").Value,
                            trayToLensCenterDistance = int.Parse(h.Element("trayToLensCenterD").Value),
                        }).ToList();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the first profile whose Type equals type; no match, a missing element or a bad
        /// number all end in null, which App treats as no headset selected.
        /// </summary>
        public static Headset GetHeadset(string type)
        {
            try
            {
                var headsetElement = XDocument.Load("AlnotixVrProfiles.xml").Descendants("Headset").First(h => h.Element("Type").Value == type);
                // Parsed once and used for both axes.
                var k1 = float.Parse(headsetElement.Element("k1").Value, CultureInfo.InvariantCulture);
                var k2 = float.Parse(headsetElement.Element("k2").Value, CultureInfo.InvariantCulture);
                return new Headset
                {
                    Type = headsetElement.Element("Type").Value,
                    Name = headsetElement.Element("Name").Value,
                    kx1 = k1,
                    ky1 = k1,
                    kx2 = k2,
                    ky2 = k2,
                    screenToLenseDistance = int.Parse(headsetElement.Element("screenToLenseD").Value),
                    fovOuter = int.Parse(headsetElement.Element("fovO").Value),
                    fovInner = int.Parse(headsetElement.Element("fovI").Value),
                    fovTop = int.Parse(headsetElement.Element("fovT").Value),
                    fovBottom = int.Parse(headsetElement.Element("fovB").Value),
                    verticalAlign = headsetElement.Element("verticalAlign").Value,
                    trayToLensCenterDistance = int.Parse(headsetElement.Element("trayToLensCenterD").Value),
                };
            }
            catch (Exception) { return null; }            
        }

        /// <summary>
        /// Writes into the first profile with the same Type and saves the file; only kx1 and kx2
        /// are written as k1 and k2, and Type and Name are not. Returns false if the profile is
        /// missing or loading or saving fails.
        /// </summary>
        public static bool SaveHeadsetConfig(Headset headset)
        {
            try
            {
                var xDoc = XDocument.Load("AlnotixVrProfiles.xml");
                var headsetElement = xDoc.Descendants("Headset").First(h => h.Element("Type").Value == headset.Type);
                headsetElement.Element("k1").Value = headset.kx1.ToString(CultureInfo.InvariantCulture);
                headsetElement.Element("k2").Value = headset.kx2.ToString(CultureInfo.InvariantCulture);
                headsetElement.Element("screenToLenseD").Value = headset.screenToLenseDistance.ToString();
                headsetElement.Element("fovO").Value = headset.fovOuter.ToString();
                headsetElement.Element("fovI").Value = headset.fovInner.ToString();
                headsetElement.Element("fovT").Value = headset.fovTop.ToString();
                headsetElement.Element("fovB").Value = headset.fovBottom.ToString();
                headsetElement.Element("verticalAlign").Value = headset.verticalAlign;
                headsetElement.Element("trayToLensCenterD").Value = headset.trayToLensCenterDistance.ToString();

                xDoc.Save("AlnotixVrProfiles.xml");
                return true;
            }
            catch { return false; }
        }
    }
}
