/*
 * Runs xUnit tests against a real port. A shared fixture creates the Rtu on its own dispatcher
 * thread, and Call sends each Connect and Close to that thread. Bytes are written to the device
 * named by RTU_DEVICE, and the tests rely on them arriving at the port named RTU_PORT. Each test's
 * constructor replaces the parsing callback so that values and frame bytes collect in that test's
 * lists. Waits after each write give the reader time before the asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Communication;
using Xunit;

namespace Communication.Tests
{
    // The one Rtu of the process, made on a thread that runs a dispatcher, as a window's.
    public class Window : IDisposable
    {
        /// <summary>
        /// PortName is null when RTU_PORT is unset; the other fields give 9600 baud, 8 data bits,
        /// one stop bit, no parity.
        /// </summary>
        public SerialInfo Info = new SerialInfo { PortName = Environment.GetEnvironmentVariable("RTU_PORT"), Bauds = 9600, DataBit = 8, StopBits = StopBits.One, Parity = Parity.None };
        public Rtu Rtu;
        public Dispatcher Dispatcher;

        public Window()
        {
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Rtu = Rtu.GetInstance(Info);
                Dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            });
            thread.IsBackground = true;
            thread.Start();
            // Waiting here ensures Rtu and Dispatcher are assigned before any test uses them.
            ready.WaitOne();
        }

        /// <summary>
        /// Queues the call on the dispatcher thread and blocks the caller until it has run, then
        /// returns the result it stored.
        /// </summary>
        public T Call<T>(Func<T> call)
        {
            T result = default(T);
            var done = new ManualResetEvent(false);
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { result = call(); done.Set(); }));
            done.WaitOne();
            return result;
        }

        public void Dispose()
        {
            // Ends Dispatcher.Run, so the background thread's delegate returns.
            Dispatcher.InvokeShutdown();
        }
    }

    public class RtuTests : IClassFixture<Window>
    {
        private readonly Window _window;
        private readonly List<double> _values = new List<double>();
        private readonly List<byte[]> _frames = new List<byte[]>();

        public RtuTests(Window window)
        {
            _window = window;
            // The lock guards the lists because the callback may run on a thread other than the
            // test's.
            _window.Rtu._parsing = (value, bytes) => { lock (_values) { _values.Add(value); _frames.Add(bytes.ToArray()); } };
        }

        private static void Write(params byte[] frame)
        {
            using (var device = new FileStream(Environment.GetEnvironmentVariable("RTU_DEVICE"), FileMode.Open, FileAccess.Write))
            {
                device.Write(frame, 0, frame.Length);
            }
            // The pause keeps separate writes apart, so a frame split over two writes arrives in
            // two pieces.
            Thread.Sleep(50);
        }

        private bool Connect()
        {
            return _window.Call(() => _window.Rtu.Connect());
        }

        private void Close()
        {
            _window.Call(() => { _window.Rtu.Close(); return true; });
        }

        [Fact]
        public void ConnectOpensTheNamedPortOnly()
        {
            Assert.True(Connect());
            Close();
            string port = _window.Info.PortName;
            // The next Connect fails only if Rtu reads this same Info object when connecting,
            // which the test relies on.
            _window.Info.PortName = "/dev/no-such-port";
            try
            {
                Assert.False(Connect());
            }
            finally
            {
                _window.Info.PortName = port;
            }
            // Connecting again while connected leaves one reader, which gets both halves of each frame.
            Assert.True(Connect());
            Assert.True(Connect());
            for (int i = 0; i < 6; i++)
            {
                Write(0xda, 0x00, 0x01);
                Write(0x00, 0x00, 0xee);
            }
            Close();
            // Each of the six pairs of halves must give exactly one value.
            Assert.Equal(6, _values.Count);
        }

        [Fact]
        public void ReceiveDecodesFramesAndPassesOverOthers()
        {
            Assert.True(Connect());
            // By the asserted values, a wrong first or last byte drops the frame; ff ff gives
            // -1.0, and a frame split across writes or following another in one write still
            // decodes.
            Write(0xdb, 0x00, 0x01, 0x00, 0x00, 0xee);
            Write(0xda, 0x00, 0x01, 0x00, 0x00, 0xef);
            Write(0xda, 0x00, 0x02, 0x80, 0x00, 0xee);
            Write(0xda, 0xff, 0xff, 0x00, 0x00, 0xee);
            Write(0xda, 0x00, 0x03);
            Write(0x00, 0x00, 0xee, 0xda, 0x00, 0x04, 0x00, 0x00, 0xee);
            Thread.Sleep(100);
            Close();
            Assert.Equal(new[] { 2.5, -1.0, 3.0, 4.0 }, _values);
            Assert.Equal(new byte[] { 0xda, 0x00, 0x02, 0x80, 0x00, 0xee }, _frames[0]);
        }

        [Fact]
        public void RateCountsTheFramesOfEachSecond()
        {
            var rates = new List<int>();
            _window.Rtu._receiveRateCall = rate => rates.Add(rate);
            Assert.True(Connect());
            for (int i = 0; i < 5; i++)
            {
                Write(0xda, 0x00, 0x01, 0x00, 0x00, 0xee);
            }
            // Waiting 2.5 seconds lets at least two rate reports arrive, and their sum must count
            // each of the five frames once.
            Thread.Sleep(2500);
            Close();
            // Clearing the callback keeps later tests from adding to this list.
            _window.Rtu._receiveRateCall = null;
            Assert.True(rates.Count >= 2);
            Assert.Equal(5, rates.Sum());
        }

        [Fact]
        public void CloseStopsReceivingAndConnectWorksAgain()
        {
            Assert.True(Connect());
            Close();
            Write(0xda, 0x00, 0x01, 0x00, 0x00, 0xee);
            Thread.Sleep(100);
            // A frame written while closed must produce no value.
            Assert.Empty(_values);
            Assert.True(Connect());
            Write(0xda, 0x00, 0x02, 0x00, 0x00, 0xee);
            Thread.Sleep(100);
            Close();
            // Only the frame written after reconnecting is checked, as the newest value.
            Assert.Equal(2.0, _values.Last());
        }
    }
}
