/*
 * Talks a framed request/acknowledge protocol to a device over a serial port: hardware info
 * queries, flash data reads and writes, password commands and lower-level message helpers. Public
 * properties hold the port settings, and ConfigPort copies them onto the single SerialPort field
 * before each open, closing it first if it was open. Requests are RawMessage frames that
 * InternalWriteRawData pads or chunks, and InternalReadData polls for replies until enough bytes
 * are buffered. Replies begin with a 2-byte lead whose first byte separates an acknowledgement
 * (SOA, with an error code second) from the start of a full message (SOM). OpenPort, WriteMessage,
 * ReadMessage, ReadAck and ClosePort let a caller run its own exchange on a port it keeps open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using com.lanmeno.telvonia.IO.NETFramework.SerialDevice;
using Toolkit;

namespace com.lanmeno.telvonia.IO.NETFramework.USBCom
{
    public class COMHandler
    {
        private const int BaudRateDefault = 9600;
        private const int DataBitsDefault = 8;
        private const Parity ParityDefault = Parity.None;
        private const StopBits StopBitsDefault = StopBits.One;
        private const bool DtrEnableDefault = false;
        private const Handshake HandshakeDefault = Handshake.None;
        private const int ReadTimeoutDefault = 2000;
        private const int WriteTimeoutDefault = 2000;

        /// <summary>
        /// One port object is reused by every call, and ConfigPort reapplies the properties to it
        /// before each open.
        /// </summary>
        private readonly SerialPort _serialPort = new SerialPort();

        public int BaudRate { get; set; } = BaudRateDefault;
        public int DataBits { get; set; } = DataBitsDefault;
        public string PortName { get; set; }
        public Parity Parity { get; set; } = ParityDefault;
        public StopBits StopBits { get; set; } = StopBitsDefault;
        public bool DtrEnable { get; set; } = DtrEnableDefault;
        public Handshake Handshake { get; set; } = HandshakeDefault;
        public int ReadTimeout { get; set; } = ReadTimeoutDefault;
        public int WriteTimeout { get; set; } = WriteTimeoutDefault;

        /// <summary>
        /// Queries channels startCh up to but excluding endCh, one request each, on one open port.
        /// Device error codes are stored per channel in HwChannelData.Error and do not fail the
        /// call. Any exception, such as a bad lead byte or a timeout, returns false with its
        /// message in strError. In that case hwData still holds the channels gathered so far.
        /// </summary>
        public bool GetHWInfo(out HwGeneralData hwData, out string strError, int startCh = 0, int endCh = USBComDefs.MaxChannelCounter)
        {
            strError = null;
            hwData = null;
            try
            {
                ConfigPort(PortName);

                using (_serialPort)
                {
                    Helper.Log($"Getting info for {endCh} channels...");
                    _serialPort.Open();

                    hwData = new HwGeneralData();

                    for (int chNum = startCh; chNum < endCh; chNum++)
                    {
                        Helper.Log($"Retrieving hardware info for channel #{chNum}...");
                        var data = new HwChannelData
                        {
                            IChannelNum = (byte)chNum
                        };

                        GetDeviceStatus(data);

                        hwData.DataArray.Add(data);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends a RegGetInfo request with the channel number in payload byte 0, then reads the
        /// 2-byte lead of the reply. An SOA lead is an acknowledgement whose error code goes into
        /// hwData.Error. An SOM lead means a full message follows whose first two header bytes have
        /// just been consumed.
        /// </summary>
        private void GetDeviceStatus(HwChannelData hwData)
        {
            var input = new RawMessage(CDCCommonCommands.RegGetInfo,
                CDCCommonCommands.MaxComMessageLen)
            {
               MsgData = { UcData = { [0] = hwData.IChannelNum } }
            };

            this.InternalWriteRawData(
                input.ToByteArray(),
                CDCCommonCommands.MaxComMessageLen);

            var output = new AckMsg();
            output.FromByteArray(
                this.InternalReadData(
                    AckMsg.SizeOf));

            if (output.UcSOA != CDCCommonCommands.SOA && output.UcSOA != CDCCommonCommands.SOM)
            {
                throw new Exception("Invalid magic number detected in read stream value");
            }

            if (output.UcSOA == CDCCommonCommands.SOA)
            {
                hwData.Error = output.EAckErr;
                return;
            }

            hwData.Error = 0;

            // MaxComMessageLen - 2 because the lead already read was the SOM and command-id bytes
            // of the 8-byte header.
            using (var ms = new MemoryStream(
                InternalReadData(
                    CDCCommonCommands.MaxComMessageLen - 2)))
            {
                using (var br = new BinaryReader(ms))
                {
                    // The request object is reused as the reply buffer, and the two header fields
                    // that were consumed as the lead are zeroed rather than reread.
                    input.MsgHeader.UcSOM = 0;
                    input.MsgHeader.UcCmdId = 0;

                    // BinaryReader reads these as little-endian. After the two reserved words
                    // comes the payload length, which decides how many payload bytes are taken
                    // next.
                    input.MsgHeader.WReserved1 = br.ReadUInt16();
                    input.MsgHeader.WReserved2 = br.ReadUInt16();
                    input.MsgHeader.UiDataLen = br.ReadUInt16();

                    br.ReadBytes(
                        input.MsgHeader.UiDataLen).CopyTo(input.MsgData.UcData, 0);

                    this.ParseStatusResponse(input, hwData);
                }
            }
        }

        /// <summary>
        /// Accepts only a payload of exactly GetInfo.SizeOf (18) bytes, then copies its status,
        /// configuration, firmware version and signature row onto hwData.
        /// </summary>
        private void ParseStatusResponse(RawMessage data, HwChannelData hwData)
        {
            var getInfo = new GetInfo();
            if (data.MsgHeader.UiDataLen != GetInfo.SizeOf)
                throw new Exception(
                    $"Invalid data length of {nameof(GetInfo)} class. Expected {GetInfo.SizeOf} bytes, got {data.MsgHeader.UiDataLen} bytes.");

            getInfo.FromByteArray(data.MsgData.UcData);

            hwData.HwStatus = getInfo.UcHW_Status;
            hwData.ResConfig = getInfo.UcConfigResists;
            hwData.FwVersion = getInfo.UiFW_Version;
            getInfo.PucSignatureRow.CopyTo(hwData.FwSignature, 0);
        }

        /// <summary>
        /// An empty name is rejected with ArgumentNullException too. SerialPort refuses a PortName
        /// change while open, hence the close first.
        /// </summary>
        private void ConfigPort(string portName)
        {
            if (string.IsNullOrEmpty(portName))
                throw new ArgumentNullException(nameof(portName));

            if (this._serialPort.IsOpen)
            {
                _serialPort.Close();
            }

            _serialPort.PortName = portName;
            _serialPort.BaudRate = BaudRate;
            _serialPort.DataBits = DataBits;
            _serialPort.Parity = Parity;
            _serialPort.StopBits = StopBits;
            _serialPort.DtrEnable = DtrEnable;
            _serialPort.Handshake = Handshake;
            _serialPort.ReadTimeout = ReadTimeout;
            _serialPort.WriteTimeout = WriteTimeout;
        }

        /// <summary>
        /// Pads data with zeros to iSize when shorter and sends only its first iSize bytes when
        /// longer. The write goes out in pieces of at most MaxComMessageLen bytes. Array.Resize
        /// replaces only the local reference, so the caller's array is unchanged. For example, a
        /// 32-byte frame with iSize MaxComMessageLen goes out as one write ending in zeros.
        /// </summary>
        private void InternalWriteRawData(byte[] data, int iSize)
        {
            if (data.Length < iSize)
                Array.Resize(ref data, iSize); // zero padding up to the frame size
            int iCalcSize = iSize;
            int iSent = 0;
            while (iCalcSize > 0)
            {
                var iWriteLen = Math.Min(iCalcSize, CDCCommonCommands.MaxComMessageLen);
                _serialPort.Write(data, iSent, iWriteLen);
                iCalcSize -= iWriteLen;
                iSent += iWriteLen;
            }
        }

        /// <summary>
        /// Polls every 20 ms until iDesiredSize bytes are buffered or msTimeout (default 2000 ms)
        /// has passed, then reads exactly that many. A short buffer or short read raises
        /// TimeoutException. Bytes beyond iDesiredSize stay buffered for the next read, e.g. the
        /// rest of a frame after its 2-byte lead.
        /// </summary>
        private byte[] InternalReadData(int iDesiredSize, long msTimeout = ReadTimeoutDefault)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (_serialPort.BytesToRead < iDesiredSize)
            {
                Thread.Sleep(20);
                if (_serialPort.BytesToRead < iDesiredSize && stopwatch.ElapsedMilliseconds > msTimeout)
                    break;
            }
            stopwatch.Stop();

            if (_serialPort.BytesToRead >= iDesiredSize)
            {
                var ackData = new byte[iDesiredSize];
                if (_serialPort.Read(ackData, 0, iDesiredSize) == iDesiredSize)
                    return ackData;
            }
            throw new TimeoutException("Serial port read failed by timeout");
        }

        /// <summary>
        /// Unlike GetHWInfo and GetChannelData, this lets exceptions from configuration, the port
        /// or a device error code propagate to the caller.
        /// </summary>
        public void SetChannelData(ChannelFlashData data)
        {
            ConfigPort(PortName);

            using (_serialPort)
            {
                _serialPort.Open();
                this.WriteChannelFlashData(data);
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Returns false with the message in strErr on any failure, including an acknowledgement
        /// error from the device. On success the device's answer is in data.PucDataRow.
        /// </summary>
        public bool GetChannelData(GetData data, out string strErr, int iMaxDataSize = -1)
        {
            strErr = null;

            try
            {
                ConfigPort(PortName);

                using (_serialPort)
                {
                    _serialPort.Open();

                    this.WriteChannelGetData(data);

                    _serialPort.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return false;
            }
            finally
            {
                _serialPort?.Close();
            }
        }

        /// <summary>
        /// Sends SetPw with the password as a fixed 24-byte field. The initializer sets UiDataLen
        /// to SetPwInfo.SizeOf after the constructor ran, so Serialize emits 8 header + 24 payload
        /// = 32 bytes, zero-padded to MaxComMessageLen on send. Returns true only for an AckOK
        /// reply; any lead other than SOA, or a timeout, throws.
        /// </summary>
        public bool SetPassword(string password)
        {
            var pwInfo = new SetPwInfo { Password = password };

            var input = new RawMessage(CDCCommonCommands.SetPw, CDCCommonCommands.MaxComMessageLen)
            {
                MsgHeader = { UiDataLen = SetPwInfo.SizeOf }
            };

            var data = pwInfo.ToByteArray();
            Array.Copy(data, input.MsgData.UcData, data.Length);

            var outdata = input.ToByteArray();

            using (_serialPort)
            {
                ConfigPort(PortName);
                _serialPort.Open();
                InternalWriteRawData(outdata, CDCCommonCommands.MaxComMessageLen);
                var response = ReadAckMsg();
                _serialPort.Close();

                return response.EAckErr == CDCCommonCommands.AckOK;
            }
        }

        /// <summary>
        /// Same exchange as SetPassword but with ChangePw and a 48-byte payload: the current then
        /// the new password, 24 bytes each.
        /// </summary>
        public bool ChangePassword(string currentPassword, string newPassword)
        {
            var pwInfo = new ChangePwInfo { CurrentPassword = currentPassword, NewPassword = newPassword };
            var data = pwInfo.ToByteArray();

            var input = new RawMessage(CDCCommonCommands.ChangePw, CDCCommonCommands.MaxComMessageLen)
            {
                MsgHeader = { UiDataLen = ChangePwInfo.SizeOf }
            };

            Array.Copy(data, input.MsgData.UcData, data.Length);
            var bytes = input.ToByteArray();

			using (_serialPort)
            {
                ConfigPort(PortName);
                _serialPort.Open();
                InternalWriteRawData(bytes, CDCCommonCommands.MaxComMessageLen);

                var response = ReadAckMsg();
                _serialPort.Close();

                return response.EAckErr == CDCCommonCommands.AckOK;
            }
        }

        /// <summary>
        /// Reads exactly the 2-byte acknowledgement and throws unless it starts with SOA.
        /// </summary>
        private AckMsg ReadAckMsg()
        {
            using (var ms = new MemoryStream())
            {
                var response = new AckMsg();

                var data = InternalReadData(AckMsg.SizeOf);
                ms.Write(data, 0, AckMsg.SizeOf);

                response.FromByteArray(ms.ToArray());

                if (response.UcSOA != CDCCommonCommands.SOA)
                    throw new Exception($"Invalid magic number detected in COM response on {nameof(CDCCommonCommands.SetPw)}");

                return response;
            }
        }

        /// <summary>
        /// Request payload: byte 0 is the channel and bytes 1–4 the address in the machine's byte
        /// order from BitConverter. The 2-byte lead and the rest of the reply are appended to one
        /// stream so the whole frame deserializes as a RawMessage, overwriting the request object.
        /// An SOA lead throws with the device's error code.
        /// </summary>
        private void WriteChannelGetData(GetData data)
        {
            var msgInput = new RawMessage(CDCCommonCommands.ProdGetData, CDCCommonCommands.MaxComMessageLen)
            {
                MsgData = { UcData = { [0] = data.UcChannelNmb } }
            };

            var uiAddr = BitConverter.GetBytes(data.UiAddress);
            msgInput.MsgData.UcData[1] = uiAddr[0];
            msgInput.MsgData.UcData[2] = uiAddr[1];
            msgInput.MsgData.UcData[3] = uiAddr[2];
            msgInput.MsgData.UcData[4] = uiAddr[3];

            this.InternalWriteRawData(msgInput.ToByteArray(), CDCCommonCommands.MaxComMessageLen);

            using (var ms = new MemoryStream())
            {
                var inputData = new AckMsg();
                
                var readData = this.InternalReadData(AckMsg.SizeOf);
                ms.Write(readData, 0, readData.Length);
                inputData.FromByteArray(ms.ToArray());
                
                if (inputData.UcSOA != CDCCommonCommands.SOA &&
                    inputData.UcSOA != CDCCommonCommands.SOM)
                    throw new Exception(
                        "Invalid magic number detected in COM response on PROD_GET_DATA");

                if (inputData.UcSOA == CDCCommonCommands.SOA)
                    throw new Exception($"Ack Error: {inputData.EAckErr}");


                // Together with the 2 lead bytes already in the stream this makes MaxComMessageLen
                // bytes, header included.
                readData = this.InternalReadData(
                    CDCCommonCommands.MaxComMessageLen - AckMsg.SizeOf);
                ms.Write(readData, 0, readData.Length);

                msgInput.FromByteArray(ms.ToArray());

                // Only the first 37 payload bytes (GetDataInternal.SizeOf) are kept. A longer
                // payload is accepted and its tail ignored.
                if (msgInput.MsgHeader.UiDataLen < GetDataInternal.SizeOf)
                    throw new Exception(
                        $"Invalid data length of GET_DATA structure. Expected : {GetData.SizeOf} bytes, got {msgInput.MsgHeader.UiDataLen} bytes");

                Array.Copy(msgInput.MsgData.UcData, 0, data.PucDataRow, 0, GetDataInternal.SizeOf);
            }
        }

        /// <summary>
        /// The payload is an 8-byte ProdTableHeader followed by data.Data, and UiDataLen is their
        /// combined length. For example, 100 data bytes give UiDataLen 108.
        /// </summary>
        private void WriteChannelFlashData(ChannelFlashData data)
        {
            var input = new RawMessage(
                    CDCCommonCommands.ProdSetData,
                    (ushort)(ProdTableHeader.SizeOf + data.Data.Length));

            new ProdTableHeader
            {
                UcChannelNmb = data.UcChannel,
                UcOperationFlag = data.COperation,
                UiAddress = data.UiAddress
            }.ToByteArray().CopyTo(input.MsgData.UcData, 0);

            // Copy given data array to message structure
            data.Data.CopyTo(input.MsgData.UcData, ProdTableHeader.SizeOf);

            // Serialize emits the 8-byte MsgHeader plus UiDataLen payload bytes. Adding
            // ProdTableHeader.SizeOf, also 8, gives exactly that count (116 in the example), so
            // nothing is padded or cut.
            var len = input.MsgHeader.UiDataLen + ProdTableHeader.SizeOf;
            InternalWriteRawData(input.ToByteArray(), len);

            var response = new AckMsg();

            var readData = this.InternalReadData(AckMsg.SizeOf);
            response.FromByteArray(readData);
            
            if (response.UcSOA != CDCCommonCommands.SOA)
                throw new Exception(
                    "Invalid magic number detected in COM response on PROD_SET_DATA");

            // AckOK and any code not listed below are stored in IReturnValue without throwing.
            // ChannelNotExist returns and leaves IReturnValue untouched. The four listed errors
            // store the code and then throw.
            int iReturnValue = response.EAckErr;
            if (response.EAckErr != CDCCommonCommands.AckOK)
            {
                if (response.EAckErr == CDCCommonCommands.ChannelNotExist)
                {
                    return;
                }
                if (response.EAckErr == CDCCommonCommands.AlreadyRegistered)
                {
                    data.IReturnValue = iReturnValue;
                    throw new Exception("ALREADY_REGISTERED detected in COM response on PROD_SET_DATA");
                }
                if (response.EAckErr == CDCCommonCommands.NoCompatibleMode)
                {
                    data.IReturnValue = iReturnValue;
                    throw new Exception("Operation mode of your configuration tool is not compatible with device operation mode. Call your system administarator.");
                }
                if (response.EAckErr == CDCCommonCommands.DataLenErr)
                {
                    data.IReturnValue = iReturnValue;
                    throw new Exception("Data length error");
                }
                if (response.EAckErr == CDCCommonCommands.NotSupportedMode)
                {
                    data.IReturnValue = iReturnValue;
                    throw new Exception("Connected device doesn't support the requested operation. Call your system administarator.");
                }
            }
            data.IReturnValue = iReturnValue;
        }
		
		/// <summary>
		/// Sends a full-length frame with commandId and the payload at offset 0. The payload must
		/// fit the 4096-byte buffer or CopyTo throws. The port must already be open, e.g. through
		/// OpenPort.
		/// </summary>
		public void WriteMessage(byte commandId, byte[] payload)
        {
            var input = new RawMessage(commandId, CDCCommonCommands.MaxComMessageLen);
            payload.CopyTo(input.MsgData.UcData, 0);
            InternalWriteRawData(input.ToByteArray(), CDCCommonCommands.MaxComMessageLen);
        }

        /// <summary>
        /// Loops because SerialPort.Read can return fewer bytes than requested. Each call throws
        /// TimeoutException once ReadTimeout passes with nothing to read.
        /// </summary>
        private byte[] ReadBytes(int requiredLength)
        {
            var left = requiredLength;
            var index = 0;
            var data = new byte[requiredLength];
            while (left > 0)
            {
                var read = _serialPort.Read(data, index, left);
                left -= read;
                index += read;
            }

            return data;
        }

        /// <summary>
        /// Reads the 8-byte header and checks its command id. It then returns the remaining
        /// MaxComMessageLen - 8 frame bytes without the header, whatever the header's UiDataLen
        /// says.
        /// </summary>
        public byte[] ReadMessage(byte commandId)
        {
            var response = new MsgHeader();
            var data = InternalReadData(MsgHeader.SizeOf);

            response.FromByteArray(data);
            if (response.UcCmdId != commandId)
            {
                throw new Exception($"Expecting response command id: 0x{commandId:X}, got: 0x{response.UcCmdId:X}");
            }

            return InternalReadData(CDCCommonCommands.MaxComMessageLen - MsgHeader.SizeOf);
        }

        /// <summary>
        /// Returns the error-code byte of a 2-byte acknowledgement after checking that its lead
        /// byte is SOA.
        /// </summary>
        public byte ReadAck()
        {
            var ackData = InternalReadData(AckMsg.SizeOf);
            if (ackData[0] != CDCCommonCommands.SOA)
            {
                throw new Exception($"Expecting Start of Akc (0x{CDCCommonCommands.SOA:X}), got 0x{ackData[0]:X}");
            }

            return ackData[1];
        }

        /// <summary>
        /// Discarding both buffers drops stale bytes, so the next ReadMessage or ReadAck sees only
        /// replies to new requests.
        /// </summary>
        public void OpenPort()
        {
            ConfigPort(PortName);
            _serialPort.Open();
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
        }

        public void ClosePort()
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }
    }
}
