// Stand-in for the programmer site's SD/eMMC physical layer: the bus interface an algo drives
// the chip through (ISdApi), its results, and the labels of bus settings. The site itself, with
// one eMMC in its socket, is SimulatedEmmc.
using System;
using AlbeRo.Logger;
using eMMC;

namespace SdPhy
{
    public interface ISdApi
    {
        /// <summary>Switches the socket's supply on at the given I/O voltage.</summary>
        void PowerUp(SdVoltage ioVoltage);
        void PowerDown();

        SdResponse SendCommand(EmmcCommand cmd, uint argument, SdResponseType responseType = SdResponseType.R1, bool checkCrc = false);
        SdResponse SendCommand(EmmcCommand cmd, SdResponseType responseType, bool checkCrc = false);

        /// <summary>True only when the card was still busy when the timeout ran out.</summary>
        bool WaitForCardNotBusy(int timeoutMs);

        /// <summary>Reads the data block that follows CMD8.</summary>
        SdApiResponse ReadDataEcsd(int blockCount, int blockSize, byte[] buffer, int timeoutMs);

        /// <summary>Reads blocks of the multi-block read that CMD18 opened.</summary>
        SdApiResponse ReadData(int blockCount, int blockSize, byte[] buffer, int BusyTimeout);

        /// <summary>Writes blocks into the multi-block write that CMD25 opened.</summary>
        SdApiResponse WriteData(int blockCount, int blockSize, byte[] buffer, int BusyTimeout);

        /// <summary>
        /// Reads blocks of the open CMD18 read and compares them with the site's image buffer of
        /// the selected partition from slice sliceOffset on; in DutCrcMode.Clock only the CRC
        /// register runs. EndVerifyData gives the result.
        /// </summary>
        SdApiResponse BeginVerifyData(int blockCount, int blockSize, long sliceSize, long sliceOffset);
        SdApiResponse EndVerifyData(int timeoutMs, int reserved);

        /// <summary>Loads the CRC register and chooses what the verify data path does.</summary>
        void SetCrcLoadValue(uint value, DutCrcMode mode);
        /// <summary>CRC32 over the data clocked through the CRC register since it was loaded.</summary>
        uint GetCrcResultRegisterValue();

        /// <summary>Drives one of the site's debug outputs.</summary>
        void SetDebugPin(string pin, bool level);
    }

    /// <summary>A command's response: ResponseData[0] holds card status bits 7-0, [3] bits 31-24.</summary>
    public class SdResponse
    {
        public SdResponse(uint status) : this(BitConverter.GetBytes(status)) { }

        /// <summary>A long (R2) response, least significant byte first.</summary>
        public SdResponse(byte[] data)
        {
            ResponseData = data;
        }

        public byte[] ResponseData { get; }
    }

    /// <summary>Result of a data transfer.</summary>
    public class SdApiResponse
    {
        public SdApiResponse(bool fail, string responseString, long responseValue = 0)
        {
            Fail = fail;
            ResponseString = responseString;
            ResponseValue = responseValue;
        }

        public bool Fail { get; }
        public string ResponseString { get; }
        public long ResponseValue { get; }
    }

    /// <summary>Response format of a command; the values only label it for the hardware.</summary>
    public enum SdResponseType
    {
        None,
        R1,
        R1b,
        NoResp = None,
        R1_Type = R1,
        R1Resp = R1,
        R1BResp = R1b,
        Response1 = R1,
        Response1b = R1b,
        R1B = R1b,
    }

    public enum SdVoltage
    {
        V18,
        Voltage_3V3,
        Voltage_1V8 = V18,
        VoltageType3p3V = Voltage_3V3,
        Voltage270To360V = Voltage_3V3,
        Voltage160To195V = V18,
        Fmmc18 = V18,
    }

    public enum SdClock
    {
        Maximum,
        b1MHz,
        Clock52MHz,
        Clock26MHz,
        Clock50Mhz,
        Clock25Mhz,
        Clock45MHZ,
        Clock22MHZ,
    }

    public enum DutCrcMode
    {
        /// <summary>Normal verify: data read is compared with the site's image buffer.</summary>
        Constant,
        /// <summary>Data read only clocks the CRC register.</summary>
        Clock,
    }

    /// <summary>The site's FPGA design; the algos log through its logger.</summary>
    public static class SdFpgaDesign
    {
        public static FENBENOLogger Logger { get; } = FENBENOLogManager.GetCurrentClassLogger();
    }
}
