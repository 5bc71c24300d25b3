using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using SdPhy;
using ViperExceptions;
using AlgoFoundation;
using eMMC;

namespace Emmc450
{
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement : IRun, IOperation
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// All three eCSD[160] feature bits must be present for the write path to go on.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x7;
        private const byte ECsd156PartitionAttributeMask = 0x1F;
        private const byte ECsd155PartitionSettingCompletedMask = 0x1;
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0x1;
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x2;
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x4;
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x8;
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;
        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0xF;
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0xF;
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;

        /// <summary>
        /// The enhanced values are eCSD[156] bit masks, not 0 or 1, so adding or masking them
        /// yields the register byte directly.
        /// </summary>
        public enum SfValueEnhGpp1
        {
            [Description("0x0: Default ")]
            Default = 0x0,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp1Mask,
        }

        public enum SfValueEnhGpp2
        {
            [Description("0x0: Default ")]
            Default = 0x0,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp2Mask,
        }

        public enum SfValueEnhGpp3
        {
            [Description("0x0: Default ")]
            Default = 0x0,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp3Mask,
        }
        public enum SfValueEnhGpp4
        {
            [Description("0x0: Default ")]
            Default = 0x0,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp4Mask,
        }

        /// <summary>
        /// The values for GPP1 and GPP3 sit in the low nibble, and those for GPP2 and GPP4 in the
        /// high nibble of their shared register byte.
        /// </summary>
        public enum SfValueExtGpp1
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,

            [Description("0x1: System code")]
            SystemCode0x1 = 0x1,

            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x2,
        }
        public enum SfValueExtGpp2
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,

            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,

            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20,
        }
        public enum SfValueExtGpp3
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,

            [Description("0x1: System code")]
            SystemCode0x1 = 0x1,

            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x2,
        }
        public enum SfValueExtGpp4
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,

            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,

            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20,
        }
        public enum SfValuePartCompleted
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x0,

            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x1,
        }

        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd = null;

        private IRun _powerDown = null;
        private IRun _powerUp = null;
        private IRun _initCard = null;

        /// <summary>
        /// The operation is optional and changes the device. RunSerial keeps it from running in
        /// parallel.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        [ConfigurableAttribute("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable", ConfigurationAccess.DeviceSavableWhenModified, "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        public string Name
        {
            get { return "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup "; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return true; }
        }

        [ConfigurableAttribute("Device Info:", ConfigurationAccess.DisplayOnly, "It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
        public string EcsdDeviceInfo { get; set; }

        [ConfigurableAttribute("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", ConfigurationAccess.Savable, "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 1 setup -", ConfigurationPresentation.MemorySize)]
        public UInt32 GenPurposePartition1Size { get; set; }

        [ConfigurableAttribute("eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)", ConfigurationAccess.Savable, "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }

        [ConfigurableAttribute("eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)", ConfigurationAccess.Savable, "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }

        [ConfigurableAttribute("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", ConfigurationAccess.Savable, "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 2 setup -", ConfigurationPresentation.MemorySize)]
        public UInt32 GenPurposePartition2Size { get; set; }

        [ConfigurableAttribute("eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)", ConfigurationAccess.Savable, "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }

        [ConfigurableAttribute("eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)", ConfigurationAccess.Savable, "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }

        [ConfigurableAttribute("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", ConfigurationAccess.Savable, "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 3 setup -", ConfigurationPresentation.MemorySize)]
        public UInt32 GenPurposePartition3Size { get; set; }

        [ConfigurableAttribute("eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)", ConfigurationAccess.Savable, "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }

        [ConfigurableAttribute("eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)", ConfigurationAccess.Savable, "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }

        [ConfigurableAttribute("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", ConfigurationAccess.Savable, "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 4 setup -", ConfigurationPresentation.MemorySize)]
        public UInt32 GenPurposePartition4Size { get; set; }

        [ConfigurableAttribute("eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)", ConfigurationAccess.Savable, "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }

        [ConfigurableAttribute("eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)", ConfigurationAccess.Savable, "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }

        [ConfigurableAttribute("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)", ConfigurationAccess.Savable, "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }


        /// <summary>
        /// All sizes and attributes start at zero or default, so an unconfigured job requests no
        /// partitions. The device info string shows the two group sizes that Validate uses for the
        /// page math.
        /// </summary>
        public Emmc450Ecsd52_136_156PartitionConfigNoUserEnhancement(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            GenPurposePartition1Size = 0;
            GenPurposePartition2Size = 0;
            GenPurposePartition3Size = 0;
            GenPurposePartition4Size = 0;
            EnhGpp1Attr = SfValueEnhGpp1.Default;
            EnhGpp2Attr = SfValueEnhGpp2.Default;
            EnhGpp3Attr = SfValueEnhGpp3.Default;
            EnhGpp4Attr = SfValueEnhGpp4.Default;
            ExtGpp1Attr = SfValueExtGpp1.Default;
            ExtGpp2Attr = SfValueExtGpp2.Default;
            ExtGpp3Attr = SfValueExtGpp3.Default;
            ExtGpp4Attr = SfValueExtGpp4.Default;

            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}", _parms.HighCapWriteProtGroupeSize, _parms.HighCapEraseUnitSize);
        }

        public void Run()
        {
            switch (_parms.JobType)
            {
                // A trim job leaves partitioning alone.
                case EcsdJobOperation.Trim:
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    break;


                case EcsdJobOperation.Write:
                    {
                        // Bits 0 to 2 of eCSD[160] must all be set. If any is missing, the device
                        // cannot take the partition setup, and the job stops before any CMD6 is
                        // sent.
                        if (ECsd160PartitionSupportMask != (_emmcEcsd.EcsdData[(int)EcsdRegisterField.PartitioningSupport] & ECsd160PartitionSupportMask))
                            { 
                            string strMsg = string.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ", ECsd160PartitionSupportMask, (_emmcEcsd.EcsdData[(int)EcsdRegisterField.PartitioningSupport] & ECsd160PartitionSupportMask));
                            throw new ViperException(ErrorCodes.UnsupportedCommandSequence, strMsg);
                        }

                        //Already configured
                        if (IsChipAlreadyConfigured() == true)
                            break;

                        //Already completed
                        if ((_emmcEcsd.EcsdData[(int)EcsdRegisterField.PartitionSettingCompleted] & ECsd155PartitionSettingCompletedMask) == 1)
                        {
                            String strMsg = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ", 0, (_emmcEcsd.EcsdData[(int)EcsdRegisterField.PartitionSettingCompleted] & ECsd155PartitionSettingCompletedMask));
                            throw new ViperException(ErrorCodes.EmmcPartitionAlreadySetup, strMsg);

                        }

                        // The erase group definition is set before any size is written. The sizes
                        // are multiples of the high-capacity erase and write-protect group sizes
                        // that eCSD[221] and eCSD[224] describe.
                        SetHighErasegroupDef();
                        SetupPartition();

                        // Read the eCSD into EcsdTempData, not EcsdData. That way the settings
                        // just written can be checked before the device is finalized.
                        ReadExtCsd();
                        // The completion bit is not checked yet. It is only written in the next
                        // step, so comparing it here would always fail when the job asks for
                        // completion.
                        VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);

                        // Setting the completion bit makes the partition setup final. Any mismatch
                        // must therefore be caught by the check above, before this line.
                        SetPartCompleted();

                        // A power cycle and card re-initialization come after the completion bit,
                        // so the device runs with the new partition layout before the final check.
                        Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();

                        //Finally verify the GenPur Part, EnhAttrib,  ExtPart ...
                        VerifyPartitionSettings(_emmcEcsd.EcsdData);

                    }
                    break;

                case EcsdJobOperation.Read:
                    // A read job only compares the device registers with the job settings. It
                    // throws on the first mismatch and writes nothing.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;

                case EcsdJobOperation.NotSet:

                    // On reset to the user file, the job settings are loaded back from the device
                    // registers. The operation is then enabled only if the device has something
                    // configured.
                    if (_parms.LoadType == LoadOperationFlag.ResetToUserFile)
                    {
                        Boolean bGen = false;

                        // Only bit 0 of eCSD[155] is used, so the result is 0 or 1 and maps
                        // directly onto SfValuePartCompleted.
                        PartSettingCompleted = (SfValuePartCompleted)((_emmcEcsd.EcsdData[(int)EcsdRegisterField.PartitionSettingCompleted] & ECsd155PartitionSettingCompletedMask) == 0 ? 0 : 1);

                        // The single | does not short-circuit, so all four Store methods always
                        // run and every partition's properties are loaded. Because | binds tighter
                        // than ||, the completion check applies to the combined result. The
                        // operation is enabled if any partition size is non-zero or the device is
                        // finalized.
                        bGen = bGen | StoreGen1UserParameter() | StoreGen2UserParameter() | StoreGen3UserParameter() | StoreGen4UserParameter() || PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1;                        

                        if (bGen)
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is ENABLED ", _parms.DutId);
                            Enabled = true;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is DISABLED ", _parms.DutId);
                            Enabled = false;
                        }
                    }

                    break;

            }
        }

        /// <summary>
        /// Validate the input parameters
        /// Should do datatype and range checks (user choices already checked by GUI)
        /// </summary>
        /// <param name="errors">list of found errors</param>
        /// <returns>True if found error</returns>
        public Boolean Validate(Collection<DriverValidationError> errors)
        {
            Boolean bReturn = false;

            // The enhanced attribute counts double against the device capacity. The doubled value
            // also feeds the total check at the end.
            Int64 lSizeInput1 = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((SfValueEnhGpp1.Enhanced == EnhGpp1Attr) ? 2 : 1);
            if (lSizeInput1 != 0)
            { 
                if(lSizeInput1 > _parms.NumUserPages)
                { 
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart1Sizes, string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}", lSizeInput1, _parms.NumUserPages)));
                    bReturn = true;
                }

                // A partition may carry the enhanced attribute or an extended attribute, but not
                // both.
                if ((SfValueEnhGpp1.Default != EnhGpp1Attr) && (SfValueExtGpp1.Default != ExtGpp1Attr))
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3, "eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    bReturn = true;
                }

                // Image data placed in the partition must fit into its plain size, which is not
                // doubled for enhancement.
                if ( _parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0 )
                { 
                    Int64 lSize = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if(lSize < _parms.BaseAlgoRef.ActualImageSizesGeneralUser1)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart1Sizes, 
                            string.Format("Data in General Purpose Partition 1 of 0x{0:X} pages exceeds the General Purpose Partition 1 size of 0x{1:X} pages", 
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, 
                            lSize)));
                        bReturn = true;
                    }
                }
            }
            else 
            { 
                if(0 != (byte)EnhGpp1Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.EnhPartAttrsGpp, "eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size"));
                    bReturn = true;
                }

                if (0 != (byte)ExtGpp1Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1, "eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size"));
                    bReturn = true;
                }

                // Image data for a partition with no size is an error only when this operation
                // runs. When it is disabled, a partition configured earlier may still take the
                // data, so only a note is added.
                if(_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0 )
                {
                    if(Enabled)
                    { 
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart1Sizes, "eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it."));
                        bReturn = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart1Sizes, "Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }


            Int64 lSizeInput2 = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((SfValueEnhGpp2.Enhanced == EnhGpp2Attr) ? 2 : 1);
            if (lSizeInput2 != 0)
            { 
                if (lSizeInput2 > _parms.NumUserPages)
                { 
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart2Sizes, string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}", lSizeInput2, _parms.NumUserPages)));
                    bReturn = true;
                }

                if ((SfValueEnhGpp2.Default != EnhGpp2Attr) && (SfValueExtGpp2.Default != ExtGpp2Attr))
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3, "eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    bReturn = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    Int64 lSize = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (lSize < _parms.BaseAlgoRef.ActualImageSizesGeneralUser2)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart2Sizes,
                            string.Format("Data in General Purpose Partition 2 of 0x{0:X} pages exceeds the General Purpose Partition 2 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser2,
                            lSize)));
                        bReturn = true;
                    }
                }
            }
            else
            { 
                if (0 != (byte)EnhGpp2Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.EnhPartAttrsGpp, "eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size"));
                    bReturn = true;
                }

                if (0 != (byte)ExtGpp2Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1, "eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size"));
                    bReturn = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart2Sizes, "eCSD[148:146]]: General Purpose Partition 2 - No partition size has been set but data has been added to it."));
                        bReturn = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart2Sizes, "Note: General Purpose Partition 2 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }


            Int64 lSizeInput3 = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((SfValueEnhGpp3.Enhanced == EnhGpp3Attr) ? 2 : 1);
            if (lSizeInput3 != 0)
            {
                if ( lSizeInput3 > _parms.NumUserPages)
                { 
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart3Sizes, string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}", lSizeInput3, _parms.NumUserPages)));
                    bReturn = true;
                }

                if ((SfValueEnhGpp3.Default != EnhGpp3Attr) && (SfValueExtGpp3.Default != ExtGpp3Attr))
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3 + 1, "eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    bReturn = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    Int64 lSize = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (lSize < _parms.BaseAlgoRef.ActualImageSizesGeneralUser3)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart3Sizes,
                            string.Format("Data in General Purpose Partition 3 of 0x{0:X} pages exceeds the General Purpose Partition 3 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser3,
                            lSize)));
                        bReturn = true;
                    }
                }
            }
            else
            { 
                if (0 != (byte)EnhGpp3Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.EnhPartAttrsGpp, "eCSD[156] Bit 2: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size"));
                    bReturn = true;
                }

                if (0 != (byte)ExtGpp3Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3, "eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size"));
                    bReturn = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart3Sizes, "eCSD[151:149]: General Purpose Partition 3 - No partition size has been set but data has been added to it."));
                        bReturn = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart3Sizes, "Note: General Purpose Partition 3 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            Int64 lSizeInput4 = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((SfValueEnhGpp4.Enhanced == EnhGpp4Attr) ? 2 : 1);
            if (lSizeInput4 != 0)
            {
                if (lSizeInput4 > _parms.NumUserPages)
                { 
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart4Sizes, string.Format("eCSD[154:152]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}", lSizeInput4, _parms.NumUserPages)));
                    bReturn = true;
                }

                if ((SfValueEnhGpp4.Default != EnhGpp4Attr) && (SfValueExtGpp4.Default != ExtGpp4Attr))
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3 + 1, "eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    bReturn = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    Int64 lSize = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (lSize < _parms.BaseAlgoRef.ActualImageSizesGeneralUser4)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart4Sizes,
                            string.Format("Data in General Purpose Partition 4 of 0x{0:X} pages exceeds the General Purpose Partition 4 size of 0x{1:X} pages",
                            _parms.BaseAlgoRef.ActualImageSizesGeneralUser4,
                            lSize)));
                        bReturn = true;
                    }
                }
            }
            else
            { 
                if (0 != (byte)EnhGpp4Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.EnhPartAttrsGpp, "eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size"));
                    bReturn = true;
                }

                if (0 != (byte)ExtGpp4Attr)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3, "eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size"));
                    bReturn = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart4Sizes, "eCSD[154:152]: General Purpose Partition 4 - No partition size has been set but data has been added to it."));
                        bReturn = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError((int)EcsdRegisterField.GenPurPart4Sizes, "Note: General Purpose Partition 4 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // The four partition sizes, enhanced ones doubled, must fit into the user area
            // together. When they do, the remaining pages are stored as the usable user partition
            // size for later steps.
            Int64 lSizeTotal = lSizeInput1 + lSizeInput2 + lSizeInput3 + lSizeInput4;
            if(lSizeTotal > _parms.NumUserPages)
            { 
                errors.Add(new DriverValidationError((int)EcsdRegisterField.EnhUserDataAreaSize, string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}", lSizeTotal, _parms.NumUserPages)));
                bReturn = true;
            }
            else
            { 
                _parms.UsableUserPartitionSize = _parms.NumUserPages - lSizeTotal;
            }

            // Once any size is set, the completion bit must be selected, because this operation
            // never writes sizes without finalizing them. A disabled operation with sizes set only
            // produces a note.
            if (GenPurposePartition1Size != 0 || GenPurposePartition2Size != 0 || GenPurposePartition3Size != 0 || GenPurposePartition4Size != 0)
            {
                if (!Enabled)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.PartitioningSpportAndAttrib, "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }

                if (SfValuePartCompleted.Default == PartSettingCompleted)
                {
                    errors.Add(new DriverValidationError((int)EcsdRegisterField.PartitionSettingCompleted, "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                    bReturn = true;
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Just a stub at the moment
        /// </summary>
        /// <param name="errors">list of found errors</param>
        /// <returns>No test yet</returns>
        public virtual Boolean Test(Collection<DriverValidationError> errors)
        {
            return (false);
        }

        /// <summary>
        /// Not supported at this level
        /// </summary>
        /// <param name="dat">data to send</param>
        /// <returns>received data</returns>
        public Byte[] GetData(Byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Not supported at this level
        /// </summary>
        /// <param name="dat">data to send</param>
        /// <returns>received data</returns>
        public Byte[] PutData(Byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// Not supported at this level
        /// </summary>
        /// <param name="msg">message to send</param>
        /// <returns>received message</returns>
        public String Get(String msg)
        {
            return (null);
        }

        /// <summary>
        /// Enables the operation for the read and lfm commands
        /// </summary>
        /// <param name="cmd">command string</param>
        /// <returns>result string</returns>
        public String Put(String cmd)
        {
            String strRes = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                strRes = "ok";
            }

            return strRes;

        }




        /// <summary>
        /// CMD6 High-density erase group definition
        /// Should be High-density erase group definition Arg
        /// </summary>
        private void SetHighErasegroupDef()
        {
            UInt32 arg;

            arg = 0x01AF0100;
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.RespR1b, false);

            // A true result from WaitForCardNotBusy is treated as a busy timeout.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }

            SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

            // A busy release alone does not prove the switch was accepted. The switch error bit in
            // the CMD13 status shows whether the device rejected the write.
            if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }

        /// <summary>
        /// Step 1: Test if the job setting are matching device settings
        /// </summary>
        private Boolean IsChipAlreadyConfigured()
        {
            Byte enhAttrByte = _emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp];
            Byte completedByte = _emmcEcsd.EcsdData[(int)EcsdRegisterField.PartitionSettingCompleted];

            Byte gpp1SizeByte0 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 0];
            Byte gpp1SizeByte1 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 1];
            Byte gpp1SizeByte2 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 2];
            
            Byte gpp2SizeByte0 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 0];
            Byte gpp2SizeByte1 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 1];
            Byte gpp2SizeByte2 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 2];

            Byte gpp3SizeByte0 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 0];
            Byte gpp3SizeByte1 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 1];
            Byte gpp3SizeByte2 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 2];
            
            Byte gpp4SizeByte0 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 0];
            Byte gpp4SizeByte1 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 1];
            Byte gpp4SizeByte2 = _emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 2];

            // Each size is three little-endian register bytes. For example, bytes 0x10, 0x02, 0x00
            // give 0x000210.
            Int64 devGpp1Size = gpp1SizeByte0 | (((Int64)gpp1SizeByte1) << 8) | (((Int64)gpp1SizeByte2) << 16);
            Int64 devGpp2Size = gpp2SizeByte0 | (((Int64)gpp2SizeByte1) << 8) | (((Int64)gpp2SizeByte2) << 16);
            Int64 devGpp3Size = gpp3SizeByte0 | (((Int64)gpp3SizeByte1) << 8) | (((Int64)gpp3SizeByte2) << 16);
            Int64 devGpp4Size = gpp4SizeByte0 | (((Int64)gpp4SizeByte1) << 8) | (((Int64)gpp4SizeByte2) << 16);

            Byte devEnhAttributes     = (byte)(enhAttrByte & 0x1F);
            Byte devCompleted = (byte)(completedByte & 0x1);

            // The enhanced values occupy separate bits 1 to 4, so their sum equals their bitwise
            // OR. For example, GPP1 plus GPP3 gives 0x2 + 0x8 = 0x0A.
            Byte jobEnhAttributes        = (byte)((byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr);
            // For GPP1 and GPP2, the low and high nibble values add up to the eCSD[52] byte. For
            // example, system code for GPP1 (0x1) plus non-persistent for GPP2 (0x20) gives 0x21.
            Byte jobExtAttrGpp1_2 = (byte)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr);
            Byte jobExtAttrGpp3_4 = (byte)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr);

            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}", _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ", _parms.DutId, jobExtAttrGpp1_2, jobExtAttrGpp3_4, jobEnhAttributes);
            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}", _parms.DutId, devGpp1Size, devGpp2Size, devGpp3Size, devGpp4Size);
            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ", _parms.DutId, _emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1], _emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3], devEnhAttributes);

            if (GenPurposePartition1Size != devGpp1Size || GenPurposePartition2Size != devGpp2Size ||
                GenPurposePartition3Size != devGpp3Size || GenPurposePartition4Size != devGpp4Size)
            {
                return false;
            }

            // The whole extended attribute bytes are compared, so any bits the device holds
            // outside the job's values also count as a mismatch.
            if (_emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1] != jobExtAttrGpp1_2 ||
                _emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3] != jobExtAttrGpp3_4)
            {
                return false;
            }

            if (devEnhAttributes != jobEnhAttributes)
            {
                return false;
            }

            if ((byte)PartSettingCompleted != devCompleted)
            { 
                return false;
            }

            Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
            return true;

        }

        /// <summary>
        /// Read the extended CSD Registers for displaying all values later-on an for verifying the setup
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.RespNone, false);

            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail == true)
            {
                throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }

        }

        /// <summary>
        /// Set Partition Size for all 4 General Purpose Partitions
        /// Enhanced Attribute
        /// Extended Attribute
        /// </summary>
        private void SetupPartition()
        {
            UInt32[] arg = new UInt32[4];
            Int32 nEnhAttr;

            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);
                // The low byte goes to index 0x8F (143), the middle byte to 0x90 and the high byte
                // to 0x91. For example, size 0x000210 gives arguments 0x038F1000, 0x03900200 and
                // 0x03910000. Only 24 bits of the size are sent.
                arg[0] = 0x038F0000 + ((GenPurposePartition1Size & 0xFF) << 8);
                arg[1] = 0x03900000 + ((((GenPurposePartition1Size >> 8) & 0xFF)) << 8);
                arg[2] = 0x03910000 + ((((GenPurposePartition1Size >> 16) & 0xFF)) << 8);

                // The three bytes are sent in the order low, middle, high. The loop stops at the
                // first failing byte, so earlier bytes may already be written.
                for (UInt32 uCnt = 0; uCnt < 3; uCnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[uCnt], SdResponseType.RespR1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }

                    SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                    if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                        throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, uCnt));
                    }
                }
            }


            if (GenPurposePartition2Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);
                // GPP2 uses indexes 0x92 to 0x94 (146 to 148).
                arg[0] = 0x03920000 + ((GenPurposePartition2Size & 0xFF) << 8);
                arg[1] = 0x03930000 + ((((GenPurposePartition2Size >> 8) & 0xFF)) << 8);
                arg[2] = 0x03940000 + ((((GenPurposePartition2Size >> 16) & 0xFF)) << 8);
                for (UInt32 uCnt = 0; uCnt < 3; uCnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[uCnt], SdResponseType.RespR1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }

                    SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                    if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                        throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, uCnt));
                    }
                }
            }

            if (GenPurposePartition3Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition3Size);
                // GPP3 uses indexes 0x95 to 0x97 (149 to 151).
                arg[0] = 0x03950000 + ((GenPurposePartition3Size & 0xFF) << 8);
                arg[1] = 0x03960000 + ((((GenPurposePartition3Size >> 8) & 0xFF)) << 8);
                arg[2] = 0x03970000 + ((((GenPurposePartition3Size >> 16) & 0xFF)) << 8);
                for (UInt32 uCnt = 0; uCnt < 3; uCnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[uCnt], SdResponseType.RespR1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }

                    SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                    if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                        throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, uCnt));
                    }
                }
            }

            if (GenPurposePartition4Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition4Size);
                // GPP4 uses indexes 0x98 to 0x9A (152 to 154).
                arg[0] = 0x03980000 + ((GenPurposePartition4Size & 0xFF) << 8);
                arg[1] = 0x03990000 + ((((GenPurposePartition4Size >> 8) & 0xFF)) << 8);
                arg[2] = 0x039A0000 + ((((GenPurposePartition4Size >> 16) & 0xFF)) << 8);
                for (UInt32 uCnt = 0; uCnt < 3; uCnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[uCnt], SdResponseType.RespR1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }

                    SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                    if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                        throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, uCnt));
                    }
                }
            }


            // The enhanced bits are combined into a single byte and written to index 0x9C (156) in
            // one write. When no partition is enhanced, the write is skipped.
            nEnhAttr = (byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr;
            if (0 != nEnhAttr)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, nEnhAttr);
                // For example, enhancing GPP1 and GPP2 gives 0x6, so the argument is 0x039C0600.
                arg[0] = (UInt32)(0x039C0000 + (nEnhAttr << 8));
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[0], SdResponseType.RespR1b, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }

                SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                    throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }
            }

            // The GPP1 and GPP2 extended attributes share eCSD[52] (index 0x34). They are written
            // as one byte in a single write, and only if either of them is set.
            if (0 != (byte)ExtGpp1Attr || 0 != (byte)ExtGpp2Attr)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, ((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8);
                arg[0] = 0x03340000 + (((UInt32)(byte)ExtGpp1Attr + (UInt32)(byte)ExtGpp2Attr) << 8);
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[0], SdResponseType.RespR1b, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
                }

                SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                    throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
                }
            }

            // The GPP3 and GPP4 extended attributes share eCSD[53] (index 0x35) in the same way.
            if (0 != (byte)ExtGpp3Attr || 0 != (byte)ExtGpp4Attr)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, ((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8);
                arg[0] = 0x03350000 + (((UInt32)(byte)ExtGpp3Attr + (UInt32)(byte)ExtGpp4Attr) << 8);
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg[0], SdResponseType.RespR1b, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
                }

                SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

                if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                    throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId));
                }
            }
        }

        /// <summary>
        /// Set the Partition Setting Complete bit to finalize the setting and enable the new partitions
        /// </summary>
        private void SetPartCompleted()
        {
            UInt32 arg;

            arg = 0x019B0100;
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.RespR1b, false);

            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.EmmcCommandNotBusyTimeout, string.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }

            SdResponse response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.RespR1, false);

            if (((response.ResponseData[0] & (byte)EmmcResponseStatusFields.SwitchError) == (byte)EmmcResponseStatusFields.SwitchError))
            {
                throw new ViperException(ErrorCodes.UnsupportedCommandSequence, string.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
            }

        }

        /// <summary>
        /// Compares the given eCSD image with the job settings and throws on the first mismatch.
        /// Sizes are checked first, then enhanced and extended attributes, then the completion bit
        /// if requested. It must be called with either EcsdTempData or EcsdData, depending on the
        /// stage.
        /// </summary>
        private void VerifyPartitionSettings(Byte[] ecsdData, bool checkCompletionBit=true)
        {
            Int64 devGpp1Size = ecsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 0] | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 1]) << 8) | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 2]) << 16);
            Int64 devGpp2Size = ecsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 0] | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 1]) << 8) | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 2]) << 16);
            Int64 devGpp3Size = ecsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 0] | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 1]) << 8) | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 2]) << 16);
            Int64 devGpp4Size = ecsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 0] | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 1]) << 8) | (((Int64)ecsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 2]) << 16);

            // Each enhanced value is masked from eCSD[156] using its own enum value. The masked
            // result can then be compared directly with the cast job property, since both are
            // either 0 or that bit.
            Byte enhGpp1Read = (byte)(ecsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp1.Enhanced);
            Byte enhGpp2Read = (byte)(ecsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp2.Enhanced);
            Byte enhGpp3Read = (byte)(ecsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp3.Enhanced);
            Byte enhGpp4Read = (byte)(ecsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp4.Enhanced);

            // The extended attributes keep their nibble position without shifting. The GPP2 and
            // GPP4 results are therefore compared with the enum values 0x10 and 0x20.
            Byte btExtAttrGpp1 = (byte)(ecsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            Byte btExtAttrGpp2 = (byte)(ecsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1] & ECsd52GenPurposePartExtendedAttributGpp2Mask);
            Byte btExtAttrGpp3 = (byte)(ecsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            Byte btExtAttrGpp4 = (byte)(ecsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3] & ECsd53GenPurposePartExtendedAttributGpp4Mask);

            Byte completedRead = (byte)(ecsdData[(int)EcsdRegisterField.PartitionSettingCompleted] & (int)SfValuePartCompleted.NotifyDevice0x1);

            Logger.Info("DUT{0}  - From device  - Complete Bit:0x{1:X}", _parms.DutId, completedRead);
            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}", _parms.DutId, devGpp1Size, devGpp2Size, devGpp3Size, devGpp4Size);
            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ", _parms.DutId, ecsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1], ecsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3], ecsdData[(int)EcsdRegisterField.EnhPartAttrsGpp]);

            if (GenPurposePartition1Size != devGpp1Size)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition1Size, devGpp1Size));
            }
            if (GenPurposePartition2Size != devGpp2Size)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition2Size, devGpp2Size));
            }
            if (GenPurposePartition3Size != devGpp3Size)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition3Size, devGpp3Size));
            }
            if (GenPurposePartition4Size != devGpp4Size)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition4Size, devGpp4Size));
            }

            if ((byte)EnhGpp1Attr != enhGpp1Read)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp1Attr, enhGpp1Read));
            }
            if ((byte)EnhGpp2Attr != enhGpp2Read)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp2Attr, enhGpp2Read));
            }
            if ((byte)EnhGpp3Attr != enhGpp3Read)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp3Attr, enhGpp3Read));
            }
            if ((byte)EnhGpp4Attr != enhGpp4Read)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp4Attr, enhGpp4Read));
            }


            if ((byte)ExtGpp1Attr != btExtAttrGpp1)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp1Attr, btExtAttrGpp1));
            }
            if ((byte)ExtGpp2Attr != btExtAttrGpp2)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp2Attr, btExtAttrGpp2));
            }
            if ((byte)ExtGpp3Attr != btExtAttrGpp3)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp3Attr, btExtAttrGpp3));
            }
            if ((byte)ExtGpp4Attr != btExtAttrGpp4)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp4Attr, btExtAttrGpp4));
            }

            if (checkCompletionBit && (byte)PartSettingCompleted != completedRead)
            {
                throw new ViperException(ErrorCodes.PartitionSizeInvalid, string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}", (byte)PartSettingCompleted, completedRead));
            }

        }


        /// <summary>
        /// Calculate the new paramter after Reset to User File
        /// </summary>
        Boolean StoreGen1UserParameter()
        {
            Byte extAttrRead = (byte)(_emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            Int32 bPart17 = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp1.Enhanced) >> 1;

            // The size is rebuilt from its three little-endian bytes, the inverse of the CMD6
            // writes in SetupPartition.
            GenPurposePartition1Size = (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart1Sizes];
            GenPurposePartition1Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 1] << 8;
            GenPurposePartition1Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart1Sizes + 2] << 16;

            EnhGpp1Attr = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp1.Enhanced) != 0 ? SfValueEnhGpp1.Enhanced : SfValueEnhGpp1.Default;

            if (extAttrRead == 0x0)
                ExtGpp1Attr = SfValueExtGpp1.Default;
            else if (extAttrRead == 0x1)
                ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
            else if (extAttrRead == 0x2)
                ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
            else
            {
                throw new ViperException(ErrorCodes.IoDemInvalidGuid, string.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrRead));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, bPart17, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrRead, ExtGpp1Attr);

            if (GenPurposePartition1Size != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Calculate the new paramter after Reset to User File
        /// </summary>
        Boolean StoreGen2UserParameter()
        {
            Byte extAttrRead = (byte)((_emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp2AndGpp1] & ECsd52GenPurposePartExtendedAttributGpp2Mask) >> 4);
            Int32 bPart17 = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp2.Enhanced) >> 2;

            GenPurposePartition2Size = (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart2Sizes];
            GenPurposePartition2Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 1] << 8;
            GenPurposePartition2Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart2Sizes + 2] << 16;

            EnhGpp2Attr = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp2.Enhanced) != 0 ? SfValueEnhGpp2.Enhanced : SfValueEnhGpp2.Default;


            if (extAttrRead == 0x0)
                ExtGpp2Attr = SfValueExtGpp2.Default;
            else if (extAttrRead == 0x1)
                ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
            else if (extAttrRead == 0x2)
                ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
            else
            {
                throw new ViperException(ErrorCodes.IoDemInvalidGuid, string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrRead));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, bPart17, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrRead, ExtGpp2Attr);

            if (GenPurposePartition2Size != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Calculate the new paramter after Reset to User File
        /// </summary>
        Boolean StoreGen3UserParameter()
        {
            Byte extAttrRead = (byte)(_emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            Int32 bPart17 = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (Int32)SfValueEnhGpp3.Enhanced) >> 3;

            GenPurposePartition3Size = (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart3Sizes];
            GenPurposePartition3Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 1] << 8;
            GenPurposePartition3Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart3Sizes + 2] << 16;

            EnhGpp3Attr = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (int)SfValueEnhGpp3.Enhanced) != 0 ? SfValueEnhGpp3.Enhanced : SfValueEnhGpp3.Default;

            if (extAttrRead == 0x0)
                ExtGpp3Attr = SfValueExtGpp3.Default;
            else if (extAttrRead == 0x1)
                ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
            else if (extAttrRead == 0x2)
                ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
            else
            {
                throw new ViperException(ErrorCodes.IoDemInvalidGuid, string.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrRead));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, bPart17, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrRead, ExtGpp3Attr);

            if (GenPurposePartition3Size != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Calculate the new paramter after Reset to User File
        /// </summary>
        Boolean StoreGen4UserParameter()
        {
            Byte extAttrRead = (byte)((_emmcEcsd.EcsdData[(int)EcsdRegisterField.ExtPartAttrGpp4AndGpp3] & ECsd53GenPurposePartExtendedAttributGpp4Mask) >> 4);
            Int32 bPart17 = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (Int32)SfValueEnhGpp4.Enhanced) >> 4;

            GenPurposePartition4Size = (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart4Sizes];
            GenPurposePartition4Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 1] << 8;
            GenPurposePartition4Size += (UInt32)_emmcEcsd.EcsdData[(int)EcsdRegisterField.GenPurPart4Sizes + 2] << 16;

            EnhGpp4Attr = (_emmcEcsd.EcsdData[(int)EcsdRegisterField.EnhPartAttrsGpp] & (Int32)SfValueEnhGpp4.Enhanced) != 0 ? SfValueEnhGpp4.Enhanced : SfValueEnhGpp4.Default;

            if (extAttrRead == 0x0)
                ExtGpp4Attr = SfValueExtGpp4.Default;
            else if (extAttrRead == 0x1)
                ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
            else if (extAttrRead == 0x2)
                ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
            else
            {
                throw new ViperException(ErrorCodes.IoDemInvalidGuid, string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttrRead));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, bPart17, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, extAttrRead, ExtGpp4Attr);

            if (GenPurposePartition4Size != 0)
                return true;

            return false;
        }





    }



}
