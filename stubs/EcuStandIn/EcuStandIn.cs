/*
 * A stand-in for the ECU's boot loader, not the ECU's own code. It keeps a 64 KiB flash image
 * loaded from a BIN (65536 bytes, or 59392 bytes placed at 0x1800) and answers the frames that
 * BootClient sends: 1 profile, 2 enter, 3 read, 5 prepare, 13 erase, 14 and 9 program one block.
 * A reply repeats the command with status 0, or status 1 when the frame is refused. Run as
 * EcuStandIn PORT BIN OUT: it serves the port (one end of a socat pty pair) and writes its image,
 * as long as the BIN, to OUT at the start and after every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xt660.StandIn {
    public sealed class Ecu : IBytePort {
        readonly byte[] flash = Enumerable.Repeat((byte)0xFF, 65536).ToArray();
        readonly List<byte> request = new List<byte>();
        readonly Queue<byte> reply = new Queue<byte>();
        bool profiled, entered, prepared, erased;

        public Ecu(byte[] bin) { Buffer.BlockCopy(bin, 0, flash, 65536 - bin.Length, bin.Length); }
        public int Changes { get; private set; }
        public byte[] Image(int length) { return flash.Skip(65536 - length).ToArray(); }

        public int Available { get { return reply.Count; } }
        public void Write(byte[] bytes) {
            foreach (byte b in bytes) {
                request.Add(b);
                if (request.Count >= 4 && request.Count == ((request[2] << 8) | request[3])) {
                    foreach (byte r in Answer(request.ToArray())) reply.Enqueue(r);
                    request.Clear();
                }
            }
        }
        public int Read(byte[] bytes, int offset, int count, int timeout) {
            int n = 0;
            while (n < count && reply.Count > 0) bytes[offset + n++] = reply.Dequeue();
            return n;
        }
        public void Dispose() { }

        byte[] Answer(byte[] frame) {
            byte command = frame[0], parameter = frame[1];
            byte[] payload = frame.Skip(4).Take(frame.Length - 5).ToArray();
            byte[] refused = BootClient.Frame((byte)(command & 15), 1, new byte[0]);
            if (frame.Sum(b => (int)b) % 256 != 0) return refused;
            int[] lengths = { 2, 16, 512, 2048, 256, 1024 };
            int address = payload.Length == 2 ? (payload[0] << 8) | payload[1] : parameter << 8;
            switch (command) {
                case 1:
                    if (!payload.SequenceEqual(flash.Skip(0xF800 + 1808).Take(16))) return refused;
                    profiled = true; break;
                case 2:
                    if (!profiled || parameter != 1) return refused;
                    entered = true; break;
                case 3:
                    if (!entered || parameter >= lengths.Length || payload.Length != 2 || address + lengths[parameter] > 65536) return refused;
                    return BootClient.Frame(3, 0, flash.Skip(address).Take(lengths[parameter]).ToArray());
                case 5:
                    if (!entered || !payload.SequenceEqual(new byte[] { 0x08, 0x20, 0x5A, 0xA5 })) return refused;
                    prepared = true; erased = false; break;
                case 13:
                    if (!prepared) return refused;
                    for (int a = 0x1800; a < 0xF800; a++) flash[a] = 0xFF;
                    erased = true; Changes++; break;
                case 9:
                case 14:
                    if (!prepared || (command == 14) != erased || payload.Length != 2048 || address < 0x1800 || address > 0xF000 || address % 2048 != 0 || (command == 9 && address >= 0x8000)) return refused;
                    Buffer.BlockCopy(payload, 0, flash, address, 2048);
                    Changes++; break;
                default:
                    return refused;
            }
            return BootClient.Frame(command, 0, new byte[0]);
        }

        static void Main(string[] args) {
            if (args.Length != 3) { Console.Error.WriteLine("Usage: EcuStandIn PORT BIN OUT"); Environment.Exit(1); }
            byte[] bin = File.ReadAllBytes(args[1]);
            var ecu = new Ecu(bin);
            File.WriteAllBytes(args[2], ecu.Image(bin.Length));
            using (var port = new ComPort(args[0])) {
                Console.WriteLine("ECU stand-in serving " + args[0]);
                byte[] buffer = new byte[4096];
                for (int saved = 0; ; ) {
                    int n = port.Read(buffer, 0, buffer.Length, 100);
                    if (n == 0) continue;
                    ecu.Write(buffer.Take(n).ToArray());
                    byte[] answer = new byte[ecu.Available];
                    ecu.Read(answer, 0, answer.Length, 0);
                    if (answer.Length > 0) port.Write(answer);
                    if (ecu.Changes != saved) { saved = ecu.Changes; File.WriteAllBytes(args[2], ecu.Image(bin.Length)); }
                }
            }
        }
    }
}
