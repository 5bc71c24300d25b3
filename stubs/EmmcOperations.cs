// Stand-in for the eMMC library's operations that the algos create: power, card init, ID check,
// erase, the eCSD byte settings, image-size check, CRC, power-down notification, final eCSD read
// and the write/read/verify operations of each region. Each does its work on the chip through
// ISdApi, with CMD6 switches checked by CMD13 as the project's own partition class does.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoSdCardBasic;
using SdPhy;
using ViperExceptions;

namespace eMMC
{
    /// <summary>Common part of the library's device steps.</summary>
    public abstract class EmmcOperation : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        protected readonly ISdApi _api;
        protected readonly EmmcParameters _parms;
        protected readonly EmmcEcsdAndCo _ecsd;

        protected EmmcOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd)
        {
            _api = api;
            _parms = parms;
            _ecsd = ecsd;
        }

        /// <summary>An optional step runs only when enabled; the others always run.</summary>
        public virtual bool Optional => false;
        public bool Enabled { get; set; }
        public abstract string Name { get; }
        public virtual bool ModifiesDevice => true;
        public bool RunSerial => false;
        public abstract void Run();
        public virtual bool Validate(Collection<DriverValidationError> errors) => false;
        public virtual bool Test(Collection<DriverValidationError> errors) => false;
        public byte[] GetData(byte[] dat) => null;
        public byte[] PutData(byte[] dat) => null;
        public string Get(string msg) => null;
        public string Put(string cmd) => null;

        protected ViperException Error(ErrorCodes code, string what) =>
            new ViperException(code, $"DUT{_parms.DutId}: {Name} - {what}");

        /// <summary>CMD6 with the given argument, busy wait, then SWITCH_ERROR from CMD13.</summary>
        protected void Switch(uint arg)
        {
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                throw Error(ErrorCodes.CommandTimeout, $"CMD6 0x{arg:X8} - Time out error.");
            var status = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            if ((status.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                throw Error(ErrorCodes.SwitchError, $"CMD6 0x{arg:X8} - Switch error.");
        }

        /// <summary>Writes one eCSD byte (CMD6 access 0x03).</summary>
        protected void WriteEcsdByte(int index, byte value) => Switch((uint)(0x03000000 | index << 16 | value << 8));

        /// <summary>CMD8 and the 512-byte eCSD block into the buffer.</summary>
        protected void ReadEcsd(byte[] buffer)
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.R1);
            var resp = _api.ReadDataEcsd(1, EmmcDriver.EXT_CSD_BLOCK_SIZE, buffer, _parms.BusyTimeoutMs);
            if (resp.Fail)
                throw Error(ErrorCodes.CommandFailed, "CMD8 - Read eCSD - " + resp.ResponseString);
        }

        /// <summary>Size in pages of a partition, by its PARTITION_ACCESS value, from an eCSD image.</summary>
        protected static long PartitionPages(byte[] ecsd, int partitionAccess)
        {
            if (partitionAccess == 0)
                return BitConverter.ToUInt32(ecsd, 212);
            if (partitionAccess <= 2)
                return ecsd[226] * 256L;
            int gpp = 143 + (partitionAccess - 4) * 3;
            return (ecsd[gpp] | ecsd[gpp + 1] << 8 | ecsd[gpp + 2] << 16) * (long)ecsd[221] * ecsd[224] * 1024;
        }

        /// <summary>CRC32 the chip's CRC register computes over pages read from an address on.</summary>
        protected uint ChipCrc(uint address, long firstSlice, int slices)
        {
            _api.SetCrcLoadValue(0, DutCrcMode.Clock);
            _api.SendCommand(EmmcCommand.ReadMultiBlock, address);
            var resp = _api.BeginVerifyData(slices, _parms.PageSize, _parms.PageSize, firstSlice);
            if (!resp.Fail)
                resp = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b);
            uint crc = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.Constant);
            if (resp.Fail)
                throw Error(ErrorCodes.CommandFailed, resp.ResponseString);
            return crc;
        }

        /// <summary>Selects the partition data commands go to: eCSD[179] bits 2-0.</summary>
        protected void SelectPartition(int partitionAccess)
        {
            Switch(0x02B30700);
            if (partitionAccess != 0)
                Switch((uint)(0x01B30000 | partitionAccess << 8));
        }
    }

    public class EmmcPowerUpOperation : EmmcOperation
    {
        public EmmcPowerUpOperation(ISdApi api, EmmcParameters parms) : base(api, parms, null) { }
        public override string Name => "Power up";
        public override void Run() => _api.PowerUp(_parms.IoVoltage);
    }

    public class EmmcPowerDownOperation : EmmcOperation
    {
        public EmmcPowerDownOperation(ISdApi api, EmmcParameters parms) : base(api, parms, null) { }
        public override string Name => "Power down";
        public override void Run() => _api.PowerDown();
    }

    /// <summary>CMD0, CMD1 until ready, CMD2 (CID), CMD3, CMD7, then CMD8 into EcsdData.</summary>
    public class EmmcInitCardOperation : EmmcOperation
    {
        public EmmcInitCardOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override string Name => "Init card";
        public override bool ModifiesDevice => false;

        public override void Run()
        {
            _api.SendCommand(EmmcCommand.Cmd0GoIdleState, 0, SdResponseType.None);
            var deadline = DateTime.UtcNow.AddMilliseconds(_parms.InitTimeoutMs);
            // OCR with sector addressing; bit 31 of the answer is set once power-up has finished.
            while ((_api.SendCommand(EmmcCommand.Cmd1SendOpCond, 0x40FF8080).ResponseData[3] & 0x80) == 0)
            {
                if (DateTime.UtcNow > deadline)
                    throw Error(ErrorCodes.CommandTimeout, "CMD1 - card not ready.");
            }
            var cid = _api.SendCommand(EmmcCommand.Cmd2AllSendCid, 0u).ResponseData;
            for (int i = 0; i < 16; i++)
                _ecsd.Cid[i] = cid[15 - i];
            _api.SendCommand(EmmcCommand.Cmd3SetRelativeAddr, _parms.Rca);
            _api.SendCommand(EmmcCommand.Cmd7SelectCard, _parms.Rca, SdResponseType.R1b);
            ReadEcsd(_ecsd.EcsdData);
        }
    }

    /// <summary>Refuses a chip whose CID does not start with the part's ChipId.</summary>
    public class EmmcIdCheckOperation : EmmcOperation
    {
        public EmmcIdCheckOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override string Name => "ID check";
        public override bool ModifiesDevice => false;

        public override void Run()
        {
            if (!_ecsd.Cid.Take(_parms.ChipId.Length).SequenceEqual(_parms.ChipId))
                throw Error(ErrorCodes.DeviceIdMismatch, $"CID {Convert.ToHexString(_ecsd.Cid)} is not the expected {Convert.ToHexString(_parms.ChipId)}.");
        }
    }

    /// <summary>
    /// Erases the user area (the "MultiPart" methods: every partition) with CMD35/36/38; the
    /// method picks the CMD38 argument. Optional: enabled for re-programming.
    /// </summary>
    public class EmmcEraseOperationFull : EmmcOperation
    {
        private readonly EmmcEraseMethod _method;

        public EmmcEraseOperationFull(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd, EmmcEraseMethod method)
            : base(api, parms, ecsd)
        {
            _method = method;
        }

        public override bool Optional => true;
        public override string Name => "Erase " + _method;

        public override void Run()
        {
            uint arg = _method switch
            {
                EmmcEraseMethod.EraseWithSecureTrim => 0x80000001,
                EmmcEraseMethod.TRIM or EmmcEraseMethod.EraseWithTrimEnableAndPurge => 0x00000001,
                _ => 0x00000000,
            };
            bool allPartitions = _method.ToString().Contains("MultiPart");
            foreach (int partition in allPartitions ? new[] { 0, 1, 2, 4, 5, 6, 7 } : new[] { 0 })
            {
                long pages = PartitionPages(_ecsd.EcsdData, partition);
                if (pages == 0)
                    continue;
                SelectPartition(partition);
                _api.SendCommand(EmmcCommand.Cmd35EraseGroupStart, 0u);
                _api.SendCommand(EmmcCommand.Cmd36EraseGroupEnd, (uint)(pages - 1));
                _api.SendCommand(EmmcCommand.Cmd38Erase, arg, SdResponseType.R1b);
                if (_api.WaitForCardNotBusy(_parms.EraseTimeoutMs))
                    throw Error(ErrorCodes.CommandTimeout, "CMD38 - Time out error.");
            }
            SelectPartition(0);
        }
    }

    /// <summary>
    /// One or more eCSD bytes set by the job, each under a mask. Program writes what differs and
    /// reads back, Verify compares, Load (QC) reads the chip into the setting; Ignore and _Default
    /// do nothing.
    /// </summary>
    public abstract class EmmcEcsdSetting : EmmcOperation
    {
        private readonly int[] _indexes;
        private readonly byte[] _masks;
        protected readonly byte[] Values;

        protected EmmcEcsdSetting(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd, int[] indexes, byte[] masks)
            : base(api, parms, ecsd)
        {
            _indexes = indexes;
            _masks = masks;
            Values = new byte[indexes.Length];
        }

        public override bool Optional => true;

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            bool error = false;
            for (int i = 0; i < _indexes.Length; i++)
            {
                if ((Values[i] & ~_masks[i]) != 0)
                {
                    errors.Add(new DriverValidationError(_indexes[i], $"{Name}: eCSD[{_indexes[i]}] value 0x{Values[i]:X2} sets bits outside 0x{_masks[i]:X2}"));
                    error = true;
                }
            }
            return error;
        }

        public override void Run()
        {
            switch (_parms.JobType)
            {
                case EcsdJobOperation.Program:
                    for (int i = 0; i < _indexes.Length; i++)
                    {
                        byte current = _ecsd.EcsdData[_indexes[i]];
                        if ((current & _masks[i]) != Values[i])
                            WriteEcsdByte(_indexes[i], (byte)(current & ~_masks[i] | Values[i]));
                    }
                    ReadEcsd(_ecsd.EcsdData);
                    Compare();
                    break;
                case EcsdJobOperation.Verify:
                    Compare();
                    break;
                case EcsdJobOperation.Load:
                    if (_parms.LoadType == LoadOperationFlag.QC)
                    {
                        for (int i = 0; i < _indexes.Length; i++)
                            Values[i] = (byte)(_ecsd.EcsdData[_indexes[i]] & _masks[i]);
                        Enabled = true;
                    }
                    break;
            }
        }

        private void Compare()
        {
            for (int i = 0; i < _indexes.Length; i++)
            {
                int read = _ecsd.EcsdData[_indexes[i]] & _masks[i];
                if (read != Values[i])
                    throw Error(ErrorCodes.VerifyError, $"eCSD[{_indexes[i]}] does not match - Expected: 0x{Values[i]:X2} - from device: 0x{read:X2}");
            }
        }
    }

    /// <summary>eCSD[162] RST_n_FUNCTION.</summary>
    public class EmmcEcsd162ResetPinConfig : EmmcEcsdSetting
    {
        public EmmcEcsd162ResetPinConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd)
            : base(api, parms, ecsd, new[] { 162 }, new byte[] { 0x03 }) { }
        public override string Name => "eCSD[162] - Reset pin configuration";
        public byte RstFunction { get => Values[0]; set => Values[0] = value; }
    }

    /// <summary>eCSD[163] BKOPS_EN.</summary>
    public class EmmcEcsd163BkopsEnable : EmmcEcsdSetting
    {
        public EmmcEcsd163BkopsEnable(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd)
            : base(api, parms, ecsd, new[] { 163 }, new byte[] { 0x01 }) { }
        public override string Name => "eCSD[163] - Background operations enable";
        public byte BkopsEnable { get => Values[0]; set => Values[0] = value; }
    }

    /// <summary>eCSD[167] WR_REL_SET; the job's default comes from Parameters.</summary>
    public class EmmcEcsd167WriteRelSetting : EmmcEcsdSetting
    {
        public EmmcEcsd167WriteRelSetting(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd)
            : base(api, parms, ecsd, new[] { 167 }, new byte[] { 0x1F })
        {
            Values[0] = parms.WriteReliabilitySettingDefaultValue;
        }
        public override string Name => "eCSD[167] - Write reliability setting";
        public byte WriteReliabilitySetting { get => Values[0]; set => Values[0] = value; }
    }

    /// <summary>eCSD[169] FW_CONFIG.</summary>
    public class EmmcEcsd169FwConfig : EmmcEcsdSetting
    {
        public EmmcEcsd169FwConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd)
            : base(api, parms, ecsd, new[] { 169 }, new byte[] { 0x01 }) { }
        public override string Name => "eCSD[169] - FW configuration";
        public byte FwConfig { get => Values[0]; set => Values[0] = value; }
    }

    /// <summary>eCSD[177] BOOT_BUS_CONDITIONS, [178] BOOT_CONFIG_PROT, [179] boot bits 6-3 of PARTITION_CONFIG.</summary>
    public class EmmcEcsd177_178_179BootConfig : EmmcEcsdSetting
    {
        public EmmcEcsd177_178_179BootConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd)
            : base(api, parms, ecsd, new[] { 177, 178, 179 }, new byte[] { 0x1F, 0x11, 0x78 }) { }
        public override string Name => "eCSD[177], eCSD[178], eCSD[179] - Boot configuration";
        public byte BootBusConditions { get => Values[0]; set => Values[0] = value; }
        public byte BootConfigProtection { get => Values[1]; set => Values[1] = value; }
        public byte BootPartitionConfig { get => Values[2]; set => Values[2] = value; }
    }

    /// <summary>Program: eCSD[34] POWER_OFF_NOTIFICATION set to POWERED_ON (0x01).</summary>
    public class EmmcPowerDownNotificationSetup : EmmcOperation
    {
        public EmmcPowerDownNotificationSetup(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override bool Optional => true;
        public override string Name => "eCSD[34] - Power down notification setup";

        public override void Run()
        {
            if (_parms.JobType == EcsdJobOperation.Program)
                WriteEcsdByte(34, 0x01);
        }
    }

    /// <summary>Before power down: POWER_OFF_SHORT (0x02) to eCSD[34] when the chip was told it is powered on.</summary>
    public class EmmcPowerDownNotification : EmmcOperation
    {
        public EmmcPowerDownNotification(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override string Name => "Power down notification";

        public override void Run()
        {
            ReadEcsd(_ecsd.EcsdTempData);
            if (_ecsd.EcsdTempData[34] == 0x01)
                WriteEcsdByte(34, 0x02);
        }
    }

    /// <summary>Every region's image must fit the partition the chip now has.</summary>
    public class EmmcCheckImagesSizes : EmmcOperation
    {
        public EmmcCheckImagesSizes(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override string Name => "Check image sizes";
        public override bool ModifiesDevice => false;

        public override void Run()
        {
            ReadEcsd(_ecsd.EcsdTempData);
            foreach (var region in _parms.BaseAlgoRef.MemoryRegions.Where(r => r.ImageSize != 0))
            {
                long pages = PartitionPages(_ecsd.EcsdTempData, region.PartitionAccess);
                if (region.ImageSize > pages)
                    throw Error(ErrorCodes.ImageTooLarge, $"{region.Name}: image of 0x{region.ImageSize:X} pages exceeds the partition of 0x{pages:X} pages.");
            }
        }
    }

    /// <summary>Logs the CRC32 the chip's CRC register computes over each region's image area.</summary>
    public class EmmcStandAloneCrc : EmmcOperation
    {
        public EmmcStandAloneCrc(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override bool Optional => true;
        public override string Name => "Stand-alone CRC";
        public override bool ModifiesDevice => false;

        public override void Run()
        {
            foreach (var region in _parms.BaseAlgoRef.MemoryRegions.Where(r => r.ImageSize != 0))
            {
                SelectPartition(region.PartitionAccess);
                uint crc = ChipCrc(0, 0, (int)region.ImageSize);
                Logger.Info("DUT{0} - {1}: CRC32 of 0x{2:X} pages = 0x{3:X8}", _parms.DutId, region.Name, region.ImageSize, crc);
            }
            SelectPartition(0);
        }
    }

    /// <summary>Reads the eCSD at the end of the job and logs the partition and setting bytes.</summary>
    public class EmmcReadFinalEcsd : EmmcOperation
    {
        public EmmcReadFinalEcsd(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override string Name => "Read final eCSD";
        public override bool ModifiesDevice => false;

        public override void Run()
        {
            ReadEcsd(_ecsd.EcsdData);
            Logger.Info("DUT{0} - final eCSD [52-53] {1}", _parms.DutId, Convert.ToHexString(_ecsd.EcsdData, 52, 2));
            Logger.Info("DUT{0} - final eCSD [136-156] {1}", _parms.DutId, Convert.ToHexString(_ecsd.EcsdData, 136, 21));
            Logger.Info("DUT{0} - final eCSD [160-179] {1}", _parms.DutId, Convert.ToHexString(_ecsd.EcsdData, 160, 20));
        }
    }

    /// <summary>
    /// Common part of the region operations: BeginRange selects the region's partition and opens
    /// a multi-block transfer at the range's first slice; EndRange stops it with CMD12.
    /// </summary>
    public abstract class EmmcDataOperation : EmmcOperation, IRegionOperation
    {
        private readonly int _partitionAccess;
        private readonly EmmcCommand? _transfer;

        /// <summary>transfer: the multi-block command each range opens; none for a CRC-only verify.</summary>
        protected EmmcDataOperation(ISdApi api, EmmcParameters parms, int partitionAccess, EmmcCommand? transfer)
            : base(api, parms, null)
        {
            _partitionAccess = partitionAccess;
            _transfer = transfer;
            Enabled = true;
        }

        public override bool Optional => true;
        public long SliceSize => _parms.PageSize;
        public override void Run() { }

        /// <summary>The open range: its address, first slice, slices so far and their CRC32.</summary>
        protected uint _rangeAddress;
        protected long _rangeStart;
        protected int _rangeSlices;
        protected uint _rangeCrc;

        public virtual void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            SelectPartition(_partitionAccess);
            _rangeAddress = (uint)(_parms.SdHc ? startSliceIndex : startSliceIndex * region.SliceSizeBytes);
            _rangeStart = startSliceIndex;
            _rangeSlices = 0;
            _rangeCrc = 0;
            if (_transfer.HasValue)
                _api.SendCommand(_transfer.Value, _rangeAddress);
        }

        public virtual void EndRange(int[] rangeCrc)
        {
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdResponseType.R1b);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                throw Error(ErrorCodes.CommandTimeout, "CMD12 - Time out error.");
        }

        /// <summary>Counts a slice of the range into its CRC32.</summary>
        protected void Tally(IMultiSlice slice)
        {
            _rangeSlices += slice.NumberOfSlices;
            _rangeCrc = Crc32.Update(_rangeCrc, slice.Data);
        }

        /// <summary>The range's CRC32 must equal the one the chip computes over the same pages.</summary>
        protected void CheckRangeCrc()
        {
            uint chip = ChipCrc(_rangeAddress, _rangeStart, _rangeSlices);
            if (chip != _rangeCrc)
                throw Error(ErrorCodes.VerifyError, $"CRC32 of 0x{_rangeSlices:X} pages from page {_rangeStart}: expected 0x{_rangeCrc:X8}, chip 0x{chip:X8}");
        }

        protected void Check(SdApiResponse resp, IMultiSlice slice)
        {
            if (resp.Fail)
                throw Error(_transfer == EmmcCommand.WriteMultiBlock ? ErrorCodes.CommandFailed : ErrorCodes.VerifyError,
                    $"Page: {slice.SliceOffset} - {resp.ResponseString}");
        }
    }

    public class EmmcWriteOperation : EmmcDataOperation, IConsumeDataV3
    {
        /// <summary>The third argument some algos pass is accepted; the write takes no option from it.</summary>
        public EmmcWriteOperation(ISdApi api, EmmcParameters parms, int option = 0) : this(api, parms, 0, option) { }
        protected EmmcWriteOperation(ISdApi api, EmmcParameters parms, int partitionAccess, int option)
            : base(api, parms, partitionAccess, EmmcCommand.WriteMultiBlock) { }
        public override string Name => "Write";
        public void BeginWrite(IMultiSlice slice)
        {
            Check(_api.WriteData(slice.NumberOfSlices, _parms.PageSize, slice.Data, _parms.BusyTimeoutMs), slice);
            Tally(slice);
        }
        public void EndWrite(IMultiSlice slice) { }
    }

    /// <summary>The user-area write used without the TurboBoost licence.</summary>
    public class EmmcWriteOperationNoTurboBoost : EmmcWriteOperation
    {
        public EmmcWriteOperationNoTurboBoost(ISdApi api, EmmcParameters parms) : base(api, parms) { }
    }

    /// <summary>User-area write whose every range is checked by CRC32 against the chip's CRC register.</summary>
    public class EmmcWriteOperationCrc32 : EmmcWriteOperation
    {
        public EmmcWriteOperationCrc32(ISdApi api, EmmcParameters parms) : base(api, parms) { }

        public override void EndRange(int[] rangeCrc)
        {
            base.EndRange(rangeCrc);
            CheckRangeCrc();
        }
    }

    public class EmmcReadOperation : EmmcDataOperation, IProduceDataV3
    {
        public EmmcReadOperation(ISdApi api, EmmcParameters parms) : this(api, parms, 0) { }
        protected EmmcReadOperation(ISdApi api, EmmcParameters parms, int partitionAccess)
            : base(api, parms, partitionAccess, EmmcCommand.ReadMultiBlock) { }
        public override string Name => "Read";
        public override bool ModifiesDevice => false;
        public void Read(IMultiSlice slice)
        {
            Check(_api.ReadData(slice.NumberOfSlices, _parms.PageSize, slice.Data, _parms.BusyTimeoutMs), slice);
            Tally(slice);
        }
    }

    /// <summary>Compares the chip with the site's image buffer, slice by slice.</summary>
    public class EmmcVerifyOperation : EmmcDataOperation, IConsumeDataV3
    {
        public EmmcVerifyOperation(ISdApi api, EmmcParameters parms) : this(api, parms, 0) { }
        protected EmmcVerifyOperation(ISdApi api, EmmcParameters parms, int partitionAccess)
            : base(api, parms, partitionAccess, EmmcCommand.ReadMultiBlock) { }
        public override string Name => "Verify";
        public override bool ModifiesDevice => false;
        public void BeginWrite(IMultiSlice slice) =>
            Check(_api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset), slice);
        public void EndWrite(IMultiSlice slice) => Check(_api.EndVerifyData(_parms.BusyTimeoutMs, 0), slice);
    }

    public class EmmcBoot1WriteOperation : EmmcWriteOperation
    {
        public EmmcBoot1WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 1, 0) { }
    }

    public class EmmcBoot1ReadOperation : EmmcReadOperation
    {
        public EmmcBoot1ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 1) { }
    }

    public class EmmcBoot1VerifyOperation : EmmcVerifyOperation
    {
        public EmmcBoot1VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 1) { }
    }

    public class EmmcBoot2WriteOperation : EmmcWriteOperation
    {
        public EmmcBoot2WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 2, 0) { }
    }

    public class EmmcBoot2ReadOperation : EmmcReadOperation
    {
        public EmmcBoot2ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 2) { }
    }

    public class EmmcBoot2VerifyOperation : EmmcVerifyOperation
    {
        public EmmcBoot2VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 2) { }
    }

    public class EmmcGeneralUser1WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser1WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 4, 0) { }
    }

    public class EmmcGeneralUser1ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser1ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 4) { }
    }

    public class EmmcGeneralUser1VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser1VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 4) { }
    }

    public class EmmcGeneralUser2WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser2WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 5, 0) { }
    }

    public class EmmcGeneralUser2ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser2ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 5) { }
    }

    public class EmmcGeneralUser2VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser2VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 5) { }
    }

    public class EmmcGeneralUser3WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser3WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 6, 0) { }
    }

    public class EmmcGeneralUser3ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser3ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 6) { }
    }

    public class EmmcGeneralUser3VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser3VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 6) { }
    }

    public class EmmcGeneralUser4WriteOperation : EmmcWriteOperation
    {
        public EmmcGeneralUser4WriteOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 7, 0) { }
    }

    public class EmmcGeneralUser4ReadOperation : EmmcReadOperation
    {
        public EmmcGeneralUser4ReadOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 7) { }
    }

    public class EmmcGeneralUser4VerifyOperation : EmmcVerifyOperation
    {
        public EmmcGeneralUser4VerifyOperation(ISdApi api, EmmcParameters parms) : base(api, parms, 7) { }
    }

    /// <summary>User-area read whose every range is checked by CRC32 against the chip's CRC register.</summary>
    public class EmmcReadOperationCrc32 : EmmcReadOperation
    {
        public EmmcReadOperationCrc32(ISdApi api, EmmcParameters parms) : base(api, parms) { }

        public override void EndRange(int[] rangeCrc)
        {
            base.EndRange(rangeCrc);
            CheckRangeCrc();
        }
    }

    /// <summary>User-area verify by CRC32: the image's CRC against the one the chip computes.</summary>
    public class EmmcVerifyOperationCrc32 : EmmcDataOperation, IConsumeDataV3
    {
        public EmmcVerifyOperationCrc32(ISdApi api, EmmcParameters parms)
            : base(api, parms, 0, null) { }
        public override string Name => "Verify CRC32";
        public override bool ModifiesDevice => false;
        public void BeginWrite(IMultiSlice slice) => Tally(slice);
        public void EndWrite(IMultiSlice slice) { }
        public override void EndRange(int[] rangeCrc) => CheckRangeCrc();
    }

    /// <summary>HS_TIMING eCSD[185] to high speed for the data transfers.</summary>
    public class EmmcSetHighSpeedModeOperation : EmmcOperation
    {
        public EmmcSetHighSpeedModeOperation(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo ecsd) : base(api, parms, ecsd) { }
        public override string Name => "eCSD[185] - High speed mode";
        public override void Run() => WriteEcsdByte(185, 0x01);
    }
}
