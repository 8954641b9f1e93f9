/*
 * Holds the serial port settings: name, baud rate, data bits, stop bits and parity.
 */
using System.IO.Ports;

namespace Communication
{
    public class SerialInfo
    {
        public string PortName { get; set; }
        public int Bauds { get; set; }
        public int DataBit { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
    }
}
