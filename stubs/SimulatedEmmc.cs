// Stand-in for the programmer site with one eMMC 4.5 chip in its socket: a plain model of the chip
// (CID, 512-byte eCSD, sparse block storage per partition) that answers the bus commands the
// operations send, plus the site's image buffer per region and its CRC register. Its state can be
// saved to a file so that a chip programmed in one run can be verified or read in the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using eMMC;

namespace SdPhy
{
    public class SimulatedEmmc : ISdApi
    {
        private const int BlockSize = 512;
        private const uint SwitchErrorBit = 0x80;
        private const uint AddressOutOfRangeBit = 0x80000000;
        private static readonly int[] Writable = { 33, 34, 52, 53, 155, 156, 162, 163, 167, 169, 171, 173, 175, 177, 178, 179, 183, 185, 187 };

        private enum State { Idle, Ready, Ident, Stby, Tran, Data }
        private enum Transfer { None, Ecsd, Read, Write }

        private readonly Dictionary<int, byte[]> _siteImages = new Dictionary<int, byte[]>();
        private bool _powered;
        private State _state;
        private uint _rca;
        private uint _statusErrors;
        private Transfer _transfer;
        private long _block;
        private long _eraseStart, _eraseEnd;
        private uint _crc;
        private DutCrcMode _crcMode;
        private SdApiResponse _verifyResult;

        /// <summary>An unused chip of the algo's part: CID from ChipId, eCSD from its sizes.</summary>
        public SimulatedEmmc(EmmcAlgo part)
        {
            Array.Copy(part.ChipId, Cid, part.ChipId.Length);
            Ecsd[157] = (byte)part.EnhanceUserAreaMaxSize;
            Ecsd[158] = (byte)(part.EnhanceUserAreaMaxSize >> 8);
            Ecsd[159] = (byte)(part.EnhanceUserAreaMaxSize >> 16);
            Ecsd[160] = 0x07;
            Ecsd[168] = 0x01;
            Ecsd[192] = 0x06;
            Ecsd[196] = 0x57;
            BitConverter.GetBytes(part.NumUserPages).CopyTo(Ecsd, 212);
            Ecsd[221] = (byte)part.HighCapWriteProtGroupeSize;
            Ecsd[224] = (byte)part.HighCapEraseUnitSize;
            Ecsd[226] = (byte)(part.NumBoot1Pages / 256);
            BitConverter.GetBytes(1024).CopyTo(Ecsd, 249);
        }

        [JsonConstructor]
        private SimulatedEmmc() { }

        public byte[] Cid { get; set; } = new byte[16];
        public byte[] Ecsd { get; set; } = new byte[512];
        /// <summary>Written blocks per partition (PARTITION_ACCESS value); others read as erased (0x00).</summary>
        public Dictionary<int, Dictionary<long, byte[]>> Blocks { get; set; } = new Dictionary<int, Dictionary<long, byte[]>>();
        /// <summary>Whether the partition layout was completed when power last came up.</summary>
        public bool LayoutApplied { get; set; }

        public static SimulatedEmmc Load(string path) =>
            JsonSerializer.Deserialize<SimulatedEmmc>(File.ReadAllText(path))
            ?? throw new InvalidDataException(path);

        public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));

        /// <summary>The host streams a region's image into the site's buffer before verifying it.</summary>
        public void LoadSiteImage(int partitionAccess, byte[] image) => _siteImages[partitionAccess] = image;

        /// <summary>The bytes the chip holds, as its flash would show them.</summary>
        public byte[] Stored(int partitionAccess, long block, int count)
        {
            var data = new byte[count * BlockSize];
            for (int i = 0; i < count; i++)
                if (Blocks.TryGetValue(partitionAccess, out var part) && part.TryGetValue(block + i, out var b))
                    b.CopyTo(data, i * BlockSize);
            return data;
        }

        /// <summary>Size in blocks of a partition; 0 where the chip has none.</summary>
        public long PartitionBlocks(int partitionAccess)
        {
            switch (partitionAccess)
            {
                case 0: return BitConverter.ToUInt32(Ecsd, 212);
                case 1: case 2: return Ecsd[226] * 256L;
                case 3: return Ecsd[168] * 256L;
                default:
                    if (!LayoutApplied)
                        return 0;
                    int gpp = 143 + (partitionAccess - 4) * 3;
                    return (Ecsd[gpp] | Ecsd[gpp + 1] << 8 | Ecsd[gpp + 2] << 16) * (long)Ecsd[221] * Ecsd[224] * 1024;
            }
        }

        public void PowerUp(SdVoltage ioVoltage)
        {
            _powered = true;
            _state = State.Idle;
            _transfer = Transfer.None;
            // Bytes that power-up resets: PARTITION_ACCESS, ERASE_GROUP_DEF, BUS_WIDTH, HS_TIMING,
            // POWER_OFF_NOTIFICATION, CACHE_CTRL.
            Ecsd[179] &= 0xF8;
            Ecsd[175] = Ecsd[183] = Ecsd[185] = Ecsd[34] = Ecsd[33] = 0;
            // A partition layout takes effect only once completed; an uncompleted one is lost.
            LayoutApplied = (Ecsd[155] & 1) != 0;
            if (!LayoutApplied)
                foreach (int i in PartitionFields())
                    Ecsd[i] = 0;
        }

        public void PowerDown()
        {
            _powered = false;
            _transfer = Transfer.None;
        }

        private static IEnumerable<int> PartitionFields() => new[] { 52, 53 }.Concat(Enumerable.Range(136, 21));

        public SdResponse SendCommand(EmmcCommand cmd, SdResponseType responseType, bool checkCrc = false) =>
            SendCommand(cmd, 0u, responseType, checkCrc);

        public SdResponse SendCommand(EmmcCommand cmd, uint argument, SdResponseType responseType = SdResponseType.R1, bool checkCrc = false)
        {
            if (!_powered)
                return new SdResponse(0);
            switch (cmd)
            {
                case EmmcCommand.Cmd0GoIdleState:
                    _state = State.Idle;
                    _transfer = Transfer.None;
                    return new SdResponse(0);
                case EmmcCommand.Cmd1SendOpCond:
                    _state = State.Ready;
                    return new SdResponse(0xC0FF8080);
                case EmmcCommand.Cmd2AllSendCid:
                    if (_state != State.Ready)
                        return new SdResponse(0);
                    _state = State.Ident;
                    return new SdResponse(Cid.Reverse().ToArray());
                case EmmcCommand.Cmd3SetRelativeAddr:
                    _rca = argument >> 16;
                    _state = State.Stby;
                    break;
                case EmmcCommand.Cmd7SelectCard:
                    _state = argument >> 16 == _rca ? State.Tran : State.Stby;
                    break;
                case EmmcCommand.Cmd13SendStatus:
                    if (argument >> 16 != _rca)
                        return new SdResponse(0);
                    var status = Status();
                    _statusErrors = 0;
                    return status;
                case EmmcCommand.Cmd8SendExtCsd:
                    return Start(Transfer.Ecsd, 0);
                case EmmcCommand.ReadMultiBlock:
                    return Start(Transfer.Read, argument);
                case EmmcCommand.WriteMultiBlock:
                    return Start(Transfer.Write, argument);
                case EmmcCommand.Cmd12StopTrans:
                    if (_state == State.Data)
                        _state = State.Tran;
                    _transfer = Transfer.None;
                    break;
                case EmmcCommand.Cmd6SwitchFunc:
                    if (_state == State.Tran && !Switch(argument))
                        _statusErrors |= SwitchErrorBit;
                    break;
                case EmmcCommand.Cmd35EraseGroupStart:
                    _eraseStart = argument;
                    break;
                case EmmcCommand.Cmd36EraseGroupEnd:
                    _eraseEnd = argument;
                    break;
                // The argument of CMD38 is ignored here, so every erase clears exactly the blocks
                // from the CMD35 address to the CMD36 address. A real eMMC chooses erase, trim or
                // discard from that argument, and a plain erase covers whole erase groups.
                case EmmcCommand.Cmd38Erase:
                    if (_eraseEnd >= PartitionBlocks(Partition) || _eraseStart > _eraseEnd)
                        _statusErrors |= AddressOutOfRangeBit;
                    else if (Blocks.TryGetValue(Partition, out var part))
                        foreach (long b in part.Keys.Where(b => b >= _eraseStart && b <= _eraseEnd).ToList())
                            part.Remove(b);
                    break;
            }
            return Status();
        }

        private int Partition => Ecsd[179] & 7;

        private SdResponse Status() => new SdResponse(_statusErrors | (uint)_state << 9 | 0x100);

        private SdResponse Start(Transfer transfer, uint block)
        {
            if (_state != State.Tran)
                return Status();
            _transfer = transfer;
            _block = block;
            _state = State.Data;
            return Status();
        }

        /// <summary>CMD6 SWITCH: access mode in bits 25-24, eCSD index 23-16, value 15-8. False when refused.</summary>
        private bool Switch(uint arg)
        {
            int access = (int)(arg >> 24) & 3, index = (int)(arg >> 16) & 0xFF;
            byte value = (byte)(arg >> 8), old = Ecsd[index];
            byte next = access switch { 1 => (byte)(old | value), 2 => (byte)(old & ~value), 3 => value, _ => old };
            bool partitionField = PartitionFields().Contains(index);
            if (access == 0)
                return true;
            if (!Writable.Contains(index) && !partitionField && !(index == 220 && Cid[0] == 0x11))
                return false;
            if ((partitionField || index == 155) && ((Ecsd[155] & 1) != 0 || (Ecsd[160] & 1) == 0))
                return false;
            if (index == 156 && next != 0 && (Ecsd[160] & 2) == 0)
                return false;
            if ((index == 52 || index == 53) && next != 0 && (Ecsd[160] & 4) == 0)
                return false;
            if (index == 33 && BitConverter.ToUInt32(Ecsd, 249) == 0)
                return false;
            if (index == 179 && (next & 7) != 0 && PartitionBlocks(next & 7) == 0)
                return false;
            Ecsd[index] = next;
            return true;
        }

        public bool WaitForCardNotBusy(int timeoutMs) => !_powered;

        public SdApiResponse ReadDataEcsd(int blockCount, int blockSize, byte[] buffer, int timeoutMs)
        {
            if (_transfer != Transfer.Ecsd)
                return new SdApiResponse(true, "no CMD8 data pending", Status().ResponseData[0]);
            Ecsd.CopyTo(buffer, 0);
            _transfer = Transfer.None;
            _state = State.Tran;
            return new SdApiResponse(false, "ok");
        }

        public SdApiResponse ReadData(int blockCount, int blockSize, byte[] buffer, int BusyTimeout)
        {
            if (!NextBlocks(Transfer.Read, blockCount, out var error))
                return error;
            Stored(Partition, _block, blockCount).CopyTo(buffer, 0);
            _block += blockCount;
            return new SdApiResponse(false, "ok");
        }

        public SdApiResponse WriteData(int blockCount, int blockSize, byte[] buffer, int BusyTimeout)
        {
            if (!NextBlocks(Transfer.Write, blockCount, out var error))
                return error;
            if (!Blocks.TryGetValue(Partition, out var part))
                Blocks[Partition] = part = new Dictionary<long, byte[]>();
            for (int i = 0; i < blockCount; i++, _block++)
            {
                var block = buffer.Skip(i * BlockSize).Take(BlockSize).ToArray();
                if (block.Any(b => b != 0))
                    part[_block] = block;
                else
                    part.Remove(_block);
            }
            return new SdApiResponse(false, "ok");
        }

        private bool NextBlocks(Transfer transfer, int blockCount, out SdApiResponse error)
        {
            error = null;
            if (_transfer != transfer)
                error = new SdApiResponse(true, $"no {transfer} transfer open");
            else if (_block + blockCount > PartitionBlocks(Partition))
            {
                _statusErrors |= AddressOutOfRangeBit;
                error = new SdApiResponse(true, $"block 0x{_block + blockCount - 1:X} is out of partition {Partition}");
            }
            return error == null;
        }

        public SdApiResponse BeginVerifyData(int blockCount, int blockSize, long sliceSize, long sliceOffset)
        {
            if (!NextBlocks(Transfer.Read, blockCount, out var error))
                return error;
            var data = Stored(Partition, _block, blockCount);
            _block += blockCount;
            _crc = Crc32.Update(_crc, data);
            _verifyResult = new SdApiResponse(false, "ok");
            if (_crcMode == DutCrcMode.Constant)
            {
                _siteImages.TryGetValue(Partition, out var image);
                long start = sliceOffset * blockSize;
                for (int i = 0; i < data.Length; i++)
                {
                    long at = start + i;
                    byte expected = image != null && at < image.Length ? image[at] : (byte)0;
                    if (data[i] != expected)
                    {
                        _verifyResult = new SdApiResponse(true, $"verify mismatch at byte 0x{at:X}: expected 0x{expected:X2}, chip 0x{data[i]:X2}");
                        break;
                    }
                }
            }
            return new SdApiResponse(false, "verify started");
        }

        public SdApiResponse EndVerifyData(int timeoutMs, int reserved) =>
            _verifyResult ?? new SdApiResponse(true, "no verify started");

        public void SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            _crc = value;
            _crcMode = mode;
        }

        public uint GetCrcResultRegisterValue() => _crc;

        /// <summary>The site's debug outputs are wired to nothing here.</summary>
        public void SetDebugPin(string pin, bool level) { }
    }

    public static class Crc32
    {
        /// <summary>CRC-32 (IEEE) continued from a previous value.</summary>
        public static uint Update(uint crc, byte[] data)
        {
            crc = ~crc;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }
    }
}
