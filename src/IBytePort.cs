/*
 * Defines raw byte exchange with the control unit; the port is disposable when finished.
 */
using System;

namespace Xt660 {
    public interface IBytePort : IDisposable {
        void Write(byte[] bytes);
        int Read(byte[] bytes, int offset, int count, int timeout);
        int Available { get; }
    }
}
