/*
 * Holds the bindable state of one serial BLE module and drives it through a string-keyed state
 * machine. Check probes ports, Select opens one and reads version and address, and Init sets up
 * the HCI and BLE layers. After that, the library's connect and disconnect callbacks move the
 * machine between Idle and Connected. Slow work runs on BackgroundWorker threads, which take the
 * dependency property values they need beforehand and report back through UpdateState. Per-device
 * names are loaded from an XML file in Select and saved by Close, keyed by the device address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;

using ChironLibrary;
using Stateless;

namespace EasyBLE
{
    public class ChironUI : DependencyObject
    {
        /// <summary>
        /// Mirrors ChironStateMachine.State for binding. Its "None" default equals the machine's
        /// initial state, so the two agree before the first transition.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(string), typeof(ChironUI), new UIPropertyMetadata("None"));
        public string State
        {
            get { return (string)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(ChironUI), new UIPropertyMetadata("EasyBLE"));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Changing this property starts or stops advertising through the callback below. WPF calls
        /// it only when the value actually changes, so setting the same value twice sends nothing.
        /// </summary>
        public static readonly DependencyProperty isAdvertisingProperty = DependencyProperty.Register("isAdvertising", typeof(bool), typeof(ChironUI), new PropertyMetadata(false, isAdvertisingChangedCallback));
        static void isAdvertisingChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // AdvertisingName is read here, on the owning thread, because the worker below cannot
            // read dependency properties. A null or non-bool new value counts as false.
            ChironUI thiz = d as ChironUI;
            string AdvertisingName = thiz.AdvertisingName;
            bool enable = false;
            if ((e.NewValue as bool?).GetValueOrDefault(false) == true) enable = true;
            // Advertise runs on a thread-pool worker, off the UI thread; no completion handler is
            // attached.
            var bg = new BackgroundWorker();
            bg.DoWork += delegate(object s, DoWorkEventArgs ea)
            {
                thiz.ChironBle.Advertise(enable, AdvertisingName);
            };
            bg.RunWorkerAsync();
        }
        public bool isAdvertising
        {
            get { return (bool)GetValue(isAdvertisingProperty); }
            set
            {
                SetValue(isAdvertisingProperty, value);
            }
        }

        public static readonly DependencyProperty VersionProperty = DependencyProperty.Register("Version", typeof(string), typeof(ChironUI), new PropertyMetadata("(unknown)"));
        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register("Address", typeof(BdAddress), typeof(ChironUI), new UIPropertyMetadata(null));
        public BdAddress Address
        {
            get { return (BdAddress)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }
        public static readonly DependencyProperty DeviceNameProperty = DependencyProperty.Register("DeviceName", typeof(string), typeof(ChironUI), new UIPropertyMetadata("Chiron"));
        public string DeviceName
        {
            get { return (string)GetValue(DeviceNameProperty); }
            set { SetValue(DeviceNameProperty, value); }
        }
        public static readonly DependencyProperty AdvertisingNameProperty = DependencyProperty.Register("AdvertisingName", typeof(string), typeof(ChironUI), new PropertyMetadata("Solvimex"));
        public string AdvertisingName
        {
            get { return (string)GetValue(AdvertisingNameProperty); }
            set
            {
                SetValue(AdvertisingNameProperty, value);
            }
        }
        public static readonly DependencyProperty ManufacturerNameProperty = DependencyProperty.Register("ManufacturerName", typeof(string), typeof(ChironUI), new PropertyMetadata("Solvimex"));
        public string ManufacturerName
        {
            get { return (string)GetValue(ManufacturerNameProperty); }
            set { SetValue(ManufacturerNameProperty, value); }
        }
        /// <summary>
        /// Read on the calling thread by Check and Select and passed to the UART as its rate.
        /// </summary>
        public static readonly DependencyProperty BaudrateProperty = DependencyProperty.Register("Baudrate", typeof(int), typeof(ChironUI), new UIPropertyMetadata(115200));
        public int Baudrate
        {
            get { return (int)GetValue(BaudrateProperty); }
            set { SetValue(BaudrateProperty, value); }
        }

        /// <summary>
        /// These events are raised without a null check, so a subscriber must be attached before
        /// Check, Select, Init or ExecuteCommand report through them.
        /// </summary>
        public delegate void updateStatusBarEventHandler(string message);
        public event updateStatusBarEventHandler updateStatusBar;

        public delegate void fAutoDetectEvent(string Port);
        public event fAutoDetectEvent AutoDetectEvent;

        public delegate void fLogger(string prefix, string name, List<string> p, List<string> g, List<string> u);
        public event fLogger Logger;

        /// <summary>
        /// Runs from the OnEntry actions, when the machine already holds the new state. The trace
        /// therefore shows the old State beside the new machine state before State is copied.
        /// </summary>
        private void HandleStateChange()
        {
            System.Diagnostics.Trace.WriteLine("HandleStateChange(): from '" + State + "' to '" + ChironStateMachine.State + "'");
            State = ChironStateMachine.State;
        }
        /// <summary>
        /// Entering Idle, for example after Disconnect, turns advertising back on when
        /// isAdvertising is set. The call is queued on the object's dispatcher rather than run
        /// inside the transition.
        /// </summary>
        private void OnEntryIdle()
        {
            if (isAdvertising == true) Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                ChironBle.Advertise(true, AdvertisingName);
            }));

            HandleStateChange();
        }

        /// <summary>
        /// Forwards log events from both ChironHci and ChironBle to the single public Logger event.
        /// </summary>
        private void LoggerUI(string prefix, string name, List<string> p, List<string> g, List<string> u)
        {
            Logger(prefix, name, p, g, u);
        }

        /// <summary>
        /// The event argument is ignored; only the Connect trigger is fired. A Connect outside Idle
        /// is not permitted, so it ends in the error box of UpdateState.
        /// </summary>
        private void Connect(le_conn_evt_st e)
        {
            UpdateState(ChironEvent.Connect, "Connect");
        }

        private void Disconnect(le_disconnect_st e)
        {
            UpdateState(ChironEvent.Disconnect, "Disconnect");
        }

        /// <summary>
        /// The modal box blocks until it is closed, and only then is shutdown requested through
        /// Dispatch.
        /// </summary>
        private void Error(string msg)
        {
            MessageBox.Show("We are sorry. EasyBLE cannot continue and will shut down.\n" + msg, "Oops", MessageBoxButton.OK, MessageBoxImage.Error);
            this.Dispatch(() => Application.Current.Shutdown());
        }

        /// <summary>
        /// Transitions set up in the constructor run None to Checking to Init to Initializing to
        /// Idle, then Idle to Connected and back on Disconnect. CmdFail returns Checking and
        /// Initializing to None and re-enters None, Init and Idle; in Connected it is not
        /// permitted.
        /// </summary>
        private StateMachine<string, ChironEvent> ChironStateMachine = new StateMachine<string, ChironEvent>("None");
        private enum ChironEvent { Checking, InitHci, InitDone, Connect, Disconnect, CmdSuccess, CmdFail };
        private ChironUart ChironUart = null;
        private ChironHci ChironHci = null;
        public ChironBle ChironBle = null;
        /// <summary>
        /// Passed to the ChironHci constructor below, which is created once for the life of this
        /// object.
        /// </summary>
        private ChironDevice Pan1026 = new ChironDevice
        {
            Name = "Pan1026",
            DeviceAddress = 0xa0,
            NumberOfWritableInWriteCycle = 0,
            MaximumBytesPerWriteCycle = 0,
            AddressBitLength = 1
        };
        /// <summary>
        /// ChironHci and ChironBle are created once here, while Select replaces ChironUart each
        /// time it runs.
        /// </summary>
        public ChironUI()
        {
            ChironHci = new ChironHci(Pan1026);
            ChironHci.Logger += new ChironHci.fLogger(LoggerUI);
            ChironBle = new ChironBle();
            ChironBle.Logger += new ChironBle.fLogger(LoggerUI);
            ChironBle.ConnectHandler += new ChironBle.ConnectHandlerFunction(Connect);
            ChironBle.DisconnectHandler += new ChironBle.DisconnectHandlerFunction(Disconnect);
            ChironBle.ErrorHandler += new ChironBle.fError(Error);

            ChironStateMachine.Configure("None")
                .OnEntry(() => HandleStateChange())
                .PermitReentry(ChironEvent.CmdFail)
                .Permit(ChironEvent.Checking, "Checking")
                ;
            ChironStateMachine.Configure("Checking")
                .OnEntry(() => HandleStateChange())
                .Permit(ChironEvent.CmdFail, "None")
                .Permit(ChironEvent.CmdSuccess, "Init")
                ;
            ChironStateMachine.Configure("Init")
                .OnEntry(() => HandleStateChange())
                .PermitReentry(ChironEvent.CmdFail)
                .Permit(ChironEvent.InitHci, "Initializing")
                ;
            ChironStateMachine.Configure("Initializing")
                .OnEntry(() => HandleStateChange())
                .Permit(ChironEvent.CmdFail, "None")
                .Permit(ChironEvent.InitDone, "Idle")
                ;
            // Only Idle uses OnEntryIdle, so re-entering Idle on CmdFail runs it again and
            // re-sends the advertise command when isAdvertising is true.
            ChironStateMachine.Configure("Idle")
                .OnEntry(() => OnEntryIdle())
                .PermitReentry(ChironEvent.CmdFail)
                .Permit(ChironEvent.Connect, "Connected")
                ;
            ChironStateMachine.Configure("Connected")
                .OnEntry(() => HandleStateChange())
                .Permit(ChironEvent.Disconnect, "Idle")
                ;
        }

        /// <summary>
        /// Every transition goes through here, with the status text and Fire passed together to
        /// Dispatch. A trigger not permitted in the current state makes Stateless throw; the
        /// exception is shown in a box and the state stays unchanged.
        /// </summary>
        private void UpdateState(ChironEvent ev, string s)
        {
            this.Dispatch(() =>
            {
                updateStatusBar(s);
                try
                {
                    ChironStateMachine.Fire(ev);
                }
                catch (Exception e)
                {
                    MessageBox.Show("We are sorry. EasyBLE has run into an inconsistent state.\nYou may continue, but EasyBLE may not work as expected. The exception that got caught was:\n'" + e.Message + "'\n", "Oops", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            );
        }

        /// <summary>
        /// descr: call TCU_HCI_RESET() and TCU_MNG_READ_VER_INFO()
        /// post:  Update Version, Address, State and call Logger()
        /// </summary>
        public void Check(List<string> Ports)
        {
            // Fired before the worker starts, moving None to Checking. Calling Check again while
            // still in Checking is not permitted and lands in the error box.
            UpdateState(ChironEvent.Checking, "Checking for Chiron");
            var bw = new BackgroundWorker();
            int Rate = Baudrate;
            bw.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                ChironError ce;
                // Tries ports in list order with a fresh ChironUart each and stops at the first
                // Check with a true Code. For ports A, B and C where only B answers,
                // AutoDetectEvent gets B and C is never tried. An empty list reports nothing.
                foreach (string p in Ports)
                {
                    ChironUart = new ChironUart();
                    ce = ChironUart.Check(p, Rate);
                    if (ce.Code == false)
                    {
                        continue;
                    }
                    this.Dispatch(() =>
                    {
                        AutoDetectEvent(p);
                    });
                    break;
                }
                // Sent whether or not a port was found, taking Checking back to None.
                UpdateState(ChironEvent.CmdFail, "Checking finished"); // to allow repeated check
            };
            bw.RunWorkerAsync();
        }

        public void Select(string ComPort)
        {
            // Unlike Check, success ends in CmdSuccess, moving Checking to Init, where Init() is
            // permitted; each failure sends CmdFail back to None.
            UpdateState(ChironEvent.Checking, "Checking for Chiron");
            var bw = new BackgroundWorker();
            int Rate = Baudrate;
            bw.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                string Version = "";
                BdAddress Address = new BdAddress();

                ChironUart = new ChironUart();
                // A failed open leaves nothing to close, while the later failures close the UART
                // before reporting.
                ChironError ce = ChironUart.Init(ComPort, Rate);
                if (ce.Code == false)
                {
                    UpdateState(ChironEvent.CmdFail, ce.Msg);
                    return;
                }
                ce = ChironHci.Select(ChironUart, out Version, out Address);
                if (ce.Code == false)
                {
                    ChironUart.Close();
                    UpdateState(ChironEvent.CmdFail, ce.Msg);
                    return;
                }
                // A module that answers but reports no BLE support is treated as a failure.
                if (ChironHci.SupportsBle == false)
                {
                    ChironUart.Close();
                    UpdateState(ChironEvent.CmdFail, "This Chiron version does not support BLE.");
                    return;
                }
                // The locals filled on the worker are copied into the dependency properties
                // through Dispatch, because the worker thread cannot set them.
                this.Dispatch(() =>
                {
                    this.Version = Version;
                    this.Address = Address;
                });

                this.Dispatch(() =>
                {
                    try
                    {
                        // convert
                        string a = Address.ToString().Replace(':', '_');

                        // read
                        string myFilePath = Helper.GetUserAppDataPath() + a + "_properties.xml";
                        // Colons in the address text become underscores to form the file name: an
                        // address shown as 00:11:22:33:44:55 gives
                        // 00_11_22_33_44_55_properties.xml under the user data path. A missing or
                        // unreadable file throws, and the empty catch keeps the current names;
                        // null fields also leave current values.
                        ChironProperties c = new ChironProperties();
                        using (System.IO.FileStream stream = new System.IO.FileStream(myFilePath, System.IO.FileMode.Open))
                        {
                            System.Xml.XmlDictionaryReader reader =
                                System.Xml.XmlDictionaryReader.CreateTextReader(stream, new System.Xml.XmlDictionaryReaderQuotas());
                            var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(ChironProperties));
                            c = (ChironProperties)ser.ReadObject(reader, true);
                        }
                        if(c.ManufacturerName != null) this.ManufacturerName = c.ManufacturerName;
                        if(c.DeviceName != null) this.DeviceName = c.DeviceName;
                        if(c.AdvertisingName != null) this.AdvertisingName = c.AdvertisingName;
                    }
                    catch { }
                });
                // CmdSuccess moves Checking to Init, which makes Init() permitted.
                UpdateState(ChironEvent.CmdSuccess, "Checking succeeded");
            };
            bw.RunWorkerAsync();
        }

        public void Close()
        {
            // Nothing is saved until a successful Select has set Address.
            if (Address == null) return;
            try
            {
                // convert
                string a = Address.ToString().Replace(':', '_');
                // write
                string myFilePath = Helper.GetUserAppDataPath() + a + "_properties.xml";
                // Only the three names are copied, so isAdvertising is written as false.
                // FileMode.Create replaces any earlier file, and any error inside this block is
                // swallowed.
                ChironProperties c = new ChironProperties(this);
                using(System.IO.FileStream writer = new System.IO.FileStream(myFilePath, System.IO.FileMode.Create))
                {
                    var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(ChironProperties));
                    ser.WriteObject(writer, c);
                }
            }
            catch{}
        }

        public void Init()
        {
            // The names are taken on the calling thread, and Address is taken through the worker's
            // argument, because dependency properties cannot be read from the worker.
            string lDeviceName = DeviceName;
            string lManufacturerName = ManufacturerName;
            // Permitted only from Init, that is, after a successful Select.
            UpdateState(ChironEvent.InitHci, "Chiron initialisation started");
            var bw = new BackgroundWorker();
            bw.DoWork += delegate(object s, DoWorkEventArgs e)
            {
                var Address = e.Argument as BdAddress;
                // HCI init must succeed before BLE init uses the shared UART. Either failure closes
                // the UART, so that a later Select can open the port again, and fires CmdFail,
                // which returns Initializing to None.
                ChironError ce = ChironHci.Init(Address);
                if (ce.Code == false)
                {
                    if (ChironUart != null) ChironUart.Close();
                    UpdateState(ChironEvent.CmdFail, ce.Msg);
                    return;
                }

                ce = ChironBle.Init(ChironUart, lManufacturerName, lDeviceName);
                if (ce.Code == false)
                {
                    if (ChironUart != null) ChironUart.Close();
                    UpdateState(ChironEvent.CmdFail, ce.Msg);
                    return;
                }
                this.Dispatch(() =>
                {
                    // Appended on each successful Init; with the defaults this gives EasyBLE @
                    // 'Chiron' followed by the address in parentheses.
                    Title += " @ '" + lDeviceName + "' (" + Address + ")";
                });
                // InitDone moves Initializing to Idle, whose entry action restarts advertising
                // when isAdvertising is set.
                UpdateState(ChironEvent.InitDone, "Initialisation succeeded");
            };
            bw.RunWorkerAsync(Address);
        }

        public bool ExecuteCommand(byte[] command)
        {
            ChironError ce;
            // Only in Init, before BLE setup, do commands go to the HCI layer; in every other
            // state, including None and Checking, they go to ChironBle.
            if (ChironStateMachine.IsInState("Init") == true)
            {
                ce = ChironHci.TCU_HCI_CUSTOM_COMMAND(command);
            }
            else
            {
                ce = ChironBle.TCU_MNG_CUSTOM_COMMAND(command);
            }
            // A failure is shown on the status bar from the calling thread and returned as false,
            // and the state does not change.
            if (ce.Code == false)
            {
                updateStatusBar(ce.Msg);
                return false;
            }
            return true;
        }
    }
}
