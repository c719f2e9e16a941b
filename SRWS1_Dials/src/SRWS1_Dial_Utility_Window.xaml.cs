/*
 * Reads a steering-wheel control box through the native DisplayInputs call every 10 ms and turns
 * its three dial positions and paddle value into a vJoy virtual joystick. Each dial is sent out as
 * an axis or as button presses, depending on a per-dial mode chosen in the menus and saved in
 * application settings. Window_Loaded first runs SetupJoystick, which finds the vJoy device whose
 * registry report descriptor matches the expected bytes, acquires it and reads the axis maximum;
 * it then starts the update timer. Each tick stores the readings in X, Y, Z and RZ, queues the
 * dial-image rotation on the dispatcher and calls SetAxes, which compares the readings with the
 * last handled positions. Plus/minus presses are counted and released by separate 75 ms timers,
 * and all these timer handlers run on thread-pool threads. The window hides to a notification-area
 * icon instead of closing, and a menu command can write the expected descriptor into the registry.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using vJoyInterfaceWrap;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Security.Principal;
using log4net;

namespace SRWS1_Dials
{
    /// <summary>
    /// Interaction logic for SRWS1_Dial_Utility_Window.xaml
    /// </summary>
    public partial class SRWS1_Dial_Utility_Window : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// log4net logger; the constructor loads its configuration with DOMConfigurator.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(SRWS1_Dial_Utility_Window));
        /// <summary>
        /// Created in SetupJoystick; the timer handlers use it for every axis and button write.
        /// </summary>
        public static vJoy joystick;
        public static vJoy.JoystickState iReport;
        /// <summary>
        /// vJoy device number. SetupJoystick replaces it with the index found by
        /// SRWS1VJoyDeviceAvaliable (1 to 8), where 0 means no match.
        /// </summary>
        public static uint id = 1;
        /// <summary>
        /// Maximum of the X axis, filled by GetVJDAxisMax. It scales the X, Y, Z and RZ writes
        /// alike, and the axis modes skip their write while it is 0.
        /// </summary>
        long maxval;
        /// <summary>
        /// Per-dial modes, loaded from settings as ints cast to DialState and changed by the menu
        /// handlers.
        /// </summary>
        private DialState leftDialState;
        private DialState centerDialState;
        private DialState rightDialState;
        /// <summary>
        /// Pending plus/minus presses. SetAxes increments these and the 75 ms release handlers
        /// decrement them; while a count stays above zero, its timer keeps pressing the button
        /// again.
        /// </summary>
        private int centerPlusPressed = 0;
        private int centerMinusPressed = 0;
        private int leftPlusPressed = 0;
        private int leftMinusPressed = 0;

        /// <summary>
        /// Native entry point that fills INPUTS with the current control-box readings;
        /// updateTimer_Elapsed calls it on every tick.
        /// </summary>
        [DllImport("SRWSample.dll", EntryPoint = "DisplayInputs")]
        public static extern void DisplayInputs(out INPUTS inputs);

        // inputs struct 
        public struct INPUTS
        {
            /// <summary>
            /// A C# struct is laid out sequentially by default, so the field order here must match
            /// the native struct field for field.
            /// </summary>
            public int paddle_l;
            public int paddle_r;
            /// <summary>
            /// Dial positions. SetAxes treats the left and center dials as 0 to 11, with 11 and 0
            /// adjacent, and the right dial as 0 to 3.
            /// </summary>
            public int dial_l;
            public int dial_c;
            public int dial_r;
        };

        /// <summary>
        /// Latest readings, exposed for binding through DataContext. PropertyChanged is raised for
        /// X, Y and Z but not for RZ.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RZ { get; set; }

        // track io changes every 10 ms
        System.Timers.Timer updateTimer = new System.Timers.Timer(10);
        /// <summary>
        /// Release timers. AutoReset is left at its default, so each one fires every 75 ms until
        /// its handler stops it.
        /// </summary>
        System.Timers.Timer checkLeftPlusPressed = new System.Timers.Timer(75);
        System.Timers.Timer checkLeftMinusPressed = new System.Timers.Timer(75);
        System.Timers.Timer checkCenterPlusPressed = new System.Timers.Timer(75);
        System.Timers.Timer checkCenterMinusPressed = new System.Timers.Timer(75);

        /// <summary>
        /// Last handled dial positions. The value -1 marks "no reading yet", so in plus/minus mode
        /// the first reading only records the position. In axis mode these fields are not updated,
        /// so the axis is written on every tick.
        /// </summary>
        int currentRightButton = -1;
        int currentCenterButton = -1;
        int currentLeftButton = -1;
        /// <summary>
        /// Last paddle value written, so the RZ axis is written only when the paddle value changes.
        /// </summary>
        int previousRZ = -1;

        /// <summary>
        /// Paddle output switch, loaded from settings in Window_Loaded.
        /// </summary>
        bool enablePaddles = true;

        /// <summary>
        /// The window starts hidden, so the notification-area icon is the way back to it.
        /// </summary>
        System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "SRWS1 Dials", Visible = true };

        public SRWS1_Dial_Utility_Window()
        {
            InitializeComponent();
            // Double-clicking the tray icon reuses the Show menu handler with null event args.
            notifyIcon.DoubleClick += (sender, e) => ShowMenuItem_Click(sender, null);

            log4net.Config.DOMConfigurator.Configure();
        }

        private void SetupJoystick()
        {
            // Looks up the device by comparing report descriptors, so a vJoy device with a
            // different layout is never used.
            id = SRWS1VJoyDeviceAvaliable();
            // No matching device shuts the application down through the same path as the Exit
            // menu.
            if (id == 0)
            {
                Console.WriteLine("vJoy device not found.");
                // Closing only hides the window, so this exits the way Tools > Exit does.
                ExitMenuItem_Click(this, null);
                return;
            }
            joystick = new vJoy();
            iReport = new vJoy.JoystickState();

            // Returning here leaves maxval at 0, so SetAxes skips the dial axis writes afterwards.
            if (!joystick.vJoyEnabled())
            {
                logger.Error("vJoy driver not enabled: Failed Getting vJoy attributes.");
                return;
            }

            logger.InfoFormat("Vendor: {0}\nProduct :{1}\nVersion Number:{2}", joystick.GetvJoyManufacturerString(), joystick.GetvJoyProductString(), joystick.GetvJoySerialNumberString());

            VjdStat status = joystick.GetVJDStatus(id);
            switch (status)
            {
                case VjdStat.VJD_STAT_OWN:
                    logger.InfoFormat("vJoy Device {0} is already owned by this feeder", id);
                    break;
                case VjdStat.VJD_STAT_FREE:
                    logger.InfoFormat("vJoy Device {0} is free", id);
                    break;
                case VjdStat.VJD_STAT_BUSY:
                    logger.ErrorFormat("vJoy Device {0} is already owned by another feeder. Cannot continue", id);
                    return;
                case VjdStat.VJD_STAT_MISS:
                    logger.ErrorFormat("vJoy Device {0} is not installed or disabled. Cannot continue", id);
                    return;
                default:
                    logger.ErrorFormat("vJoy Device {0} general error. Cannot continue", id);
                    return;
            }

            // Check which axes are supported
            bool AxisX = joystick.GetVJDAxisExist(id, HID_USAGES.HID_USAGE_X);
            bool AxisY = joystick.GetVJDAxisExist(id, HID_USAGES.HID_USAGE_Y);
            bool AxisZ = joystick.GetVJDAxisExist(id, HID_USAGES.HID_USAGE_Z);
            bool AxisRZ = joystick.GetVJDAxisExist(id, HID_USAGES.HID_USAGE_RZ);

            logger.InfoFormat("Axis X\t\t{0}", AxisX ? "Enabled" : "Disabled");
            logger.InfoFormat("Axis Y\t\t{0}", AxisY ? "Enabled" : "Disabled");
            logger.InfoFormat("Axis Z\t\t{0}", AxisZ ? "Enabled" : "Disabled");
            logger.InfoFormat("Axis RZ\t\t{0}", AxisRZ ? "Enabled" : "Disabled");

            // Acquire the target
            if (((status == VjdStat.VJD_STAT_OWN) || ((status == VjdStat.VJD_STAT_FREE) && !joystick.AcquireVJD(id))))
            {
                logger.ErrorFormat("Failed to acquire vJoy device number {0}.\n", id);
                return;
            }
            else
                logger.InfoFormat("Acquired: vJoy device number {0}.\n", id);

            // Only the X maximum is read, so all axes are assumed to share one range.
            joystick.GetVJDAxisMax(id, HID_USAGES.HID_USAGE_X, ref maxval);
            logger.InfoFormat("Axis range detected 0-{0}.", maxval);
        }

        /// <summary>
        /// Turns the latest readings into vJoy output, one dial at a time, and acts only where a
        /// position differs from the last handled one. Button mode sends the left dial to buttons 1
        /// to 12 (X+1), the center dial to 13 to 24 (Y+13) and the right dial to 25 to 28 (Z+25).
        /// Plus/minus mode reuses buttons 1/2 and 13/14 from those ranges. It runs on a timer
        /// thread-pool thread.
        /// </summary>
        private void SetAxes()
        {
            if (currentLeftButton != X)
            {
                logger.Info("Left dial moved to position " + currentLeftButton);
                switch (leftDialState)
                {
                    case DialState.Axis:
                        {
                            // Skips the write while no axis range is known, for example after
                            // SetupJoystick returned early.
                            if (maxval != 0)
                            {
                                logger.Info("Setting left axis to " + (int)(X / 11.0 * maxval) / maxval + "%");
                                // Maps 0..11 onto 0..maxval. For example, X=6 with maxval 32767
                                // gives (int)(6/11.0*32767) = 17872, and X=11 gives the full
                                // 32767.
                                joystick.SetAxis((int)(X / 11.0 * maxval), id, HID_USAGES.HID_USAGE_X);
                            }
                        }
                        break;
                    case DialState.Button:
                        // Each position change produces one 75 ms tap; for example, X=5 taps
                        // button 6.
                        currentLeftButton = X;
                        logger.Info("Pressing button " + currentLeftButton + 1);
                        uint leftButton = (uint)(currentLeftButton + 1);
                        joystick.SetBtn(true, id, leftButton);
                        // The lambda captures the local leftButton, so a later dial change cannot
                        // alter which button this task releases.
                        Task.Factory.StartNew(() =>
                       {
                           System.Threading.Thread.Sleep(75);
                           logger.Info("Releasing button " + leftButton);
                           joystick.SetBtn(false, id, leftButton);
                       }
                       );
                        break;
                    case DialState.PlusMinus:

                        // The dial wraps around, so a step from 0 to 11 counts as minus and a step
                        // from 11 to 0 counts as plus. Any other change takes its direction from
                        // the comparison. Button 1 is minus and button 2 is plus. The first reading
                        // only takes the position.
                        if (currentLeftButton == 0 && X == 11)
                        {
                            logger.Info("Pressing button 1");
                            joystick.SetBtn(true, id, 1);
                            // Counting instead of pressing directly means steps that arrive while
                            // the button is still held are replayed later by
                            // checkLeftMinusPressed. A jump of several positions within one 10 ms
                            // tick still counts as one step.
                            leftMinusPressed++;
                            // The timer is started only when it is idle; a timer that is already
                            // running picks up the higher count on its next tick.
                            if (!checkLeftMinusPressed.Enabled)
                                checkLeftMinusPressed.Start();
                        }
                        else if (currentLeftButton == 11 && X == 0)
                        {
                            logger.Info("Pressing button 2");
                            joystick.SetBtn(true, id, 2);
                            leftPlusPressed++;
                            if (!checkLeftPlusPressed.Enabled)
                                checkLeftPlusPressed.Start();
                        }
                        else if (currentLeftButton > X)
                        {
                            logger.Info("Pressing button 1");
                            joystick.SetBtn(true, id, 1);
                            leftMinusPressed++;
                            if (!checkLeftMinusPressed.Enabled)
                                checkLeftMinusPressed.Start();
                        }
                        else if (currentLeftButton != -1)
                        {
                            logger.Info("Pressing button 2");
                            joystick.SetBtn(true, id, 2);
                            leftPlusPressed++;
                            if (!checkLeftPlusPressed.Enabled)
                                checkLeftPlusPressed.Start();
                        }
                        // Records the position in every plus/minus case, including the first
                        // reading.
                        currentLeftButton = X;
                        break;

                }

            }
            if (currentCenterButton != Y)
            {
                logger.Info("Center dial moved to position " + currentCenterButton);
                switch (centerDialState)
                {
                    case DialState.Axis:
                        {
                            if (maxval != 0)
                            {
                                logger.Info("Setting left axis to " + (int)(Y / 11.0 * maxval) / maxval + "%");
                                // Same 0..11 scaling as the left dial, written to the Y axis.
                                joystick.SetAxis((int)(Y / 11.0 * maxval), id, HID_USAGES.HID_USAGE_Y);
                            }
                        }
                        break;
                    case DialState.Button:
                        // For example, Y=0 taps button 13 and Y=11 taps button 24.
                        currentCenterButton = Y;
                        logger.Info("Pressing button " + currentLeftButton + 13);
                        uint centerButton = (uint)(currentCenterButton + 13);
                        joystick.SetBtn(true, id, centerButton);
                        Task.Factory.StartNew(() =>
                       {
                           System.Threading.Thread.Sleep(75);
                           logger.Info("Releasing button " + centerButton);
                           joystick.SetBtn(false, id, centerButton);
                       }
                       );
                        break;
                    case DialState.PlusMinus:
                        {
                            // Same wrap rule as the left dial, with button 13 for minus and button
                            // 14 for plus.
                            if (currentCenterButton == 0 && Y == 11)
                            {
                                logger.Info("Pressing button 13");
                                joystick.SetBtn(true, id, 13);
                                centerMinusPressed++;
                                if (!checkCenterMinusPressed.Enabled)
                                    checkCenterMinusPressed.Start();
                            }
                            else if (currentCenterButton == 11 && Y == 0)
                            {
                                logger.Info("Pressing button 14");
                                joystick.SetBtn(true, id, 14);
                                centerPlusPressed++;
                                if (!checkCenterPlusPressed.Enabled)
                                    checkCenterPlusPressed.Start();
                            }
                            else if (currentCenterButton > Y)
                            {
                                logger.Info("Pressing button 13");
                                joystick.SetBtn(true, id, 13);
                                centerMinusPressed++;
                                if (!checkCenterMinusPressed.Enabled)
                                    checkCenterMinusPressed.Start();
                            }
                            else if (currentCenterButton != -1)
                            {
                                logger.Info("Pressing button 14");
                                joystick.SetBtn(true, id, 14);
                                centerPlusPressed++;
                                if (!checkCenterPlusPressed.Enabled)
                                    checkCenterPlusPressed.Start();
                            }
                            currentCenterButton = Y;
                        }
                        break;
                    // Positions 1 to 9 tap buttons 14 to 22 (Y+13). Moving to 0, 10 or 11 taps the
                    // button of the previous position again, but only when that position was 1 or
                    // 9. For example, 9→10 taps 22 again, while 5→0 taps nothing.
                    case DialState.iRacing:
                        {
                            // Y > 9 covers positions 10 and 11.
                            if (Y == 0 || Y > 9)
                            {
                                logger.Info("Clearing F-Box display");
                                if (currentCenterButton == 1)
                                {
                                    logger.Info("Pressing button " + 1 + 13);
                                    // 14 is the button for position 1 (1+13).
                                    joystick.SetBtn(true, id, 14);
                                    Task.Factory.StartNew(() =>
                                   {
                                       System.Threading.Thread.Sleep(75);
                                       logger.Info("Releasing button " + 1 + 13);
                                       joystick.SetBtn(false, id, 14);
                                   }
                                   );
                                }
                                else if (currentCenterButton == 9)
                                {
                                    logger.Info("Pressing button " + 9 + 13);
                                    // 22 is the button for position 9 (9+13).
                                    joystick.SetBtn(true, id, 22);
                                    Task.Factory.StartNew(() =>
                                   {
                                       System.Threading.Thread.Sleep(75);
                                       logger.Info("Releasing button " + 9 + 13);
                                       joystick.SetBtn(false, id, 22);
                                   }
                                   );
                                }
                            }
                            else if (Y >= 1 && Y <= 9)
                            {
                                logger.Info("Pressing button " + Y + 13);
                                // For example, Y=4 taps button 17.
                                uint fboxButton = (uint)(Y + 13);
                                joystick.SetBtn(true, id, fboxButton);
                                Task.Factory.StartNew(() =>
                                    {
                                        System.Threading.Thread.Sleep(75);
                                        logger.Info("Releasing button " + fboxButton);
                                        joystick.SetBtn(false, id, fboxButton);
                                    }
                                    );
                            }
                            // Recorded after the press, so the next move to 0, 10 or 11 can see
                            // which end position it came from.
                            currentCenterButton = Y;
                        } break;

                }
            }
            if (currentRightButton != Z)
            {
                logger.Info("Right dial moved to position " + currentCenterButton);
                switch (rightDialState)
                {
                    case DialState.Axis:
                        {
                            if (maxval != 0)
                            {
                                logger.Info("Setting right axis to " + (int)(Z / 11.0 * maxval) / maxval + "%");
                                // Scales Z over 0..3, so Z=3 gives maxval; for example, Z=1 with
                                // maxval 32767 gives 10922.
                                joystick.SetAxis((int)(Z / 3.0 * maxval), id, HID_USAGES.HID_USAGE_Z);
                            }
                        }
                        break;
                    case DialState.Button:
                        // The right dial has no plus/minus case, so any other mode value produces
                        // no output for it.
                        currentRightButton = Z;
                        logger.Info("Pressing button " + (currentRightButton + 25));
                        // For example, Z=0 taps button 25 and Z=3 taps button 28.
                        uint rightButton = (uint)(currentRightButton + 25);
                        joystick.SetBtn(true, id, rightButton);
                        Task.Factory.StartNew(() =>
                       {
                           System.Threading.Thread.Sleep(75);
                           logger.Info("Releasing button " + rightButton);
                           joystick.SetBtn(false, id, rightButton);
                       }
                       );
                        break;
                }

            }
            // When paddles are disabled the RZ axis keeps whatever value it was last given.
            if (enablePaddles)
            {
                if (previousRZ != RZ)
                {
                    previousRZ = RZ;
                    // Inverts the paddle value: RZ=0 gives maxval and RZ=1023 gives 0. For
                    // example, RZ=512 with maxval 32767 gives (int)(32767 - 16399.5) = 16367.
                    joystick.SetAxis((int)(maxval - ((RZ / 1023.0) * maxval)), id, HID_USAGES.HID_USAGE_RZ);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before the timers start, so the first ticks already have joystick, id and
            // maxval.
            SetupJoystick();

            // subscribe to the update event
            updateTimer.Elapsed += updateTimer_Elapsed;
            checkCenterPlusPressed.Elapsed += checkCenterPlusPressed_Elapsed;
            checkCenterMinusPressed.Elapsed += checkCenterMinusPressed_Elapsed;
            checkLeftPlusPressed.Elapsed += checkLeftPlusPressed_Elapsed;
            checkLeftMinusPressed.Elapsed += checkLeftMinusPressed_Elapsed;

            // Timer ticks can begin before the dial modes below are read from settings.
            updateTimer.Start();


            leftDialState = (DialState)Properties.Settings.Default.LeftDialState;
            centerDialState = (DialState)Properties.Settings.Default.CenterDialState;
            rightDialState = (DialState)Properties.Settings.Default.RightDialState;
            enablePaddles = Properties.Settings.Default.PaddleState;

            // The menu handlers that checkDialMenus calls also save the settings again.
            checkDialMenus();
            // Minimizing triggers Window_StateChanged, which hides the window, leaving only the
            // tray icon.
            this.WindowState = System.Windows.WindowState.Minimized;
            // Lets the XAML bind to X, Y, Z and RZ.
            this.DataContext = this;
        }

        /// <summary>
        /// Each 75 ms tick releases button 1 and uses up one pending press. If more remain, it
        /// waits 25 ms and presses again, so that one re-press is held for about 50 ms. For
        /// example, a count of 3 gives three separate presses over three ticks before the timer
        /// stops.
        /// </summary>
        void checkLeftMinusPressed_Elapsed(object sender, ElapsedEventArgs e)
        {
            logger.Info("Releasing button 1");
            joystick.SetBtn(false, id, 1);
            leftMinusPressed--;
            // The <= check also stops the timer if the count is already at or below zero.
            if (leftMinusPressed <= 0)
            {
                checkLeftMinusPressed.Stop();
            }
            else
            {
                System.Threading.Thread.Sleep(25);
                logger.Info("Pressing button 1");
                joystick.SetBtn(true, id, 1);
            }
        }
        /// <summary>
        /// Same release-and-repeat cycle as the left minus handler, for button 2.
        /// </summary>
        void checkLeftPlusPressed_Elapsed(object sender, ElapsedEventArgs e)
        {
            logger.Info("Releasing button 2");
            joystick.SetBtn(false, id, 2);
            leftPlusPressed--;
            if (leftPlusPressed <= 0)
            {
                checkLeftPlusPressed.Stop();
            }
            else
            {
                System.Threading.Thread.Sleep(25);
                logger.Info("Pressing button 2");
                joystick.SetBtn(true, id, 2);
            }
        }


        /// <summary>
        /// Same release-and-repeat cycle, for center button 13.
        /// </summary>
        void checkCenterMinusPressed_Elapsed(object sender, ElapsedEventArgs e)
        {
            logger.Info("Releasing button 13");
            joystick.SetBtn(false, id, 13);
            centerMinusPressed--;
            if (centerMinusPressed <= 0)
            {
                checkCenterMinusPressed.Stop();
            }
            else
            {
                System.Threading.Thread.Sleep(25);
                logger.Info("Pressing button 13");
                joystick.SetBtn(true, id, 13);
            }
        }
        /// <summary>
        /// Same release-and-repeat cycle, for center button 14.
        /// </summary>
        void checkCenterPlusPressed_Elapsed(object sender, ElapsedEventArgs e)
        {
            logger.Info("Releasing button 14");
            joystick.SetBtn(false, id, 14);
            centerPlusPressed--;
            if (centerPlusPressed <= 0)
            {
                checkCenterPlusPressed.Stop();
            }
            else
            {
                System.Threading.Thread.Sleep(25);
                logger.Info("Pressing button 14");
                joystick.SetBtn(true, id, 14);
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread every 10 ms, so UI changes below must go through the
        /// dispatcher.
        /// </summary>
        void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // get inputs from control box
            DisplayInputs(out INPUTS inputs);

            X = inputs.dial_l;
            Y = inputs.dial_c;
            Z = inputs.dial_r;
            // The higher of the two paddle values drives the single RZ axis.
            RZ = Math.Max(inputs.paddle_r, inputs.paddle_l);

            try
            {
                // BeginInvoke queues the UI update at Background priority and returns without
                // waiting, so SetAxes is not delayed by rendering.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(()
                    =>
                {
                    // 30 degrees per position, turning around the point (31.5, 38), so 12
                    // positions make a full turn. The right dial starts at -45 degrees; for
                    // example, Z=2 gives 15 degrees.
                    leftDialImage.RenderTransform = new RotateTransform(30 * X, 31.5, 38);
                    centerDialImage.RenderTransform = new RotateTransform(30 * Y, 31.5, 38);
                    rightDialImage.RenderTransform = new RotateTransform(-45 + 30 * Z, 31.5, 38);
                    paddlesSlider.Value = RZ;
                }));
            }
            catch (NullReferenceException) { }

            OnPropertyChanged("X");
            OnPropertyChanged("Y");
            OnPropertyChanged("Z");

            // Runs after X, Y, Z and RZ are set in this tick.
            SetAxes();
        }

        /// <summary>
        /// Disposes the tray icon before shutting down so it does not stay behind. Window_Closing
        /// cancels closing, so this handler is the exit path.
        /// </summary>
        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            notifyIcon.Dispose();
            Application.Current.Shutdown();
        }

        private void ShowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Show comes first because the window is hidden, not just minimized.
            this.Show();
            this.WindowState = System.Windows.WindowState.Normal;
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Hiding on minimize removes the window from the taskbar; the tray icon brings it
            // back.
            if (System.Windows.WindowState.Minimized == this.WindowState)
                this.Hide();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled and turned into hiding; ExitMenuItem_Click is what ends the
            // application.
            e.Cancel = true;
            this.WindowState = System.Windows.WindowState.Minimized;
            this.Hide();
        }

        /// <summary>
        /// Brings the menu check marks in line with the loaded modes by calling each menu handler
        /// with its MenuItem as the sender. A stored value with no case here, such as a plus/minus
        /// mode for the right dial, leaves that group unchecked.
        /// </summary>
        private void checkDialMenus()
        {
            switch (leftDialState)
            {
                case DialState.Axis:
                    LeftDialMenuChecked(leftAsAxisMenu, null);
                    break;
                case DialState.Button:
                    LeftDialMenuChecked(leftAsButtonsMenu, null);
                    break;
                case DialState.PlusMinus:
                    LeftDialMenuChecked(leftAsPlusMinusMenu, null);
                    break;
            }
            switch (centerDialState)
            {
                case DialState.Axis:
                    CenterDialMenuChecked(centerAsAxisMenu, null);
                    break;
                case DialState.Button:
                    CenterDialMenuChecked(centerAsButtonsMenu, null);
                    break;
                case DialState.PlusMinus:
                    CenterDialMenuChecked(centerAsPlusMinusMenu, null);
                    break;
                case DialState.iRacing:
                    CenterDialMenuChecked(centerAsIracingFboxMenu, null);
                    break;
            }
            switch (rightDialState)
            {
                case DialState.Axis:
                    RightDialMenuChecked(rightAsAxisMenu, null);
                    break;
                case DialState.Button:
                    RightDialMenuChecked(rightAsButtonsMenu, null);
                    break;
            }
            if (enablePaddles)
                PaddlesMenuChecked(paddlesEnableMenu, null);
            else
                PaddlesMenuChecked(paddlesDisableMenu, null);
        }

        private void LeftDialMenuChecked(object sender, RoutedEventArgs e)
        {
            // Dispatches on the menu header text, so the XAML headers must match these literals
            // exactly. An unmatched header keeps the current mode but still saves it.
            var header = ((MenuItem)sender).Header.ToString();
            switch (header)
            {
                case "As Axis":
                    leftDialState = DialState.Axis;
                    leftAsAxisMenu.IsChecked = true;
                    leftAsButtonsMenu.IsChecked = false;
                    leftAsPlusMinusMenu.IsChecked = false;
                    break;
                case "As 12 Buttons":
                    leftDialState = DialState.Button;
                    leftAsAxisMenu.IsChecked = false;
                    leftAsButtonsMenu.IsChecked = true;
                    leftAsPlusMinusMenu.IsChecked = false;
                    break;
                case "As +/- Buttons":
                    leftDialState = DialState.PlusMinus;
                    leftAsButtonsMenu.IsChecked = false;
                    leftAsAxisMenu.IsChecked = false;
                    leftAsPlusMinusMenu.IsChecked = true;
                    break;
            }
            // Saved immediately, so the mode survives a restart.
            Properties.Settings.Default.LeftDialState = (int)leftDialState;
            Properties.Settings.Default.Save();
        }
        private void CenterDialMenuChecked(object sender, RoutedEventArgs e)
        {
            // Same header-driven dispatch as the left dial, with a fourth DialState.iRacing entry.
            var header = ((MenuItem)sender).Header.ToString();
            switch (header)
            {
                case "As Axis":
                    centerDialState = DialState.Axis;
                    centerAsAxisMenu.IsChecked = true;
                    centerAsButtonsMenu.IsChecked = false;
                    centerAsPlusMinusMenu.IsChecked = false;
                    centerAsIracingFboxMenu.IsChecked = false;
                    break;
                case "As 12 Buttons":
                    centerDialState = DialState.Button;
                    centerAsAxisMenu.IsChecked = false;
                    centerAsButtonsMenu.IsChecked = true;
                    centerAsPlusMinusMenu.IsChecked = false;
                    centerAsIracingFboxMenu.IsChecked = false;
                    break;
                case "As +/- Buttons":
                    centerDialState = DialState.PlusMinus;
                    centerAsButtonsMenu.IsChecked = false;
                    centerAsAxisMenu.IsChecked = false;
                    centerAsPlusMinusMenu.IsChecked = true;
                    centerAsIracingFboxMenu.IsChecked = false;
                    break;
                case "iRacing FBox Mode":
                    centerDialState = DialState.iRacing;
                    centerAsButtonsMenu.IsChecked = false;
                    centerAsAxisMenu.IsChecked = false;
                    centerAsPlusMinusMenu.IsChecked = false;
                    centerAsIracingFboxMenu.IsChecked = true;
                    break;
            }
            Properties.Settings.Default.CenterDialState = (int)centerDialState;
            Properties.Settings.Default.Save();
        }
        private void RightDialMenuChecked(object sender, RoutedEventArgs e)
        {
            // Same header-driven dispatch, with only the axis and four-button choices.
            var header = ((MenuItem)sender).Header.ToString();
            switch (header)
            {
                case "As Axis":
                    rightDialState = DialState.Axis;
                    rightAsAxisMenu.IsChecked = true;
                    rightAsButtonsMenu.IsChecked = false;
                    break;
                case "As 4 Buttons":
                    rightDialState = DialState.Button;
                    rightAsAxisMenu.IsChecked = false;
                    rightAsButtonsMenu.IsChecked = true;
                    break;
            }
            Properties.Settings.Default.RightDialState = (int)rightDialState;
            Properties.Settings.Default.Save();
        }

        private void PaddlesMenuChecked(object sender, RoutedEventArgs e)
        {
            // Sets the paddle switch that SetAxes checks each tick, and saves it.
            var header = ((MenuItem)sender).Header.ToString();
            switch (header)
            {
                case "Enable":
                    enablePaddles = true;
                    paddlesEnableMenu.IsChecked = true;
                    paddlesDisableMenu.IsChecked = false;
                    break;
                case "Disable":
                    enablePaddles = false;
                    paddlesEnableMenu.IsChecked = false;
                    paddlesDisableMenu.IsChecked = true;
                    break;
            }
            Properties.Settings.Default.PaddleState = enablePaddles;
            Properties.Settings.Default.Save();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Modal, owned by this window.
            new AboutWindow() { Owner = this }.ShowDialog();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate before the null check, so a handler removed between the check
            // and the call is still safe to invoke.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Writes the expected descriptor into the vJoy Device01 key, so that
        /// SRWS1VJoyDeviceAvaliable can then match device 1. Writing to HKLM needs elevation, which
        /// is why the admin check comes first.
        /// </summary>
        private void UpdateControllerConfigMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!IsRunningAsLocalAdmin())
            {
                MessageBox.Show("You must be running the application with Administrator rights to update the controller config.", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // CreateSubKey opens the key if it exists or creates it.
                RegistryKey deviceKey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\vjoy\Parameters\Device01");

                // Must stay byte-for-byte identical to expectedDesc in SRWS1VJoyDeviceAvaliable,
                // or detection will not find the device.
                Byte[] desc = { 0x05, 0x01,
0x15, 0x00, 0x09, 0x04, 0xA1, 0x01, 
	0x05, 0x01, 0x85, 0x01, 0x09, 0x01, 0x15, 0x00, 
	0x26, 0xFF, 0x7F, 0x75, 0x20, 0x95, 0x01, 0xA1, 
	0x00, 
		0x09, 0x30, 0x81, 0x02, 0x09, 0x31, 0x81, 0x02, 0x09, 0x32, 0x81, 0x02, 
		0x81, 0x01, 
		0x81, 0x01, 0x09, 0x35, 0x81, 0x02, 0x81, 0x01, 0x81, 0x01, 
	0xC0, 
0x75, 0x20, 0x95, 0x04, 0x81, 0x01, 0x05, 0x09, 
0x15, 0x00, 0x25, 0x01, 0x55, 0x00, 0x65, 0x00, 
0x19, 0x01, 0x29, 0x1C, 0x75, 0x01, 0x95, 0x1C, 
0x81, 0x02, 0x75, 0x04, 0x95, 0x01, 0x81, 0x01, 
0xC0};
                deviceKey.SetValue("HidReportDesctiptor", desc, RegistryValueKind.Binary);
                // The size is stored as a DWORD; detection reads it back with an int cast and
                // compares it with the array length.
                deviceKey.SetValue("HidReportDesctiptorSize", desc.Length, RegistryValueKind.DWord);
                deviceKey.Close();
            }
            catch (Exception ec)
            {
                // Any failure, including a denied registry write, is reported in a message box.
                MessageBox.Show("Error writing to registry\n" + ec.Message);
            }
        }

        /// <summary>
        /// Returns true when any group in the current token translates to the Administrator account
        /// SID or the BUILTIN Administrators SID.
        /// </summary>
        public bool IsRunningAsLocalAdmin()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            foreach (var group in wi.Groups)
            {
                // Checks that each group can be translated to a SecurityIdentifier before
                // translating it.
                if (group.IsValidTargetType(typeof(SecurityIdentifier)))
                {
                    var sid = (SecurityIdentifier)group.Translate(typeof(SecurityIdentifier));
                    if (sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans vJoy devices 1 to 8 and returns the first whose stored report descriptor equals
        /// expectedDesc, or 0 if none does.
        /// </summary>
        private uint SRWS1VJoyDeviceAvaliable()
        {
            Byte[] expectedDesc = {0x05, 0x01,
0x15, 0x00, 0x09, 0x04, 0xA1, 0x01, 
	0x05, 0x01, 0x85, 0x01, 0x09, 0x01, 0x15, 0x00, 
	0x26, 0xFF, 0x7F, 0x75, 0x20, 0x95, 0x01, 0xA1, 
	0x00, 
		0x09, 0x30, 0x81, 0x02, 0x09, 0x31, 0x81, 0x02, 0x09, 0x32, 0x81, 0x02, 
		0x81, 0x01, 
		0x81, 0x01, 0x09, 0x35, 0x81, 0x02, 0x81, 0x01, 0x81, 0x01, 
	0xC0, 
0x75, 0x20, 0x95, 0x04, 0x81, 0x01, 0x05, 0x09, 
0x15, 0x00, 0x25, 0x01, 0x55, 0x00, 0x65, 0x00, 
0x19, 0x01, 0x29, 0x1C, 0x75, 0x01, 0x95, 0x1C, 
0x81, 0x02, 0x75, 0x04, 0x95, 0x01, 0x81, 0x01, 
0xC0 };
            // A device whose stored size differs is skipped without its bytes being compared.
            int size = expectedDesc.Length;
            for (uint a = 1; a < 9; a++)
            {
                // For example, a=3 opens the key for Device03.
                RegistryKey OpenedKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\vjoy\\Parameters\\Device" + "0" + a);
                if (OpenedKey != null)
                {
                    Byte[] descriptor = (Byte[])OpenedKey.GetValue("HidReportDesctiptor");
                    int currentSize = (int)OpenedKey.GetValue("HidReportDesctiptorSize");
                    OpenedKey.Close();
                    if (currentSize == size){
                        // Counts matching bytes; a count equal to the length means every byte
                        // matches.
                        if (Enumerable.Range(0,currentSize).Count(s => expectedDesc[s] == descriptor[s]) == currentSize)
                            return a;
                    }
                }
            }

            // 0 tells SetupJoystick that no device matched.
            return 0;
        }
    }
}
