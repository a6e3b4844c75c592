/*
 * Runs a single-instance tray application that starts a native screen-capture server, shows a tray
 * icon and keeps a command Server running. OnStartup first checks native support and the
 * single-instance mutex, then initialises the native server with the Connected callback, creates
 * the tray icon and Server, and pushes stored settings and headset correction coefficients into
 * the native libraries. Native connection events arrive through Connected, which updates the icon
 * and stores the device's screen parameters; the tray's disconnect request goes to Disconnect,
 * which replaces the Server. OnExit tears everything down only when startup got past all three
 * early-exit checks.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using CommandServer;
using H.NotifyIcon;
using System.Windows.Controls.Primitives;
using System.Globalization;


namespace TorlaVel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Signature native code uses to report connection changes; Connected treats 1 as connected
        /// and any other value as disconnected.
        /// </summary>
        delegate void ConnectedCallback(int connected);
        /// <summary>
        /// Named system-wide mutex that limits the application to one running instance; OnStartup
        /// tests it and OnExit releases it.
        /// </summary>
        static Mutex applicationMutex = new Mutex(true, "CF5934B6-E609-4AE5-836B-5405E053933A");
        /// <summary>
        /// Set when startup stops early (no native support, failed init, or another instance
        /// running), so OnExit skips teardown of objects that were never created.
        /// </summary>
        static bool exitAnotherInstance = false;
        /// <summary>
        /// Version of this assembly, passed to every Server through ServerSettings.
        /// </summary>
        Version alnotixVersion;

        public App()
        {
            alnotixVersion = Assembly.GetExecutingAssembly().GetName().Version;
        }

        #region PInvoke Methods
        /// <summary>
        /// A result of 0 means the native capture server cannot run here; OnStartup checks this
        /// before anything else.
        /// </summary>
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "ServerCanRun", CallingConvention = CallingConvention.StdCall)]
        private static extern int ServerCanRun();

        /// <summary>
        /// A result of 0 means initialisation failed; the delegate is what native code calls on
        /// connection changes.
        /// </summary>
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "InitServer", CallingConvention = CallingConvention.StdCall)]
        private static extern int InitServer(ConnectedCallback connected);

        [DllImport("ScreenCaptureLib.dll", EntryPoint = "DoneServer", CallingConvention = CallingConvention.StdCall)]
        private static extern void DoneServer();

        [DllImport("ScreenCaptureLib.dll", EntryPoint = "HookToProcess", CallingConvention = CallingConvention.StdCall)]
        private static extern int HookToProcess(IntPtr windHandle);

        [DllImport("ScreenCaptureLib.dll", EntryPoint = "ChangeQuality", CallingConvention = CallingConvention.StdCall)]
        private static extern void ChangeQuality(int value);

        [DllImport("ScreenCaptureLib.dll", EntryPoint = "DisconnectAllClients", CallingConvention = CallingConvention.StdCall)]
        private static extern void DisconnectAllClients();

        [DllImport("ScreenCaptureLib.dll", EntryPoint = "SetWin7Capture", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetWin7Capture();


        [DllImport("ScreenCaptureLib.dll", EntryPoint = "GetEncoderType", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetEncoderType();        
        
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "SetEncoderType", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetEncoderType(int encoder);


        [DllImport("ScreenCaptureLib.dll", EntryPoint = "GetCaptureMonitor", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetCaptureMonitor();
        
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "SetCaptureMonitor", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetCaptureMonitor(int monitor);


        [DllImport("ScreenCaptureLib.dll", EntryPoint = "GetDistortionCorrectionCoefs", CallingConvention = CallingConvention.StdCall)]
        private static extern void GetDistortionCorrectionCoefs(out float kx1, out float ky1, out float kx2, out float ky2);
        
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "SetDistortionCorrectionCoefs", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetDistortionCorrectionCoefs(float kx1, float ky1, float kx2, float ky2);



        [DllImport("ScreenCaptureLib.dll", EntryPoint = "GetGeometryCorrectionCoefs", CallingConvention = CallingConvention.StdCall)]
        private static extern void GetGeometryCorrectionCoefs(out float deltaX, out float deltaY, out float scaleX, out float scaleY);
        
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "SetGeometryCorrectionCoefs", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetGeometryCorrectionCoefs(float deltaX, float deltaY, float scaleX, float scaleY);

        /// <summary>
        /// Fills the connected device's pixel size and DPI; Connected passes them to
        /// SaveDeviceScreenParams, which ignores zero values.
        /// </summary>
        [DllImport("ScreenCaptureLib.dll", EntryPoint = "GetConnectedDevicePhisicalProperties", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetConnectedDevicePhisicalProperties(out uint cx, out uint cy, out float xdpi, out float ydpi);

        /// <summary>
        /// Receives the percentages stored in the xSensitivity and ySensitivity settings at
        /// startup.
        /// </summary>
        [DllImport("InputParser.dll", EntryPoint = "ChangeSensitivity", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ChangeSensitivity(int xPercentage, int yPercentage);

        /// <summary>
        /// Receives 1 or 0 from the watchVideo setting.
        /// </summary>
        [DllImport("InputParser.dll", EntryPoint = "TrackVideo", CallingConvention = CallingConvention.StdCall)]        
        private static extern void TrackVideo(int track);
        #endregion

        /// <summary>
        /// Holds the delegate given to InitServer; keeping it in a field keeps it reachable while
        /// native code may still call it, as the runtime requires for delegates passed to unmanaged
        /// code.
        /// </summary>
        private ConnectedCallback captureCallback;

        private void Connected(int connected)
        {
            bool con = connected == 1;
            ClientConnected(con);

            // Only a connect event reads the device properties, so the stored screen parameters
            // always come from the latest connected device.
            if (con)
            {
                uint cx, cy;
                float xdpi, ydpi;
                GetConnectedDevicePhisicalProperties(out cx, out cy, out xdpi, out ydpi);                
                UserSettingsUtils.SaveDeviceScreenParams(xdpi, ydpi, cx, cy);

                iconContext.ClientConnected();
            }   
        }

        private TaskbarIcon notifyIcon;
        private Server server;

        private TrayIconViewModel iconContext;

        private void ClientConnected(bool connected)
        {
            iconContext.ChangeIcon(connected);            
        }

        /// <summary>
        /// Drops all native clients and replaces the command Server with a fresh one built from the
        /// current settings.
        /// </summary>
        private void Disconnect()
        {
            DisconnectAllClients();
            
            ClientConnected(false);
            // Detached before Stop so the old server no longer drives the icon.
            server.Connected -= ClientConnected;
            server.Stop();

            ServerSettings settings = new ServerSettings()
            {
                InstanceId = UserSettingsUtils.GetAlnotixInstanceId(),
                Version = alnotixVersion,
                FullWidth = UserSettingsUtils.GetFullWidth(),
                PromoCode = UserSettingsUtils.GetPromoCode(),
            };

            server = new Server(settings);
            server.Connected += ClientConnected;            
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Checked before the mutex, so an unsupported system exits without ever taking it.
            if (ServerCanRun() == 0)
            {
                MessageBox.Show("The AlnoTix Server requires Window 7 SP1 and Window 7 Platform Update", "Missing required Windows updates", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Shutdown();

                // OnExit reads this flag to skip teardown, since the server, icon and callback
                // were never set up.
                exitAnotherInstance = true;
                return;
            }

            // A zero timeout makes a second instance fail at once instead of waiting for the first
            // to exit.
            if (applicationMutex.WaitOne(TimeSpan.Zero, true))
            {
                // Makes culture-sensitive parsing on this thread, such as the int.Parse calls in
                // UserSettingsUtils, independent of the user's locale.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                captureCallback += Connected;

                // Native init runs before the tray icon and Server exist, so a failure leaves
                // nothing to clean up.
                if (InitServer(captureCallback) == 0)
                {
                    MessageBox.Show("The Alnotix VR encounter an error during initialization\r\n\r\nCheck log-files at <User>/AppData/Local/TorlaVel/Logs\r\n\r\nPlease contact Alnotix VR at support@vrstream.example", "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Shutdown();
                    exitAnotherInstance = true;
                    return;
                }

                base.OnStartup(e);

                // The icon comes from an application resource; ForceCreate puts it in the tray
                // even though no window hosts it.
                notifyIcon = (TaskbarIcon)FindResource("TrayIcon");
                notifyIcon.ForceCreate();

                iconContext = new TrayIconViewModel();
                // The tray view model raises Disconnected when the user asks to drop clients;
                // OnExit detaches this handler.
                iconContext.Disconnected += Disconnect;

                notifyIcon.DataContext = iconContext;

                var customPopup = new WelcomePopup();
                // The welcome balloon slides in and closes after 12000 ms, i.e. 12 seconds.
                notifyIcon.ShowCustomBalloon(customPopup, PopupAnimation.Slide, 12000);   
             
                ServerSettings settings = new ServerSettings()
                {
                    InstanceId = UserSettingsUtils.GetAlnotixInstanceId(),
                    Version = alnotixVersion,
                    FullWidth = UserSettingsUtils.GetFullWidth(),
                    PromoCode = UserSettingsUtils.GetPromoCode(),
                };

                server = new Server(settings);
                server.Connected += ClientConnected;

                // Stored settings are pushed into the native libraries only after InitServer has
                // succeeded.
                int xp = (int)TorlaVel.Properties.Settings.Default["xSensitivity"];
                int yp = (int)TorlaVel.Properties.Settings.Default["ySensitivity"];
                ChangeSensitivity(xp, yp);
                ChangeQuality((int)TorlaVel.Properties.Settings.Default["quality"]);
                TrackVideo((bool)TorlaVel.Properties.Settings.Default["watchVideo"] ? 1 : 0);
                SetCaptureMonitor((int)TorlaVel.Properties.Settings.Default["selectedMonitor"]);

                // GetHeadset returns null on any failure, including an unknown type, and then no
                // correction coefficients are set here.
                var headset = UserSettingsUtils.GetHeadset((string)TorlaVel.Properties.Settings.Default["selectedHeadset"]);
                if ( headset != null )
                {
                    // The same coefficient goes to both axes; GetHeadset fills x and y from one k1
                    // and one k2 anyway.
                    SetDistortionCorrectionCoefs(headset.kx1, headset.kx1, headset.kx2, headset.kx2);

                    // Some headset doesn't need calculation of geometry distortion
                    if ( headset.Type == "NoDistortion" || headset.Type == "Default" )
                    {
                        // Zero offset and unit scale leave the image geometry unchanged.
                        SetGeometryCorrectionCoefs(0, 0, 1, 1);                        
                    }
                    else
                    {
                        float xdpi, ydpi;
                        uint deviceWidthInPixels, deviceHeightInPixels;
                        // These values were saved by Connected during an earlier connection.
                        UserSettingsUtils.GetDeviceScreenParams(out xdpi, out ydpi, out deviceWidthInPixels, out deviceHeightInPixels);
                        // If any stored value is zero, no geometry correction is set here.
                        if (xdpi > 0 && ydpi > 0 && deviceWidthInPixels > 0 && deviceHeightInPixels > 0 )
                        {
                            float deltaX, deltaY;
                            float scaleX, scaleY;
                            DistortionUtils.CalculateDistortionForDevice(deviceWidthInPixels, deviceHeightInPixels,
                                xdpi, ydpi,
                                headset.screenToLenseDistance,
                                headset.fovOuter, headset.fovInner, headset.fovTop, headset.fovBottom,
                                headset.verticalAlign, headset.trayToLensCenterDistance,
                                out deltaX, out deltaY, out scaleX, out scaleY);
                            SetGeometryCorrectionCoefs(deltaX, deltaY, scaleX, scaleY);
                        }
                    }
                }

            }
            else
            {
                exitAnotherInstance = true;       
                // Another instance holds the mutex, so this one quits without touching the native
                // server.
                Application.Current.Shutdown();                
            }            
        }

        /// <summary>
        /// Dispose tray icon and other used resources.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnExit(ExitEventArgs e)
        {
            // Teardown runs in reverse of startup: native server first, then the callback, Server,
            // tray handler and icon.
            if (!exitAnotherInstance)
            {
                DoneServer();

                captureCallback -= Connected;

                server.Stop();

                iconContext.Disconnected -= Disconnect;

                notifyIcon.Dispose();

                base.OnExit(e);

                // Released last, so a new instance cannot start until this one has finished
                // shutting down.
                applicationMutex.ReleaseMutex();
            }
            else
            {
                base.OnExit(e);
            }
        }
    }
}
