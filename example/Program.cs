/*
 * Reads a port name and an optional baud rate from the arguments and builds 8-N-1 serial settings.
 * It gets the Rtu for them and attaches callbacks that print each frame's value and bytes and the
 * rate. The callbacks are set before Connect. The main thread then runs a dispatcher until input
 * stops it, and closes afterwards.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;
using Communication;

namespace Example
{
    public class Program
    {
        //用法: Example PORT [BAUDS]
        public static void Main(string[] args)
        {
            SerialInfo info = new SerialInfo();
            info.PortName = args[0];
            // With no second argument the rate is 9600, and a non-numeric one makes int.Parse
            // throw.
            info.Bauds = args.Length > 1 ? int.Parse(args[1]) : 9600;
            info.DataBit = 8;
            info.StopBits = StopBits.One;
            info.Parity = Parity.None;

            Rtu rtu = Rtu.GetInstance(info);
            rtu._parsing = (data, frame) => Console.WriteLine("frame {0}: {1}", data, BitConverter.ToString(frame.ToArray()));
            rtu._receiveRateCall = rate => Console.WriteLine("rate {0} frames/s", rate);
            if (!rtu.Connect())
            {
                Console.WriteLine("cannot open port {0}", info.PortName);
                return;
            }

            // Enter or the end of the input stops the dispatcher, as closing a window would.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Thread input = new Thread(() =>
            {
                Console.ReadLine();
                dispatcher.InvokeShutdown();
            });
            input.IsBackground = true;
            input.Start();
            // Blocks until the input thread calls InvokeShutdown, so Close runs only after Enter
            // or end of input.
            Dispatcher.Run();
            rtu.Close();
        }
    }
}
