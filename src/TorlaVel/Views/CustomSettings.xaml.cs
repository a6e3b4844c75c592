/*
 * Lets the user tune a headset profile with sliders and pushes each change straight into a native
 * library. The two coefficient sliders set distortion coefficients. The lens distance,
 * field-of-view angles, alignment and tray distance go through DistortionUtils and produce offset
 * and scale coefficients. Phone screen size and DPI come from saved user settings; when any of
 * them is zero, the phone fields are shown for manual entry, and Apply or Save stores them. Save
 * writes the slider values as a headset named Custom and selects it. Every close reapplies the
 * selected headset, or the one the window opened with, so unsaved slider values do not stay
 * applied.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace TorlaVel
{
    public partial class CustomSettings : Window
    {
        /// <summary>
        /// The headset passed to the constructor, kept as the fallback that OnClosing reapplies
        /// when the saved selection lookup returns null.
        /// </summary>
        private Headset headsetFromXml;

        /// <summary>
        /// The Set* calls replace the coefficients the native library uses and return nothing that
        /// could be checked.
        /// </summary>
        [DllImport("ScreenCaptureLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void GetDistortionCorrectionCoefs(
            out float kx1,
            out float ky1,
            out float kx2,
            out float ky2);

        [DllImport("ScreenCaptureLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetDistortionCorrectionCoefs(
            float kx1,
            float ky1,
            float kx2,
            float ky2);

        [DllImport("ScreenCaptureLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void GetGeometryCorrectionCoefs(
            out float deltaX,
            out float deltaY,
            out float scaleX,
            out float scaleY);

        [DllImport("ScreenCaptureLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetGeometryCorrectionCoefs(
            float deltaX,
            float deltaY,
            float scaleX,
            float scaleY);

        [DllImport("ScreenCaptureLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetConnectedDevicePhisicalProperties(out uint cx, out uint cy, out float xdpi, out float ydpi);

        /// <summary>
        /// The controls are filled before the handlers below are attached, so the initial values
        /// neither call into the library nor enable Save.
        /// </summary>
        public CustomSettings(Headset headset)
        {
            InitializeComponent();

            headsetFromXml = headset;

            k1Slider.Value = headset.kx1;
            k2Slider.Value = headset.kx2;
            screenToLensSlider.Value = headset.screenToLenseDistance;
            fovOSlider.Value = headset.fovOuter;
            fovISlider.Value = headset.fovInner;
            fovTopSlider.Value = headset.fovTop;
            fovBottomSlider.Value = headset.fovBottom;
            SelectAlign(headset.verticalAlign);
            trayToLensSlider.Value = headset.trayToLensCenterDistance;
            // Center alignment has no tray distance, so its panel is hidden and the window made
            // shorter. The same branch appears in alignment_Checked and ApplyLastSavedChanges.
            if (headset.verticalAlign == "Center")
            {
                Height = 800;
                trayStackPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                Height = 900;
                trayStackPanel.Visibility = Visibility.Visible;
            }
            UpdatePhoneResolutionFromSettings();
            
            k1Slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(coefficient_Changed);
            k2Slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(coefficient_Changed);
            screenToLensSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(setting_ValueChanged);
            fovOSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(setting_ValueChanged);
            fovISlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(setting_ValueChanged);
            fovTopSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(setting_ValueChanged);
            fovBottomSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(setting_ValueChanged);
            trayToLensSlider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(setting_ValueChanged);
            centerAlignment.Checked += new RoutedEventHandler(alignment_Checked);
            bottomAlignment.Checked += new RoutedEventHandler(alignment_Checked);
            topAlignment.Checked += new RoutedEventHandler(alignment_Checked);
        }

        /// <summary>
        /// The tray view model calls this through the window's dispatcher; it re-reads the stored
        /// screen parameters so the phone fields hide once all four are positive.
        /// </summary>
        public void ClientConnected()
        {
            UpdatePhoneResolutionFromSettings();
        }

        private void UpdatePhoneResolutionFromSettings()
        {
            uint width, height;
            float xdpi, ydpi;
            UserSettingsUtils.GetDeviceScreenParams(out xdpi, out ydpi, out width, out height);
            // All four values must be positive to count as known; for example, width 1080 with
            // height 0 keeps the manual fields visible.
            if (width > 0 && height > 0 && xdpi > 0 && ydpi > 0)
            {
                phoneParams.Visibility = Visibility.Hidden;
            }
            else
            {
                phoneParams.Visibility = Visibility.Visible;
            }
            // The boxes are filled even when hidden, so CheckGetFromUI later reads back the stored
            // values, zeros included.
            phoneWidthBox.Text = width.ToString();
            phoneHeightBox.Text = height.ToString();
            phoneXdpiBox.Text = xdpi.ToString();
            phoneYdpiBox.Text = ydpi.ToString();
        }

        /// <summary>
        /// An unrecognised string checks nothing and leaves the previous radio selection in place.
        /// </summary>
        private void SelectAlign(string vAlign)
        {
            switch (vAlign)
            {
                case "Top":
                    topAlignment.IsChecked = true;
                    break;
                case "Center":
                    centerAlignment.IsChecked = true;
                    break;
                case "Bottom":
                    bottomAlignment.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Bottom is also returned when no button is checked.
        /// </summary>
        private string GetSelectedAlign()
        {
            if (topAlignment.IsChecked.HasValue && topAlignment.IsChecked.Value)
                return "Top";
            if (centerAlignment.IsChecked.HasValue && centerAlignment.IsChecked.Value)
                return "Center";
            return "Bottom";
        }

        /// <summary>
        /// Each k slider feeds both the x and y coefficient of its pair, so the correction is the
        /// same on both axes. Sender and args are unused, so other methods call this with nulls to
        /// re-push the current values.
        /// </summary>
        private void coefficient_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetDistortionCorrectionCoefs((float)k1Slider.Value,
                                         (float)k1Slider.Value,
                                         (float)k2Slider.Value,
                                         (float)k2Slider.Value);
            saveBtn.IsEnabled = true;
        }
        /// <summary>
        /// Geometry needs all four stored screen parameters. If any is zero, nothing is sent to the
        /// library, but Save is still enabled.
        /// </summary>
        private void setting_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            uint w, h;
            float xdpi, ydpi;
            UserSettingsUtils.GetDeviceScreenParams(out xdpi, out ydpi, out w, out h);
            if (xdpi > 0 && ydpi > 0 && w > 0 && h > 0)
            {
                float deltaX;
                float deltaY;
                float geomScaleX;
                float geomScaleY;
                // The (int) casts truncate the slider values, so 42.7 becomes 42.
                DistortionUtils.CalculateDistortionForDevice(
                                        w,
                                        h,
                                        xdpi,
                                        ydpi,
                                        (int)screenToLensSlider.Value,
                                        (int)fovOSlider.Value,
                                        (int)fovISlider.Value,
                                        (int)fovTopSlider.Value,
                                        (int)fovBottomSlider.Value,
                                        GetSelectedAlign(),
                                        (int)trayToLensSlider.Value,
                                        out deltaX,
                                        out deltaY,
                                        out geomScaleX,
                                        out geomScaleY);
                SetGeometryCorrectionCoefs(deltaX, deltaY, geomScaleX, geomScaleY);
            }
            saveBtn.IsEnabled = true;
        }

        /// <summary>
        /// Each box yields 0 when it is empty or fails to parse. For example, "1080" gives 1080 and
        /// an empty box gives 0.
        /// </summary>
        private void CheckGetFromUI(out uint deviceX, out uint deviceY, out float xdpi, out float ydpi)
        {
            deviceX = 0;
            uint result;
            if (uint.TryParse(phoneWidthBox.Text, out result))
            {
                deviceX = result;
            }
            deviceY = 0;
            if (uint.TryParse(phoneHeightBox.Text, out result))
            {
                deviceY = result;
            }
            xdpi = 0;
            float floatResult;
            if (float.TryParse(phoneXdpiBox.Text, out floatResult))
            {
                xdpi = floatResult;
            }
            ydpi = 0;
            if (float.TryParse(phoneYdpiBox.Text, out floatResult))
            {
                ydpi = floatResult;
            }
        }

        /// <summary>
        /// Checked fires only for the button being checked, so reading centerAlignment covers every
        /// case. Geometry is recomputed because alignment changes the vertical offset.
        /// </summary>
        private void alignment_Checked(object sender, RoutedEventArgs e)
        {
            if (centerAlignment.IsChecked.HasValue && centerAlignment.IsChecked.Value)
            {
                Height = 800;
                trayStackPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                Height = 900;
                trayStackPanel.Visibility = Visibility.Visible;
            }
            // The null arguments are fine because setting_ValueChanged ignores them.
            setting_ValueChanged(null, null);
            saveBtn.IsEnabled = true;
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The k values are written into both the x and y fields, matching what
            // coefficient_Changed sends to the library.
            bool saved = UserSettingsUtils.SaveHeadsetConfig(new Headset
            {
                Type = "Custom",
                Name = "Custom",
                kx1 = (float)k1Slider.Value,
                ky1 = (float)k1Slider.Value,
                kx2 = (float)k2Slider.Value,
                ky2 = (float)k2Slider.Value,
                screenToLenseDistance = (int)screenToLensSlider.Value,
                fovOuter = (int)fovOSlider.Value,
                fovInner = (int)fovISlider.Value,
                fovTop = (int)fovTopSlider.Value,
                fovBottom = (int)fovBottomSlider.Value,
                verticalAlign = GetSelectedAlign(),
                trayToLensCenterDistance = (int)trayToLensSlider.Value
            });
            // Only a successful save selects Custom and disables Save. The selection is persisted
            // at once, so OnClosing restores Custom rather than the earlier headset.
            if (saved)
            {
                Properties.Settings.Default["selectedHeadset"] = "Custom";
                Properties.Settings.Default.Save();
                saveBtn.IsEnabled = false;
            }
            // The phone parameters are stored whether or not the headset save succeeded, using
            // whatever the boxes currently parse to.
            uint w, h;
            float xdpi, ydpi;
            CheckGetFromUI(out w, out h, out xdpi, out ydpi);
            UserSettingsUtils.SaveDeviceScreenParams(xdpi, ydpi, w, h);
        }

        private void resetBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to reset changes?",
                                "Custom settings",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ResetToDefault();
            }
        }
        /// <summary>
        /// Slider assignments and SelectAlign fire the attached handlers only when a value actually
        /// changes. The explicit height, panel and handler calls cover values that already equalled
        /// their defaults.
        /// </summary>
        private void ResetToDefault()
        {
            k1Slider.Value = 0.441;
            k2Slider.Value = 0.156;
            screenToLensSlider.Value = 42;
            fovOSlider.Value = 50;
            fovISlider.Value = 50;
            fovTopSlider.Value = 50;
            fovBottomSlider.Value = 50;
            SelectAlign("Center");
            trayToLensSlider.Value = 35;
            Height = 800;
            trayStackPanel.Visibility = Visibility.Hidden;
            coefficient_Changed(null, null);
            setting_ValueChanged(null, null);
        }

        /// <summary>
        /// For the NoDistortion and Default types, only the coefficients are pushed, with identity
        /// geometry, and the controls are left untouched. Any other type is loaded into the
        /// controls, and then both handlers push its values.
        /// </summary>
        private void ApplyLastSavedChanges(Headset headset)
        {
            if (headset.Type == "NoDistortion" || headset.Type == "Default")
            {
                SetDistortionCorrectionCoefs(headset.kx1, headset.kx1, headset.kx2, headset.kx2);
                // 0, 0, 1, 1 means no offset and unit scale, the same identity that
                // CalculateDistortionForDevice falls back to for a zero scale.
                SetGeometryCorrectionCoefs(0, 0, 1, 1);
                return;
            }

            k1Slider.Value = headset.kx1;
            k2Slider.Value = headset.kx2;
            screenToLensSlider.Value = headset.screenToLenseDistance;
            fovOSlider.Value = headset.fovOuter;
            fovISlider.Value = headset.fovInner;
            fovTopSlider.Value = headset.fovTop;
            fovBottomSlider.Value = headset.fovBottom;
            SelectAlign(headset.verticalAlign);
            trayToLensSlider.Value = headset.trayToLensCenterDistance;
            if (headset.verticalAlign == "Center")
            {
                Height = 800;
                trayStackPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                Height = 900;
                trayStackPanel.Visibility = Visibility.Visible;
            }

            coefficient_Changed(null, null);
            setting_ValueChanged(null, null);
        }

        /// <summary>
        /// Marks the input handled when it contains any non-digit: "7" passes, while "a" or "-"
        /// does not. Only accepted input enables Apply and Save.
        /// </summary>
        private void IntegerValidation(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
            if (!e.Handled)
            {
                applyPhoneParamsBtn.IsEnabled = true;
                saveBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Like IntegerValidation but also lets "." through; text such as "1.2.3" still fails
        /// float.TryParse and is read as 0 by CheckGetFromUI.
        /// </summary>
        private void FloatValidation(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
            if (!e.Handled)
            {
                applyPhoneParamsBtn.IsEnabled = true;
                saveBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// The typed values are stored first because setting_ValueChanged reads the screen
        /// parameters from settings, not from the boxes.
        /// </summary>
        private void applyPhoneParamslBtn_Click(object sender, RoutedEventArgs e)
        {
            uint width, height;
            float xdpi, ydpi;
            CheckGetFromUI(out width, out height, out xdpi, out ydpi);
            UserSettingsUtils.SaveDeviceScreenParams(xdpi, ydpi, width, height);
            coefficient_Changed(null, null);
            setting_ValueChanged(null, null);
            applyPhoneParamsBtn.IsEnabled = false;
        }

        /// <summary>
        /// Closing runs OnClosing, which restores the last saved headset, so unsaved changes are
        /// dropped.
        /// </summary>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Do you want to cancel changes?",
                                "Custom settings",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs on every close path, including Cancel and the window's own close button; after a
        /// successful Save, the headset it restores is the Custom one just written.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            string lastSavedHeadset = Properties.Settings.Default["selectedHeadset"] as string;
            // When GetHeadset returns null, for a missing or unknown selection, the headset the
            // window was opened with is applied instead.
            ApplyLastSavedChanges(UserSettingsUtils.GetHeadset(lastSavedHeadset) ?? headsetFromXml);
            base.OnClosing(e);
        }
    }
}
