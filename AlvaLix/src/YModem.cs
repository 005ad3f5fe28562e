/*
 * Implements the sending and receiving sides of a YMODEM-style batch transfer over a SerialPort,
 * with 128- and 1024-byte blocks checked by CRC-16. SendFile drives TransmitYModemData. That
 * method waits for C, sends a header block with the file name and size, streams the file in
 * numbered blocks that are resent on NAK, and ends with EOT and an empty header. ReceiveFile and
 * the YS-command path ask for block 0; ProcessPackets then writes the received blocks to a file in
 * the offload folder, using ReadPacket and ReadData. fileSize and filePosition hold the shared
 * progress, each set of filePosition raises BytesTransfered, and the cancel flag is checked
 * between blocks. Each public transfer saves and restores the port's read timeout, and the YS path
 * also restores its baud rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace AlvaLix
{
    public class YModem
    {
        private SerialPort Port;
        private bool cancel;
        private string offDir;
        // The number of the last block ReadPacket read.
        private byte blockNumber;

        /// <summary>
        /// Raised by every assignment to filePosition, on the thread doing the transfer.
        /// </summary>
        public event EventHandler BytesTransfered;

        /// <summary>
        /// Protocol control bytes as used below: C asks for CRC mode and starts a file; SOH and STX
        /// open 128- and 1024-byte blocks; ACK and NAK accept or reject; CAN aborts; EOT ends the
        /// file; SUB pads the last data block.
        /// </summary>
        private const byte C = 0x43,
            ACK = 0x06,
            NAK = 0x15,
            CAN = 0x18,
            SUB = 0x1a,
            EOT = 0x04,
            SOH = 0x01,
            STX = 0x02;

        /// <summary>
        /// Starting values for the CRC register; only Zeros is used below.
        /// </summary>
        private enum InitialCrcValue
        {
            Zeros = 0,
            NonZero1 = 0xffff,
            NonZero2 = 0x1D0F,
        }

        /// <summary>
        /// Table-driven CRC-16 with the polynomial 4129 (0x1021), processed most significant bit
        /// first.
        /// </summary>
        private class Crc16Ccitt
        {
            private const ushort poly = 4129;
            private ushort initialValue;

            /// <summary>
            /// Each step shifts the register left by one byte and XORs in the table entry for the
            /// old high byte combined with the next input byte; the ushort cast drops bits shifted
            /// past 16. An empty array returns the initial value.
            /// </summary>
            public ushort ComputeChecksum(byte[] bytes)
            {
                ushort crc = initialValue;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
                }
                return crc;
            }

            /// <summary>
            /// High byte first: the order in which the two CRC bytes are sent and compared.
            /// </summary>
            public byte[] ComputeChecksumBytes(byte[] bytes)
            {
                ushort crc = ComputeChecksum(bytes);
                return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
            }

            private ushort[] table = new ushort[256];

            /// <summary>
            /// Each table entry is the CRC remainder of one byte value placed in the high byte,
            /// found by eight shift-and-XOR steps.
            /// </summary>
            public Crc16Ccitt(InitialCrcValue initialValue)
            {
                this.initialValue = (ushort)initialValue;

                ushort temp, a;
                for (int i = 0; i < table.Length; ++i)
                {
                    temp = 0;
                    a = (ushort)(i << 8);
                    for (int j = 0; j < 8; ++j)
                    {
                        if (((temp ^ a) & 0x8000) != 0)
                        {
                            temp = (ushort)((temp << 1) ^ poly);
                        }
                        else
                        {
                            temp <<= 1;
                        }
                        a <<= 1;
                    }
                    table[i] = temp;
                }
            }
        }

        /// <summary>
        /// One zero-initialised instance serves both building outgoing blocks and checking incoming
        /// ones.
        /// </summary>
        private static readonly Crc16Ccitt crc16Ccitt = new Crc16Ccitt(InitialCrcValue.Zeros);

        /// <summary>
        /// Set from the header, by CreateFileMetaData when sending and by ProcessPackets when
        /// receiving. When receiving, it limits how much of the last block is written.
        /// </summary>
        public long fileSize;

        private long _filePosition;
        /// <summary>
        /// Bytes sent or written so far; every assignment, including the reset to zero, raises
        /// BytesTransfered.
        /// </summary>
        public long filePosition
        {

            get
            {
                return _filePosition;
            }
            set
            {
                _filePosition = value;
                if (BytesTransfered != null)
                {
                    BytesTransfered(this, EventArgs.Empty);
                }
            }

        }

        public bool IsCanceled { get { return cancel; } }

        public YModem(SerialPort mPort)
        {
            Port = mPort;
        }

        /// <summary>
        /// Both cancel methods set the same flag. The send loop checks it before each block and the
        /// receive loop before each read; each new transfer clears it.
        /// </summary>
        public void CancelOffload()
        {
            cancel = true;
        }

        public void CancelTransmit()
        {
            cancel = true;
        }

        private void WriteToLog(string txt)
        {
        }

        /// <summary>
        /// Maps a baud index to a rate: 0 through 7 give the listed rates from 9600 to 921600, and
        /// any other value falls back to 115200.
        /// </summary>
        private int BaudRateFromBaudNumber(int baudNumber)
        {
            switch (baudNumber)
            {
                case 0:
                    return 9600;
                case 1:
                    return 19200;
                case 2:
                    return 38400;
                case 3:
                    return 57600;
                case 4:
                    return 115200;
                case 5:
                    return 230400;
                case 6:
                    return 460800;
                case 7:
                    return 921600;
                default: 
                    return 115200;
            }
        }

        /// <summary>
        /// Sends one file and returns whether the receiver acknowledged the whole batch. The
        /// 10-second read timeout applies to every wait for a reply. On a false result, four CAN
        /// bytes tell the receiver to abort; on an exception, the timeout is restored before the
        /// exception is rethrown.
        /// </summary>
        public bool SendFile(string filepath)
        {
            cancel = false;
            int previousReadTimeout = Port.ReadTimeout;
            Port.ReadTimeout = 10000;

            bool success;
            try
            {
                success = TransmitYModemData(filepath);
                if (!success)
                {
                    Port.WriteByte(CAN);
                    Port.WriteByte(CAN);
                    Port.WriteByte(CAN);
                    Port.WriteByte(CAN);
                }
            }
            catch
            {
                Port.ReadTimeout = previousReadTimeout;
                throw;
            }

            Port.ReadTimeout = previousReadTimeout;

            return success;
        }

        private bool TransmitYModemData(string filepath)
        {
            // Block 0 is the header; data blocks count from 1, and the byte wraps to 0 after 255.
            byte packetNumber = 0x00;
            // Stale input is dropped so that the first byte read is the receiver's C.
            Port.DiscardInBuffer();
            
            if (!WaitForByte(C))
            {
                return false;
            }
            
            // Transmit Metadata
            byte[] initialPacketData = CreateFileMetaData(filepath);
            // The header uses 0x00 as padding and goes out as a 128-byte SOH block when the name
            // and size fit.
            byte[] initialPacket = CreatePacket(initialPacketData, initialPacketData.Length, packetNumber, 0x00);
            Port.Write(initialPacket, 0, initialPacket.Length);

            // The receiver must ACK the header and then send C again before data blocks start.
            if (!WaitForByte(ACK) || !WaitForByte(C))
            {
                return false;
            }

            // Start File Transfer
            using (FileStream fileReader = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                byte[] packet;
                byte[] bytes = new byte[1024];

                // Reads up to 1024 bytes per block. A 1500-byte file goes out as a full 1024-byte
                // block, then a block with 476 bytes and 548 SUB padding bytes.
                int bytesRead = fileReader.Read(bytes, 0, 1024);
                byte[] checkByte = new byte[1];
                filePosition = 0;
                while (bytesRead > 0)
                {
                    // Cancel is checked before each block is sent, so a block already written to
                    // the port is not cut short.
                    if (cancel)
                    {
                        return false;
                    }

                    packetNumber += 1;

                    packet = CreatePacket(bytes, bytesRead, packetNumber, SUB);
                    Port.Write(packet, 0, packet.Length);
                    //Get response
                    if (ReadData(checkByte, 1) == false)
                    {
                        return false;
                    } 

                    // On NAK the same block is resent up to four more times until ACK arrives, and
                    // any non-ACK reply during those resends counts as a retry. CAN ends the
                    // transfer; any other first reply is passed over and the next block follows.
                    if (checkByte[0] != ACK)
                    {
                        if (checkByte[0] == NAK)
                        {
                            // retransmission
                            int retries = 0;
                            while (checkByte[0] != ACK)
                            {
                                if (retries < 4)
                                {
                                    retries++;
                                }
                                else
                                {
                                    // cancel
                                    return false;
                                }
                                Port.Write(packet, 0, packet.Length);
                                if (ReadData(checkByte, 1) == false)
                                {
                                    return false;
                                }
                            }
                        }
                        else if (checkByte[0] == CAN)
                        {
                            return false;
                        }
                    }

                    // Progress advances only after the receiver has answered the block.
                    filePosition += bytesRead;

                    bytesRead = fileReader.Read(bytes, 0, 1024);
                }

                // EOT ends the file. One NAK is answered with a second EOT that must be ACKed; any
                // other reply fails.
                Port.WriteByte(EOT);
                if (ReadData(checkByte, 1) == false)
                {
                    return false;
                } 
                if (checkByte[0] == NAK)
                {
                    // resend
                    Port.WriteByte(EOT);
                    if (!WaitForByte(ACK))
                    {
                        return false;
                    }
                }
                else if (checkByte[0] != ACK)
                {
                    return false;
                }
                // The receiver then asks for the next header with C.
                if (!WaitForByte(C))
                {
                    return false;
                }
                // Send empty file name packet (end file transmissions)
                packet = CreatePacket(null, 0, 0, 0x00);
                Port.Write(packet, 0, packet.Length);
                if (!WaitForByte(ACK))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Header payload: the file name with spaces turned into underscores, one byte per
        /// character, then a 0x00 terminator and the size in decimal ASCII. For a 1500-byte file
        /// named "a b.txt", the payload is "a_b.txt", 0x00, "1500": 12 bytes, sent in a 128-byte
        /// block padded with zeros. Also sets fileSize.
        /// </summary>
        private byte[] CreateFileMetaData(string filepath)
        {
            List<byte> fileMeta = new List<byte>();
            string fileName = Path.GetFileName(filepath);
            fileName = fileName.Replace(' ', '_');
            for (int i = 0; i < fileName.Length; i++)
            {
                fileMeta.Add((byte)fileName[i]);
            }
            fileMeta.Add(0x00);
            FileInfo info = new FileInfo(filepath);
            fileSize = info.Length;

            string fileSizeText = fileSize.ToString();


            for (int i = 0; i < fileSizeText.Length; i++)
            {
                fileMeta.Add((byte)fileSizeText[i]);
            }

            return fileMeta.ToArray();
        }

        /// <summary>
        /// Reads one byte and succeeds only if it equals the expected one; a different byte is
        /// consumed and not put back.
        /// </summary>
        private bool WaitForByte(byte wbyte)
        {
            byte[] sd = new byte[1];
            if (ReadData(sd, 1) == false)
            {
                return false;
            }
            if (sd[0] != wbyte)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the start byte, the block number, its ones' complement, the data padded to 128 or
        /// 1024 bytes, and a two-byte CRC. A 1000-byte chunk becomes a 1029-byte STX packet with 24
        /// padding bytes; more than 1024 bytes throws.
        /// </summary>
        private byte[] CreatePacket(byte[] data, int dataLength, byte packetNumber, byte paddingByte)
        {
            int packetSize;
            byte startByte;
            if (dataLength <= 128)
            {
                startByte = SOH;
                packetSize = 128;
            }
            else if (dataLength <= 1024)
            {
                startByte = STX;
                packetSize = 1024;
            }
            else
            {
                throw new Exception("Data packet must be 1024 bytes or smaller");
            }

            byte[] packet = new byte[packetSize + 5];
            int i = 0;
            packet[i++] = startByte;
            packet[i++] = packetNumber;
            packet[i++] = (byte)~packetNumber;

            for (int j = 0; j < packetSize; j++)
            {
                if (j < dataLength)
                {
                    packet[i++] = data[j];
                }
                else
                {
                    packet[i++] = paddingByte;
                }
            }

            // The CRC covers only the padded data area, skipping the three leading header bytes.
            byte[] packetChunk = packet.Skip(3).Take(packetSize).ToArray();

            var crc = crc16Ccitt.ComputeChecksumBytes(packetChunk);

            packet[i++] = crc[0];
            packet[i++] = crc[1];

            return packet;
        }



        /// <summary>
        /// Receives one file when the sender is already waiting. Up to four times, it sends C and
        /// waits for a valid block 0, then hands the header to ProcessPackets with the current time
        /// as the file's creation time. A false from ProcessPackets ends the retries and, as after
        /// four failed attempts, four CAN bytes are sent.
        /// </summary>
        public bool ReceiveFile(string offloadDir)
        {
            // offDir is shared with ProcessPackets, which writes the file there.
            offDir = offloadDir;
            cancel = false;
            byte[] buffer;

            // The 3-second timeout covers each read of a block; the previous timeout is restored
            // on every return, and when a read or write throws.
            int previousReadTimeout = Port.ReadTimeout;
            Port.ReadTimeout = 3000;

            try
            {
                // Give time to buffer next block
                Thread.Sleep(300);
                // Drops stale bytes so that ReadPacket starts at a block boundary.
                Port.DiscardInBuffer();

                // --- Block 0 handshake: retry 4 times for C/CRC block 0 ---
                for (int i = 0; i < 4; i++)
                {
                    Port.WriteByte(C);

                    if (ReadPacket(out buffer, Port) == 1)
                    {
                        if (!ProcessPackets(buffer, DateTime.Now))
                        {
                            break;
                        }

                        // Success restores the timeout here because this return skips the restore
                        // at the end.
                        Port.ReadTimeout = previousReadTimeout;
                        return true;
                    }

                    WriteToLog("start retry number: " + i.ToString());
                    Thread.Sleep(500);
                    Port.DiscardInBuffer();
                }

                // --- If we reach here, handshake ultimately failed ---
                Thread.Sleep(1000);
                // Send cancel
                Port.WriteByte(CAN);
                Port.WriteByte(CAN);
                Port.WriteByte(CAN);
                Port.WriteByte(CAN);
            }
            catch
            {
                Port.ReadTimeout = previousReadTimeout;
                throw;
            }
            Port.ReadTimeout = previousReadTimeout;
            return false;
        }
        /// <summary>
        /// baudNumber goes into the YS command unchanged, while the port switches to its mapped
        /// rate. For example, 4 sends "YS 4 name" and listens at 115200; an unmapped 9 sends "YS 9
        /// name" and also listens at 115200.
        /// </summary>
        public bool GetFile(string fileName, string offloadDir, int baudNumber, DateTime? creationDate)
        {
            int baud = BaudRateFromBaudNumber(baudNumber);
            return TransferFileViaYS(fileName, offloadDir, baudNumber.ToString(), baud, creationDate);
        }

        /// <summary>
        /// Here the rate itself is both the YS argument and the port's new rate.
        /// </summary>
        public bool GetFileAtBaudRate(string fileName, string offloadDir, int baudRate, DateTime? creationDate)
        {
            return TransferFileViaYS(fileName, offloadDir, baudRate.ToString(), baudRate, creationDate);
        }

        /// <summary>
        /// Asks the instrument, by a text command, to send the named file, then receives it as
        /// ReceiveFile does but at the given baud rate, passing the caller's creation date through.
        /// </summary>
        private bool TransferFileViaYS(string fileName, string offloadDir, string ysArgument, int baudRate, DateTime? creationDate)
        {
            offDir = offloadDir;
            cancel = false;

            Port.DiscardInBuffer();
            // The command goes out at the port's current baud rate, before the switch below.
            Port.Write("YS " + ysArgument + " " + fileName + "\r");

            // Give time to buffer next block
            Thread.Sleep(300);
            Port.DiscardInBuffer();

            byte[] buffer;
            int retry;

            // The caller's baud rate and timeout are saved here and restored on both the success
            // and the failure path, and when a read or write throws.
            int oldBaud = Port.BaudRate;
            int oldTimeout = Port.ReadTimeout;

            // The rate switches only after the command has been sent and the input drained.
            Port.BaudRate = baudRate;
            Port.ReadTimeout = 3000;

            try
            {
                Thread.Sleep(150);
                Port.DiscardInBuffer();

                // --- Block 0 handshake: retry 4 times for C/CRC block 0 ---
                for (retry = 0; retry < 4; retry++)
                {
                    Port.WriteByte(C);

                    if (ReadPacket(out buffer, Port) == 1)
                    {
                        if (!ProcessPackets(buffer, creationDate))
                        {
                            break;
                        }

                        Port.BaudRate = oldBaud;
                        Port.ReadTimeout = oldTimeout;
                        return true; 
                    }

                    WriteToLog("start retry number: " + retry.ToString());
                    Thread.Sleep(500);
                    Port.DiscardInBuffer();
                }

                // --- If we reach here, handshake ultimately failed ---
                Thread.Sleep(1000);
                Port.WriteByte(CAN);
                Port.WriteByte(CAN);
                Port.WriteByte(CAN);
                Port.WriteByte(CAN);
            }
            catch
            {
                Port.BaudRate = oldBaud;
                Port.ReadTimeout = oldTimeout;
                throw;
            }

            Port.BaudRate = oldBaud;
            Port.ReadTimeout = oldTimeout;
            return false;
        }

        /// <summary>
        /// Parses block 0, then loops over data blocks until EOT, cancel or a failed read, writing
        /// each new block to the offload folder. Returns true only after EOT and the closing header
        /// block. On false or an exception, the partial file is closed and deleted.
        /// </summary>
        private bool ProcessPackets(byte[] buffer, DateTime? creationDate)
        {
            // Header layout: the name, 0x00, then the size digits, ended by a space or another
            // 0x00. For a block starting "log.bin", 0x00, "2048 ", nameEnd is 7, sizeEnd is 12 and
            // the size text is the 4 bytes "2048".
            int nameEnd = Array.IndexOf<byte>(buffer, 0x00);
            int sizeEnd = Array.IndexOf<byte>(buffer, 0x20);
            // When no space is found (-1) or the first one is at index 0, the search falls back to
            // the 0x00 after the size.
            if (sizeEnd < 1)
            {
                sizeEnd = Array.IndexOf<byte>(buffer, 0x00, nameEnd + 1);
            }
            byte[] file_size = new byte[sizeEnd - nameEnd - 1];
            Array.Copy(buffer, nameEnd + 1, file_size, 0, sizeEnd - nameEnd - 1);
            fileSize = long.Parse(Encoding.ASCII.GetString(file_size));
            filePosition = 0;

            //set offload
            byte[] fileName = new byte[nameEnd];
            Array.Copy(buffer, 0, fileName, 0, nameEnd);
            string file = Encoding.ASCII.GetString(fileName);
            // Path.GetFileName keeps only the last component of the received name.
            file = Path.GetFileName(file);
            // FileMode.Create replaces any existing file of that name.
            FileStream fileWriter = new FileStream(Path.Combine(offDir, file), FileMode.Create);
            // Block 0 was the header, so the first data block is numbered 1.
            byte lastBlockNumber = 0;

            try
            {
                // Send ACK and C to continue file transfer
                Port.WriteByte(ACK);
                Port.WriteByte(C);

                // Process next block
                while (!cancel)
                {
                    // cancel, set below on failure or by CancelOffload, is tested before each
                    // read; once it is set, the loop ends and the partial file is deleted.
                    int p = ReadPacket(out buffer, Port);

                    //retry packet 3 times on failure
                    for (int i = 0; i < 3 && p == 0; ++i)
                    {
                        WriteToLog("retry number: " + i.ToString());
                        Thread.Sleep(300);
                        Port.DiscardInBuffer();
                        //Send NAK
                        Port.WriteByte(NAK);
                        p = ReadPacket(out buffer, Port);
                    }

                    switch (p)
                    {
                        // A block still unread after three NAKs sets cancel, which ends the
                        // transfer with false.
                        case 0:
                            cancel = true;
                            break;
                        case 1:
                            // A block sent again because its ACK was lost is ACKed, not written again.
                            if (blockNumber == lastBlockNumber)
                            {
                                Port.WriteByte(ACK);
                                break;
                            }
                            lastBlockNumber = blockNumber;
                            //write data
                            int bytesToWrite;
                            // Writes no more than the header size leaves, which trims the padding.
                            // With fileSize 1500, the first 1024-byte block is written whole and
                            // the second only up to 476 bytes.
                            if (fileSize - filePosition > buffer.Length)
                            {
                                bytesToWrite = buffer.Length;
                            }
                            else
                            {
                                bytesToWrite = (int)(fileSize - filePosition);
                            }
                            fileWriter.Write(buffer, 0, bytesToWrite);
                            filePosition += bytesToWrite;
                            Port.WriteByte(ACK);
                            break;
                        case 2:
                            // First get end of transmission (EOT)
                            //Send ACK, C
                            fileWriter.Close();
                            Port.WriteByte(ACK);
                            Port.WriteByte(C);
                            // Second get blank file packet
                            p = ReadPacket(out buffer, Port);
                        
                            // Retry if incomplete
                            for (int i = 0; i < 3 && p == 0; ++i)
                            {
                                WriteToLog("retry final packet: " + i.ToString());
                                Thread.Sleep(300);
                                Port.DiscardInBuffer();
                                //Send NAK
                                Port.WriteByte(NAK);
                                p = ReadPacket(out buffer, Port);
                            }
                            //Send ACK
                            Port.WriteByte(ACK);
                            Port.WriteByte(ACK);
                            // Both ACKs go out whether or not the closing header was read;
                            // leftover input is then drained.
                            Thread.Sleep(300);
                            Port.DiscardInBuffer();

                            // ReceiveFile passes the current time; the YS path passes the caller's
                            // date, which may be null, leaving the creation time the file system
                            // gave.
                            if (creationDate.HasValue)
                            {
                                File.SetCreationTime(Path.Combine(offDir, file), creationDate.Value);
                            }

                            return true;
                        // No match handler
                        default:
                            cancel = true;
                            break;
                    }
                }
            }
            catch
            {
                // A read or write that throws leaves no partial file behind.
                fileWriter.Close();
                File.Delete(Path.Combine(offDir, file));
                throw;
            }

            // Delete the incomplete file
            fileWriter.Close();
            File.Delete(Path.Combine(offDir, file));
            return false;
        }

        /// <summary>
        /// The block number is kept in blockNumber; its complement is not checked.
        /// </summary>
        private int ReadPacket(out byte[] packetData, SerialPort Port)
        {

            // Returns 1 for a block whose CRC matches, 2 for EOT, and 0 for a timeout, short
            // block, bad CRC or unknown first byte. packetData holds 128 or 1024 data bytes.
            // blockNumber is set as soon as the number is read, even if the block fails
            // afterwards.
            int results = 0;
            packetData = new byte[0];
            byte[] firstByteArr = new byte[1];
            bool succeeded = ReadData(firstByteArr, 1);
            if (!succeeded)
            {
                WriteToLog("No First Byte");
                return 0;
            }
            int firstByte = firstByteArr[0];

            // rv is reused, first for the block number and its complement, then for the two CRC
            // bytes.
            byte[] rv = new byte[2];
            switch (firstByte)
            {
                case SOH:
                    if (!ReadData(rv, 2))
                    {
                        WriteToLog("No Block Number");
                        return 0;
                    }
                    blockNumber = rv[0];

                    Array.Resize<byte>(ref packetData, 128);
                    succeeded = ReadData(packetData, 128);
                    if (!succeeded)
                    {
                        WriteToLog("Incorrect 128 Packet Size");
                        return 0;
                    }

                    break;

                case STX:
                    if (!ReadData(rv, 2))
                    {
                        WriteToLog("No Block Number");
                        return 0;
                    }
                    blockNumber = rv[0];

                    Array.Resize<byte>(ref packetData, 1024);
                    succeeded = ReadData(packetData, 1024);

                    if (!succeeded)
                    {
                        WriteToLog("Incorrect 1024 packet size");
                        return 0;
                    }
                    break;

                //End of block
                case EOT:
                    results = 2;
                    return results;

                // After an unknown first byte, up to ten more bytes are read with the result
                // ignored, and 0 is returned.
                default:
                    WriteToLog("Unknown First Byte");
                    Array.Resize<byte>(ref packetData, 10);
                    ReadData(packetData, 10);
                    return results;

            }
            
            succeeded = ReadData(rv, 2);
            if (!succeeded)
            {
                WriteToLog("No Checksum");
                return 0;
            }


            // The CRC is computed over the data only and compared high byte first, matching
            // CreatePacket.
            byte[] checksumBytes = crc16Ccitt.ComputeChecksumBytes(packetData);
            if (rv.SequenceEqual(checksumBytes))
            {
                results = 1;
            }
            else
            {
                WriteToLog("Bad Checksum");
            }

            return results;
        }

        /// <summary>
        /// Fills responseBytes from the start until bytesExpected bytes have arrived, reading as
        /// many times as needed. A read that times out or otherwise throws makes it return false; a
        /// count of 0 returns true without reading.
        /// </summary>
        private bool ReadData(byte[] responseBytes, int bytesExpected)
        {
            int offset = 0;
            try
            {
                int bytesRead;
                while ((bytesExpected > 0) && ((bytesRead = Port.Read(responseBytes, offset, bytesExpected)) > 0))
                {
                    offset += bytesRead;
                    bytesExpected -= bytesRead;
                }
                return bytesExpected == 0;
            }
            catch (Exception e)
            {
                WriteToLog("Read Data Exception: " + e.ToString());
                WriteToLog(bytesExpected.ToString());
                return false;
            }
        }
    }
}
