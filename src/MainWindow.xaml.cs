/*
 * Runs a TCP server window that accepts device connections, splits each connection's byte stream
 * into packets, decodes them by the chosen device type and answers with short text replies. A
 * click on the listen button fixes the device type and calls StartListener, which starts a
 * long-running accept loop. Each accepted client gets its own task that polls the socket, buffers
 * bytes and hands whole packets to OnSessionUplinkPacket, which dispatches to RD06 or TT19 by the
 * DeviceType field. The server writes "@UTC,...#" on connect and "@ACK,serial#" after each checked
 * packet. All output goes through InputLog, and one CancellationTokenSource, cancelled on closing,
 * is shared by every loop.
 */
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;
using TZONE.Hardware.RD06.TcpUdp;
using System.Windows.Media.Animation;

namespace WpfApp
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        //TCP Listener
        private TcpListener _tcpListener;

        //Device Type
        private String DeviceType = "";

        //CancellationTokenSource
        private CancellationTokenSource _cancellationTokenSource = null;

        /// <summary>
        /// The items listed here are the only strings that PacketLength and OnSessionUplinkPacket
        /// compare DeviceType against, so any new device name must be added in both places too.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            //Set
            cbbDeviceType.ItemsSource = new List<String> { "RD06", "TT19", "TT19EX" };
            // Index 0 makes "RD06" the default, so the combo box text is not empty when listening
            // starts.
            cbbDeviceType.SelectedIndex = 0;
        }

        /// <summary>
        /// The button and combo box are disabled first, so the device type cannot change while
        /// sessions run. DeviceType is copied once here and then read by every worker task without
        /// locking.
        /// </summary>
        private void btnListen_Click(object sender, RoutedEventArgs e)
        {
            btnListen.IsEnabled = false;
            btnListen.Foreground = new SolidColorBrush(Colors.Gray);
            cbbDeviceType.IsEnabled = false;
            DeviceType = cbbDeviceType.Text;

            // The port is converted inside StartListener's try, so that bad text is logged like
            // any other failure to listen.
            StartListener(txtPort.Text);
        }

        private void StartListener(String portText)
        {
            try
            {
                // Non-numeric or out-of-range text, such as "abc" or "99999999999", throws here.
                // The TcpListener constructor throws for numbers outside 0..65535, and each of
                // these throws lands in the catch below.
                Int32 port = Convert.ToInt32(portText);
                // IPAddress.Any accepts connections on every local interface.
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
                _tcpListener.Start();
                InputLog($"Listening port : {port}\r");

                // The source is created only after Start succeeds, so it stays null if listening
                // failed. The same instance is read by the accept loop, each client loop and
                // Task.Delay.
                _cancellationTokenSource = new CancellationTokenSource();
                // LongRunning gives the accept loop a thread of its own, because AcceptTcpClient
                // holds that thread until a client arrives.
                Task.Factory.StartNew(() =>
                {
                    while (!_cancellationTokenSource.IsCancellationRequested)
                    {
                        // The loop condition is checked only between accepts, since this call
                        // returns only when a client connects.
                        TcpClient client = _tcpListener.AcceptTcpClient();   //blocking process
                        NetworkStream netStream = client.GetStream();

                        // The time message is written on the accept thread before the client's
                        // read task starts, so it is the first thing the device receives.
                        OnSessionConnected(client, netStream);

                        // Each client has its own task and its own received buffer, so partial
                        // packets from different devices never mix.
                        Task.Run(() =>
                        {
                            // Holds the bytes read but not yet part of a whole packet; it starts
                            // empty for each client.
                            Byte[] received = [];
                            //TcpClient.Connected  //不可靠,网络中断后得到不是最新的连接状态
                            while (client.Connected)
                            {
                                if (_cancellationTokenSource.IsCancellationRequested)
                                {
                                    break;
                                }

                                //Detect whether the connection is disconnected, blocking process                                
                                if ((client.Client.Poll(-1, SelectMode.SelectRead) && (client.Client.Available == 0)) || !client.Client.Connected)
                                {
                                    break;
                                }
                                else if (netStream.DataAvailable)
                                {
                                    // The array is sized to the bytes waiting now, but Read may
                                    // return fewer. Only the count it returns is appended, through
                                    // the slice.
                                    byte[] items = new byte[client.Available];
                                    // One read can hold part of a packet or several packets, so the
                                    // bytes are kept until a packet is whole, and each packet is
                                    // handed on by itself.
                                    received = [.. received, .. items[..netStream.Read(items, 0, items.Length)]];
                                    // PacketLength returns 0 while no packet is whole. Example:
                                    // with 70 bytes buffered and a first packet of 64, bytes 0..63
                                    // are handed on and 6 stay for the next read. The next call
                                    // then returns 0 and the loop waits for more data.
                                    for (Int32 length = PacketLength(received); length > 0; length = PacketLength(received))
                                    {
                                        // Each packet is handled before the next is cut, so
                                        // replies go out in the order the packets arrived.
                                        OnSessionUplinkPacket(client, netStream, received[..length]);
                                        received = received[length..];
                                    }
                                }

                                // A 100 ms pause between checks. The token lets cancellation end
                                // the wait early.
                                Task.Delay(100, _cancellationTokenSource.Token).Wait();
                            }

                            // The close is logged before Close, because RemoteEndPoint is read
                            // from the socket that Close disposes.
                            OnSessionClosed(client);
                            client.Close();

                        }, _cancellationTokenSource.Token);
                    }

                    // Reached only after the accept loop sees cancellation.
                    _tcpListener.Stop();

                }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default); // cycle-consumer
            }
            catch (Exception ex)
            {
                // A failed Start (e.g. bad text or port in use) is logged, and both controls are
                // set back so that the user can correct the port and listen again.
                InputLog($"{ex.Message}\r");
                btnListen.IsEnabled = true;
                // ClearValue restores the foreground the button had before the click turned it
                // gray, rather than setting a fixed colour.
                btnListen.ClearValue(Control.ForegroundProperty);
                cbbDeviceType.IsEnabled = true;
            }
        }

        private void OnSessionConnected(TcpClient client, NetworkStream netStream)
        {
            try
            {
                InputLog($"A new connected ! [{client.Client.RemoteEndPoint.ToString()}]\r");

                // '@UTC,2021-10-11 11:11:21#'
                var timeText = $"@UTC,{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")}#";
                byte[] timeBytes = Encoding.Default.GetBytes(timeText);
                netStream.Write(timeBytes, 0, timeBytes.Length);   //Blocking process
                InputLog($"DownlinkPacket : {timeText}\r");
            }
            catch (Exception ex)
            {
                InputLog($"{ex.Message}\r");
            }
        }

        private void OnSessionClosed(TcpClient client)
        {
            try
            {
                // Logs the remote address of the closing client. Errors are caught and logged, so
                // the client is still closed afterwards.
                InputLog($"The remote device has been disconnected ! [{client.Client.RemoteEndPoint.ToString()}]\r");
            }
            catch (Exception ex)
            {
                InputLog($"{ex.Message}\r");
            }
        }

        private void OnSessionUplinkPacket(TcpClient client, NetworkStream netStream, Byte[] bytes)
        {
            try
            {
                // Hex dump for the log. For example, bytes A0 00 21 give "A0-00-21" from
                // BitConverter, which becomes "A00021" once the dashes are removed.
                var uplinkText = BitConverter.ToString(bytes, 0, bytes.Length).Replace("-", "");
                InputLog($"UplinkPacket : {uplinkText}\r");

                // Decoding errors thrown in RD06 or TT19, such as a bad hardware ID, are caught
                // below. The client loop keeps running, and no ACK is sent for that packet.
                if (!String.IsNullOrEmpty(DeviceType))
                {
                    if (DeviceType == "RD06")
                        RD06(client, netStream, bytes);
                    else if (DeviceType == "TT19" || DeviceType == "TT19EX")
                        TT19(client, netStream, bytes);
                }
            }
            catch (Exception ex)
            {
                InputLog($"{ex.Message}\r");
            }
        }

        // The length of the first whole packet in bytes, by the device type's frame; 0 while none is whole.
        private Int32 PacketLength(Byte[] bytes)
        {
            if (DeviceType == "RD06")
                return new TTP().PacketLength(bytes);
            else if (DeviceType == "TT19" || DeviceType == "TT19EX")
                return new TZONE.Hardware.TT19.TcpUdp.DD().PacketLength(bytes);
            // For any other device type the whole buffer counts as one packet. An empty buffer
            // gives 0, which ends the loop in the client task.
            return bytes.Length;
        }

        /// <summary>
        /// Accepts only packets whose first byte is 0xA0, and other packets get no reply. Byte 3 is
        /// the command, and the last two bytes hold a CRC of the rest. Position reports are decoded
        /// and logged as JSON, and the ACK echoes the serial number in the two bytes before the
        /// CRC.
        /// </summary>
        private void RD06(TcpClient client, NetworkStream netStream, Byte[] bytes)
        {
            // 160,0,33,1,0,35,0,11,65,71,91,157,206,232,157,0,75,111,187,0,18,208,0,7,56,48,55,52,53,50,50,57,48,54,49,49,57,7,18,18,18,3,107,16,7,6,30,13,0,4,84,19,91,168,199,190,236,228,216,69,185,194,254,55
            // 160,97,00,02,86,67,50,48,7,56,48,54,53,56,48,51,50,52,53,52,55,0,225,100,0,131,241,96,0,113,203,218,0,0,1,34,8,12,26,0,200,4,84,19,92,0,199,14,252,34,170,53,240,7,61,54,65,1,34,12,13,24,130,0,198,4,84,19,91,92,204,14,252,230,41,93,106,
            if (bytes[0] == 0xa0) // Header of RD06
            {
                #region TTP - Step 1

                // The bytes are read big-endian: for example, 0x01,0x02 give 258.
                Int32 protocolVersion = (bytes[1] * 256) + bytes[2];

                //Command start ~ Command end
                Byte commandId = bytes[3];

                //Check CRC
                ReadOnlySequence<Byte> sequence = new ReadOnlySequence<Byte>(bytes);

                // The CRC covers every byte except the last two. For a 64-byte packet, bytes 0..61
                // are checked against bytes 62..63.
                Byte[] commandBytes = (sequence.Slice(0, sequence.Length - 2)).ToArray();

                Byte[] bytesCRC = (sequence.Slice(sequence.Length - 2, 2)).ToArray();

                if (!CRC.Check(commandBytes, bytesCRC))
                {
                    InputLog($"CRC is error !\r");
                    return;
                }

                #endregion

                //Command
                var commandIdText = commandId.ToString().PadLeft(2, '0').ToUpper();
                // The byte is turned into decimal text, not hex: byte 2 gives "02" and byte 10
                // gives "10".
                if (commandIdText == "00")
                {
                    //ACK
                }
                else if (commandIdText == "01")
                {
                    //Login Information Report
                }
                else if (commandIdText == "02" || commandIdText == "03")
                {
                    #region Device Position Information Report

                    //Hardware ID
                    String id = "";
                    // Bytes 4..11 form 16 hex digits. The first digit is dropped, and the other 15
                    // must all be decimal digits, so "0861234567890123" gives "861234567890123".
                    if (Regex.IsMatch(BitConverter.ToString(bytes, 4, 8).Replace("-", "").Substring(1), @"^\d{15}$"))
                    {
                        id = BitConverter.ToString(bytes, 4, 8).Replace("-", "").Substring(1);
                    }
                    else
                    {
                        throw new Exception("The hardware ID is error");
                    }

                    //TTP
                    var self = new
                    {
                        Basic = default(TZONE.Hardware.RD06.DataPacket),
                        Tag08B = default(Object),
                        Tag09 = default(Object),
                        DTU01 = default(Object)
                    };

                    /* J2Key, Temperature, Humidity */
                    var basic = new TTP().DecodePackage(bytes);
                    if (basic is null)
                    {
                        throw new Exception("RD06 device data error");
                    }
                    // Anonymous-type properties are read-only, so each step builds a new object.
                    // Tag08B, Tag09 and DTU01 are typed Object so that every rebuild matches the
                    // first object's shape, whatever the decoder returns.
                    self = new
                    {
                        Basic = basic,
                        Tag08B = default(Object),
                        Tag09 = default(Object),
                        DTU01 = default(Object)
                    };



                    // Find all Tag08B 
                    var tags08B = new TTP().DecodePackage_Tag08B(bytes);
                    // Tag08B is kept whenever it is not null, while Tag09 and DTU01 below also
                    // need at least one item.
                    if (tags08B is not null)
                    {
                        Object tag08B = tags08B;
                        self = new
                        {
                            Basic = self.Basic,
                            Tag08B = tag08B,
                            Tag09 = self.Tag09,
                            DTU01 = self.DTU01
                        };
                    }


                    // Find all Tag09
                    var tags09 = new TTP().DecodePackage_TAG09(bytes);
                    if (tags09 is not null && tags09.Count > 0)
                    {
                        Object tag09 = tags09;
                        self = new
                        {
                            Basic = self.Basic,
                            Tag08B = self.Tag08B,
                            Tag09 = tag09,
                            DTU01 = self.DTU01
                        };
                    }


                    //Find all DTU01
                    var tagsDTU01 = new TTP().DecodePackage_DTU01(bytes);
                    if (tagsDTU01 is not null && tagsDTU01.Count > 0)
                    {
                        Object tagDTU01 = tagsDTU01;
                        self = new
                        {
                            Basic = self.Basic,
                            Tag08B = self.Tag08B,
                            Tag09 = self.Tag09,
                            DTU01 = tagDTU01
                        };
                    }


                    if (self is not null)
                        InputLog($"{JsonConvert.SerializeObject(self)}\r");

                    #endregion
                }
                else if (commandIdText == "04" || commandIdText == "05")
                {
                    //Heartbeat
                }
                else if (commandIdText == "06")
                {
                    //Low-battery warning
                }


                #region TTP - Step 2

                //SerialNo
                Int32 serialNo = Convert.ToInt32(BitConverter.ToString(bytes, bytes.Length - 4, 2).Replace("-", ""), 16);

                //Reply ACK
                if (serialNo >= 0)
                {
                    var ackText = $"@ACK,{serialNo}#";
                    byte[] ackBytes = Encoding.Default.GetBytes(ackText);
                    netStream.Write(ackBytes, 0, ackBytes.Length);
                    InputLog($"DownlinkPacket : {ackText}\r");
                }

                #endregion
            }
        }

        /// <summary>
        /// Handles a packet that starts 0x54 0x5A and carries a big-endian package length in bytes
        /// 2..3. It requires the service type "2424" in bytes 4..5, checks a CRC, decodes the
        /// 040A..040E commands and ACKs with the serial number in the two bytes before the check
        /// code. An unknown service type or a failed CRC returns with no reply.
        /// </summary>
        private void TT19(TcpClient client, NetworkStream netStream, Byte[] bytes)
        {
            // Send ===> '@UTC,2022-03-04 20:33:57#' ===> Receive '54,5A,0F,42,24,05,01,00,00,00,81,00,00,03,1E,00,37'
            // Send ===> '@ACK,33085#'               //0X8151              33085

            // 54,5A,FA, 42,24,04,04,0A,00,00,81,00,00,00, 2B,9D,                               CC,38,9D,00,00,3C,00,64,00,B7,00,78,44,90,80,38,14,15,08,04,14,14,
            // 54,5A,1E, 42,24,04,0B,02,44,00,81,00,00,00, 2B,9D,E8,CC,38,9D,00,00,3C,46,64,05,B6,00,78,19,50,76,76,14,31,08,04,14,24,00,C0,
            // 54,5A,14, 42,24,04,03,04,74,00,81,00,00,00, 2B,9D,E8,CC,38,9D,00,00,3C,64,64,05,B6,00,78,19,50,80,38,14,15,08,25,09,08,03,A5,

            // 54,5A,1E, 42,24,04,0C,02,42,00,81,00,00,00, 2B,9D,                                                CC,1D,8E,00,00,3C,46,64,05,B6,00,78,19,50,76,76,14,31,08,04,14,23,00,BA,
            // 54,5A,1D, 42,24,04,03,02,76,00,81,00,00,00, 2B,9D,E8,CC,4D,ED,00,00,3C,05,64,04,02,00,78,19,50,80,4C,14,30,08,04,14,23,00,AE,

            // 54,5A,1E, 42,24,04,0D,02,62,00,81,00,00,00, 2B,9D,E8,CC,4E,2F,00,00,3C,46,64,05,B6,00,78,19,51,79,7B,15,01,08,04,14,29,00,5D,
            // 54,5A,0F, 42,24,05,01,00,00,00,81,00,00,03,1E,00,37

            Int32 serialNo = 0;

            ReadOnlySequence<Byte> sequence = new ReadOnlySequence<Byte>(bytes);

            if (bytes[0] == 0x54 && bytes[1] == 0x5A) // Header of Tag08A or Tag08B or Tag09 or DTU01
            {
                #region Protocol - Step 1

                //Header 2 bytes
                String header = BitConverter.ToString(sequence.Slice(0, 2).ToArray()).Replace("-", "").ToUpper();

                //Device type 2 bytes
                //08 : Tag08A
                //08 : Tag08B
                //09 : Tag09
                //40 : DTU01

                ///* Indoor Tag08A */                                  08 - 30:38 chars
                ///* Indoor Tag08B */                                  08 - 30:38 chars  空TAG
                ///* Indoor Tag09 */                                   09 - 30:38 chars
                ///* DTU01-New,NB-IoT needs to support Tag08B,Tag09 */  40 - 32:41 chars  V2.02   

                //Package Length 2 bytes
                Int32 packageLength = (bytes[2] * 256) + bytes[3];

                //Device Type
                var serviceType = BitConverter.ToString(sequence.Slice(4, 2).ToArray()).Replace("-", ""); //2424

                //Verify the protocol type of device
                if (serviceType != "2424")
                {
                    InputLog("Unknown protocol !\r");
                    return;
                }
                else
                {
                    //Verify CRC
                    Byte[] crcBytes = (sequence.Slice(4, packageLength - 2)).ToArray();

                    // The check code sits four bytes from the end, so the packet's last two bytes
                    // are not part of it.
                    Byte[] checkCode = (sequence.Slice(sequence.Length - 4, 2)).ToArray();

                    if (!CRC.Check(crcBytes, checkCode))
                    {
                        InputLog("CRC is error !\r");
                        return;
                    }
                }

                //Command 2 bytes
                var command = BitConverter.ToString(bytes, 6, 2).Replace("-", "");

                #endregion

                #region Command

                // The command is bytes 6..7 as hex text. Only 040A..040E are decoded, but every
                // command that passes the CRC is still acknowledged below.
                if (command.ToUpper() == "040A" || command.ToUpper() == "040B" || command.ToUpper() == "040C" || command.ToUpper() == "040D" || command.ToUpper() == "040E")
                {
                    //RSSI ：
                    //Easy-Tag Indoor 0x040A 有RSSI
                    //Easy-Tag Indoor Option 1 0x040B 有RSSI
                    //Easy-Tag Indoor Option 2 0x040C 没有RSSI
                    //Easy-Tag Indoor Option 3 或 Option 4 0x040D 有RSSI


                    /* J2Key, Temperature, Humidity */
                    var basic = new TZONE.Hardware.TT19.TcpUdp.DD().DecodePackage(bytes);
                    if (basic is null)
                    {
                        throw new Exception("TT19 device data error");
                    }


                    var self = new
                    {
                        Basic = basic
                    };

                    if (self is not null)
                        InputLog($"{JsonConvert.SerializeObject(self)}\r");
                }

                #endregion


                #region TT19 - Step 2

                //SerialNo
                serialNo = Convert.ToInt32(BitConverter.ToString(bytes, bytes.Length - 6, 2).Replace("-", ""), 16);

                //Reply ACK
                if (serialNo >= 0)
                {
                    var ackText = $"@ACK,{serialNo}#";
                    byte[] ackBytes = Encoding.Default.GetBytes(ackText);

                    netStream.Write(ackBytes, 0, ackBytes.Length);
                    InputLog($"DownlinkPacket : {ackText}\r");
                }

                #endregion
            }
        }




        /// <summary>
        /// Called from the accept and client threads as well as the UI thread. BeginInvoke queues
        /// the append on the UI thread without waiting, so workers never block on the window. Each
        /// entry gets a local timestamp, and callers end lines with "\r".
        /// </summary>
        private void InputLog(String log, bool clear = false)
        {
            try
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // With clear set, the log is emptied before this entry is added.
                    if (clear) txtLog.Document.Blocks.Clear();
                    txtLog.AppendText($"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")} => {log}");
                    txtLog.ScrollToEnd();
                }));
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Asks before closing. "Yes" cancels the shared token so the accept and client loops stop
        /// at their next check, and "No" keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var result = MessageBox.Show("Do you want to exit ?", "Tips", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // The source is null when listening never started or failed before it was created.
                if (_cancellationTokenSource != null) _cancellationTokenSource.Cancel();

                e.Cancel = false;
            }
            else if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
    }
}
