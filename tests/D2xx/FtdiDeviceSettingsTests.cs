/*
 * Checks how an FtdiDevice that is never opened validates and keeps its settings: stop bits,
 * handshake combined with DTR, and buffer sizes.
 */
using System;
using System.IO.Ports;
using Peldenor.IO.D2xx;
using Xunit;

namespace Peldenor.Tests.D2xx
{
    // Settings of a closed device: kept in FtdiDevice and pushed to the driver on Open.
    public class FtdiDeviceSettingsTests
    {
        [Fact]
        public void StopBitsReadBackAsSet()
        {
            var device = new FtdiDevice();
            Assert.Equal(StopBits.One, device.StopBits);
            device.StopBits = StopBits.Two;
            Assert.Equal(StopBits.Two, device.StopBits);
            device.StopBits = StopBits.One;
            Assert.Equal(StopBits.One, device.StopBits);
            // One and Two are accepted, but OnePointFive is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => device.StopBits = StopBits.OnePointFive);
        }

        [Fact]
        public void HandshakeKeepsDtrFlowControl()
        {
            // DtrEnable is set before Handshake; afterwards both the combined handshake and DTR
            // read back as set, so setting the handshake does not clear DTR.
            var device = new FtdiDevice { DtrEnable = true, Handshake = Handshake.RequestToSendXOnXOff };
            Assert.Equal(Handshake.RequestToSendXOnXOff, device.Handshake);
            Assert.True(device.DtrEnable);

            device.Handshake = Handshake.XOnXOff;
            Assert.Equal(Handshake.XOnXOff, device.Handshake);
            // Turning DTR off leaves the handshake as XOnXOff.
            device.DtrEnable = false;
            Assert.Equal(Handshake.XOnXOff, device.Handshake);
        }

        [Fact]
        public void BufferSizesMustBeMultiplesOf64()
        {
            var device = new FtdiDevice { ReceiveBufferSize = 64 * 32, TransmitBufferSize = 64 * 32 };
            // 4000 lies between 64×62 = 3968 and 64×63 = 4032, so it is rejected for both buffers.
            Assert.Throws<ArgumentException>(() => device.ReceiveBufferSize = 4000);
            Assert.Throws<ArgumentException>(() => device.TransmitBufferSize = 4000);
            // The rejected value leaves the earlier 2048 in place.
            Assert.Equal(64 * 32, device.ReceiveBufferSize);
        }
    }
}
