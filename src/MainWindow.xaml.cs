/*
 * Listens for ASCII text datagrams on a UDP port, logs each accepted one to a file and shows the
 * battery readings it carries in the window's labels and fuel bar. The constructor reads the
 * command-line options first, so the port and sender filter are set before the socket opens. It
 * then starts the receive loop and a one-second timer. DataReceived runs off the UI thread and
 * stores parsed values in static fields; timer_Tick, on the UI thread, formats those fields for
 * display and clears them when messages stop.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace BMS_Display
{
    /// <summary>
    /// Carries the socket and the sender filter through BeginReceive as its state object, so the
    /// static callback can reach both and re-arm itself with the same pair.
    /// </summary>
    internal class UdpState
    {
        internal UdpClient c;
        internal IPEndPoint e;
        internal UdpState(UdpClient c, IPEndPoint e)
        {
            this.c = c;
            this.e = e;
        }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static so the static receive callback can write to it; AutoFlush is set later so each
        /// message reaches disk as it is written.
        /// </summary>
        public static StreamWriter logFile;
        string LogFileName;
        string[] args = Environment.GetCommandLineArgs();
        int localPort = 65261;
        /// <summary>
        /// Sender filter: address Any and port 0 each act as a wildcard, so by default datagrams
        /// from any host and port are accepted.
        /// </summary>
        IPEndPoint remoteSender = new IPEndPoint(IPAddress.Any, 0);
        IPAddress[] ipv4Addresses = Array.FindAll(Dns.GetHostEntry(string.Empty).AddressList,
           a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

        /// <summary>
        /// Raw integers from the last parsed message, written by the receive callback and read by
        /// the timer; several are scaled only when displayed.
        /// </summary>
        public static int Volts;
        public static int Amps;
        public static int AH;
        public static int BatID;
        public static int Watts;
        public static int SOC;
        public static int Temp;
        public static int CurDir;
        public static int Fuel;
        public static int VRange;
        /// <summary>
        /// Count of timer ticks since the last accepted datagram; DataReceived resets it to zero.
        /// </summary>
        public static int DataLive;
        public static string Status;

        public DispatcherTimer timer;

        public MainWindow()
        {
            InitializeComponent();
            ProcessArgs();

            DataLive = 0;
            BatID = 0;
            string now = DateTime.Now.ToString("MMddyyyy_HHmm");
            // The name carries the start date and minute, so runs started in different minutes
            // write separate files in the working directory.
            LogFileName = "IP_Log_" + now + ".log";
            try
            {
                logFile = new StreamWriter(LogFileName);
            }
            catch (Exception)
            {
                MessageBox.Show("Can't create file " + LogFileName, "FATAL ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                // The return skips the socket and timer setup, so nothing else starts while the
                // window closes.
                this.Close();
                return;
            }
            logFile.AutoFlush = true;

            UdpClient u = new UdpClient(localPort);
            UdpState s = new UdpState(u, remoteSender);
            u.BeginReceive(new AsyncCallback(DataReceived), s);
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Clears after the eleventh tick without data; VRange is kept because it comes from
            // the command line.
            if (DataLive > 10) // > 10 seconds with no message clear data
            {
                BatID = 0;
                AH = 0;
                Volts = 0;
                Fuel = 0;
                SOC = 0;
                CurDir = 0;
                Amps = 0;
                Watts = 0;
                Temp = 0;
                Status = "";
            }
            // Amps arrive in tenths: 123 shows as 12.3, and a CurDir of 1 adds a leading plus
            // sign.
            float f_amps = (float)Amps / 10;
            string s = f_amps.ToString("F1");
            if (CurDir == 1)
            {
                s = "+" + s;
            }
            textBox_Amps.Content = s;
            float f_ah = (float)AH / 10;
            string sah = f_ah.ToString("F1");
            textBox_AH.Content = sah;
            // Watts are divided by 1000: 5904 shows as 5.9, while 850 shows as 0.850, and exactly
            // 1000 is not above 1 so it shows as 1.000.
            float f_watts = (float)Watts / 1000;
            string sWatts;
            if (f_watts > 1)
            {
                sWatts = f_watts.ToString("F1");
            }
            else
            {
                sWatts = f_watts.ToString("F3");
            }
            textBox_Watts.Content = sWatts;
            string sVolts;
            // Volts are tenths by default (480 shows as 48.0); with -hv the whole integer is
            // shown.
            if (VRange == 0)
            {
                float f_volts = (float)Volts / 10;
                sVolts = f_volts.ToString("F1");
            }
            else
            {
                sVolts = Volts.ToString();
            }
            textBox_Volts.Content = sVolts;
            textBox_Temp.Content = Temp.ToString();
            textBox_SOC.Content = SOC.ToString();
            textBox_Status.Content = Status;
            textBox_BatID.Content = BatID;
            FuelBar.Value = Fuel;
            DataLive++;
        }

        public static void DataReceived(IAsyncResult ar)
        {
            UdpClient c = ((UdpState)ar.AsyncState).c;
            IPEndPoint e = ((UdpState)ar.AsyncState).e;

            IPEndPoint receivedFrom = new IPEndPoint(System.Net.IPAddress.Any, 0);

            // EndReceive fills receivedFrom with the actual sender, which is then compared with
            // the filter.
            Byte[] receiveBytes = c.EndReceive(ar, ref receivedFrom);

            //is the remote sender blocked?
            Boolean sameAddress = e.Address.Equals(receivedFrom.Address) || e.Address.Equals(System.Net.IPAddress.Any);
            Boolean samePort = e.Port == receivedFrom.Port || e.Port == 0;
            // Datagrams that fail the filter are dropped without logging. Any accepted datagram
            // resets DataLive, even one that ParseDataString rejects.
            if (sameAddress && samePort)
            {
                string input = Encoding.ASCII.GetString(receiveBytes);
                logFile.Write(input);
                ParseDataString(input);
                DataLive = 0;
            }

            // Re-arms the receive for the next datagram, whether or not this one passed the
            // filter.
            c.BeginReceive(new AsyncCallback(DataReceived), ar.AsyncState);

        }

        public void ProcessArgs()
        {
            VRange = 0;
            // Element 0 of GetCommandLineArgs is the program path, which falls to the default
            // case, as do unknown options.
            for (int i = 0; i < args.Length; i++)
            {
                string thisArg = args[i];
                switch (thisArg)
                {
                    case "-lp":
                        string localPortArg = GetValue(args, ref i);
                        int lp;
                        if (int.TryParse(localPortArg, out lp))
                        {
                            this.localPort = lp;
                        }
                        break;
                    case "-rp":
                        string remPort = GetValue(args, ref i);
                        int rp;
                        if (int.TryParse(remPort, out rp))
                        {
                            this.remoteSender.Port = rp;
                        } 
                        break;
                    // Takes a dotted IP address, or the number 0 to restore the any-address
                    // wildcard; other text leaves the filter unchanged.
                    case "-rh":
                        IPAddress ipaddr;
                        string hostArg = GetValue(args, ref i);
                        if (IPAddress.TryParse(hostArg, out ipaddr))
                        {
                            this.remoteSender.Address = ipaddr;
                        }
                        else
                        {
                            int rh;
                            if (int.TryParse(hostArg, out rh) && rh == 0)
                            {
                                this.remoteSender.Address = IPAddress.Any;
                            }
                        }
                        break;
                    case "-hv":
                        VRange = 1;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the element after i and advances i past it, so the loop does not read the value
        /// as an option. If the option is last, it returns an empty string, which fails every
        /// TryParse and leaves the setting alone.
        /// </summary>
        private static string GetValue(string[] args, ref int i)
        {
            string value = string.Empty;
            if (args.Length >= i + 2)
            {
                i++;
                value = args[i];
            }
            return value;
        }


        public static void ParseDataString(string text)
        {
            // Fields are taken by position, not by letter, because each delimiter letter only ends
            // a field. Splitting "B1H25V480F70S80D1A123W5904T25R ok" gives an empty part 0, then
            // nine numbers, then " ok" as Status.
            char[] delimiters = new char[] { 'B', 'H', 'V', 'F', 'S', 'D', 'A', 'W', 'T', 'R' };
            string[] dataParts = text.Split(delimiters);
            // Part 0 is skipped, at least 11 parts are needed, and parts after index 10 are
            // ignored, so a Status containing any delimiter letter is cut at that letter.
            if (dataParts.Length < 11)
            {
                return;
            }
            int[] values = new int[9];
            for (int i = 0; i < values.Length; i++)
            {
                // All nine numbers are parsed before any field changes, so one bad number leaves
                // the previous reading intact.
                if (!int.TryParse(dataParts[i + 1], out values[i]))
                {
                    return;
                }
            }
            BatID = values[0];
            AH = values[1];
            Volts = values[2];

            Fuel = values[3];
            SOC = values[4];
            CurDir = values[5];
            Amps = values[6];
            Watts = values[7];
            Temp = values[8];
            Status = dataParts[10];
        }
    }
}
