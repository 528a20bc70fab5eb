// Stand-in for a USB-to-I2C serial adapter with a 256-byte I2C EEPROM (24C02-style) at address 0xA0,
// the device that USBI2CHandler and FlatCableCommHandler talk to.
// A command is 0x55, the I2C address byte (0xA0 write, 0xA1 read), the register and the byte count.
// A write is followed by its data bytes and answered with one byte, non-zero for success;
// a read is answered with that many bytes from the memory.
namespace DeviceStandIn
{
    public sealed class I2CEepromAdapter : SerialStandIn
    {
        private const byte ReadAddress = 0xA1;
        private const byte WriteSucceeded = 0x01;

        public byte[] Memory { get; } = new byte[256];

        public I2CEepromAdapter(string devicePath)
            : base(devicePath)
        {
            Start();
        }

        protected override void Answer()
        {
            var command = ReadExactly(4);
            int register = command[2];
            int count = command[3];

            if (command[1] == ReadAddress)
            {
                var answer = new byte[count];
                for (int i = 0; i < count; i++)
                    answer[i] = Memory[(register + i) % Memory.Length];
                Send(answer);
                return;
            }

            var data = ReadExactly(count);
            for (int i = 0; i < count; i++)
                Memory[(register + i) % Memory.Length] = data[i];
            Send(new[] { WriteSucceeded });
        }
    }
}
