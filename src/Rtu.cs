/*
 * Reads a serial stream of six-byte frames, passes each decoded value to a callback, and reports
 * once a second how many frames arrived since the last tick. Rtu is one shared instance.
 * GetInstance builds it from the port settings, Connect applies those settings, opens the port and
 * starts the timer and a background reader thread, and Close stops them. The reader keeps unframed
 * bytes in a local list and slides over them one byte at a time, looking for a 0xda header with
 * 0xee five bytes later. Each match bumps _frameReceiveAll, which Timer_Tick turns into a
 * per-second rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;

namespace Communication
{
    public class Rtu
    {
        //自解析
        public SerialPort _serialPort;
        public SerialInfo _serialInfo;
        //接收数据
        private byte[] _frameRecvBuffer = new byte[1023];
        /// <summary>
        /// Holds the six bytes of the frame being reported. It is filled before each _parsing call
        /// on the reader thread and cleared right after, so a callback that keeps the bytes must
        /// copy them before returning.
        /// </summary>
        public List<byte> _oneFrameByte = new List<byte>();
        //封装为单例模式
        private static Rtu _instance;

        //回调相关
        public Action<double,List<byte>> _parsing;
        /// <summary>
        /// Gets the frame count of the last second. It runs on the dispatcher of the thread that
        /// constructed the instance, because DispatcherTimer ticks there.
        /// </summary>
        public Action<int> _receiveRateCall;

        //接收速率计算
        public int _receiveCnt = 0;
        /// <summary>
        /// Only the reader thread increments this running total, and Close resets it together with
        /// the snapshot below.
        /// </summary>
        public int _frameReceiveAll = 0;
        public int _preFrameReceiveAll = 0;
        public int _frameReceiveRate = 0;
        private DispatcherTimer timer;
        private Thread revThread;
        /// <summary>
        /// Counts bytes read and is set back to zero once it passes 30000.
        /// </summary>
        private int recevCnt = 0;

        //构造及定时器和更新接收速率事件
        private Rtu(SerialInfo _info)
        {
            _serialPort = new SerialPort();
            _serialInfo = _info;
            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            timer.Interval = new TimeSpan(0, 0, 1);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The rate is the growth of the running total between ticks: 620 now and 500 at the
            // last tick gives 120.
            _frameReceiveRate = _frameReceiveAll - _preFrameReceiveAll;
            _preFrameReceiveAll = _frameReceiveAll;
            _receiveRateCall?.Invoke(_frameReceiveRate);
        }

        //获取实例
        public static Rtu GetInstance(SerialInfo info)
        {
            // Only the first call's info is used, and later calls return the existing instance
            // unchanged.
            if (_instance == null)
            {
                _instance = new Rtu(info);
            }
            return _instance;
        }

        //串口连接
        public bool Connect()
        {

            bool ret = true;
            try
            {
                // Connecting while already open first stops the old reader and closes the port, so
                // the new settings can be applied.
                if (_serialPort.IsOpen)
                {
                    revThread.Abort();
                    _serialPort.Close();
                }

                _serialPort.PortName = _serialInfo.PortName;
                _serialPort.BaudRate = _serialInfo.Bauds;
                _serialPort.DataBits = _serialInfo.DataBit;
                _serialPort.StopBits = _serialInfo.StopBits;
                _serialPort.Parity = _serialInfo.Parity;
                // Every successful connect starts a reader thread; the previous one was stopped above.
                revThread = new Thread(Readdata);

                // If Open throws, for example for a port name that does not exist, neither the
                // timer nor the new thread is started and Connect returns false.
                _serialPort.Open();
                timer.Start();
                revThread.IsBackground = true;
                revThread.Start();
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        //数据处理
        private void Readdata()
        {
            int Num = 0;
            List<byte> recvBytes = new List<byte>(); //未成帧的数据
            while (true)
            {
                try
                {
                    if (_serialPort.IsOpen)
                    {//串口开了
                        // Each read takes everything buffered; bytes short of a whole frame wait in
                        // recvBytes for the next read.
                        if (_serialPort.BytesToRead > 0)
                        {
                            Num = _serialPort.BytesToRead;
                            if (Num >= 1)
                            {
                                recevCnt += Num;  //接收字节数
                                byte[] recvData = new byte[Num]; //保存串口接收数据

                                try
                                {
                                    _serialPort.Read(recvData, 0, Num);
                                    recvBytes.AddRange(recvData);

                                    //帧类型判断
                                    while (recvBytes.Count >= 6)
                                    {
                                        // Copies the first six bytes as a candidate frame and then
                                        // drops only one byte. When the candidate does not match,
                                        // the next pass starts one byte later, so stray bytes
                                        // before a header are skipped one at a time.
                                        recvData = recvBytes.GetRange(0, 6).ToArray();
                                        recvBytes.RemoveAt(0);
                                        if (recvData.Length >= 6 && recvData[0] == 0xda)
                                        {
                                            if (recvData[5] == 0xee)
                                            {
                                                //读取数据
                                                byte[] temp = new byte[4];
                                                //大小端
                                                temp[0] = recvData[4]; temp[1] = recvData[3];
                                                temp[2] = recvData[2]; temp[3] = recvData[1];

                                                // Bytes 1..4 arrive most significant first; reversing them
                                                // into temp makes BitConverter read them on a
                                                // little-endian machine. The number has 16 fraction bits:
                                                // 00 01 00 00 gives 65536, so data is 1.
                                                double data = BitConverter.ToInt32(temp, 0) / 65536.0;
                                                _oneFrameByte.Add(recvData[0]);
                                                _oneFrameByte.Add(recvData[1]);
                                                _oneFrameByte.Add(recvData[2]);
                                                _oneFrameByte.Add(recvData[3]);
                                                _oneFrameByte.Add(recvData[4]);
                                                _oneFrameByte.Add(recvData[5]);
                                                _parsing?.Invoke(data, _oneFrameByte);
                                                _frameReceiveAll++;
                                                _oneFrameByte.Clear();
                                                // The header byte was already removed above, so this
                                                // drops the other five and leaves recvBytes at the
                                                // byte after the frame.
                                                recvBytes.RemoveRange(0, 5); //帧的其余字节
                                            }

                                        }
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    ;
                                }

                                if (recevCnt > 30000)
                                {
                                    recevCnt = 0;
                                }
                            }
                        }
                    }
                }
                // The device is gone, or the port was closed under the reader.
                catch (IOException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                // The short pause keeps the loop from spinning the CPU while it polls BytesToRead
                // with no data.
                Thread.Sleep(2);
            }

        }

        //关闭端口
        public void Close()
        {
            // The reader is stopped, the timer halted and the counters reset only when the port
            // was open, so a later Connect starts the rate from zero.
            if (_serialPort.IsOpen)
            {
                revThread.Abort();
                _serialPort.Close();
                 timer.Stop();
                _frameReceiveAll = 0;
                _preFrameReceiveAll = 0;
            }

        }
    }

}
