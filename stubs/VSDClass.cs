// Stand-in for the sensor's COM driver class and the sensors behind it, a device these machines
// lack. Each VSDClass simulates its own sensors in memory, with no network: their IP addresses
// come from the environment variable VSD_SENSORS (separated by ';'), else 127.0.0.1 and 127.0.0.2.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace VSDClassLib
{
    public class VSDClass : IVSD
    {
        internal const int S_OK = 0;
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int E_INVALIDARG = unchecked((int)0x80070057);

        private readonly List<VSDSensorConnection> m_sensors = new List<VSDSensorConnection>();

        public VSDClass()
        {
            string setting = Environment.GetEnvironmentVariable("VSD_SENSORS") ?? "127.0.0.1;127.0.0.2";
            foreach (string address in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                m_sensors.Add(new VSDSensorConnection(m_sensors.Count, address.Trim()));
            }
        }

        public int VSD_Connect(string address, ref IVSDConnection IVsdConnection)
        {
            VSDSensorConnection sensor = m_sensors.FirstOrDefault(s => s.m_addresses[(int)AddressType.ADDR_IP] == address);
            if (sensor == null)
            {
                return E_FAIL;
            }
            IVsdConnection = sensor;
            return S_OK;
        }

        public int VSD_FindSensors(ref IntPtr ptrBuffer, ref int nCount)
        {
            nCount = m_sensors.Count;
            ptrBuffer = ToBlock(m_sensors.Select(s => new FindResult
            {
                IPAddress = s.m_addresses[(int)AddressType.ADDR_IP],
                SubnetMask = s.m_addresses[(int)AddressType.ADDR_SM],
                MacAddress = s.m_addresses[(int)AddressType.ADDR_MAC]
            }).ToArray());
            return S_OK;
        }

        /// <summary>
        /// Marshals the records back to back into one CoTaskMem block.
        /// </summary>
        internal static IntPtr ToBlock<T>(T[] records)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptrBuffer = Marshal.AllocCoTaskMem(size * records.Length);
            for (int i = 0; i < records.Length; i++)
            {
                Marshal.StructureToPtr(records[i], ptrBuffer + i * size, false);
            }
            return ptrBuffer;
        }

        /// <summary>
        /// Copies the bytes into a new CoTaskMem buffer, which the caller frees.
        /// </summary>
        internal static int ToBuffer(byte[] bytes, ref IntPtr ptrBuffer, ref int size)
        {
            ptrBuffer = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, ptrBuffer, bytes.Length);
            size = bytes.Length;
            return S_OK;
        }
    }

    /// <summary>
    /// One simulated sensor, and the session with it. A sensor keeps its state across sessions, so
    /// every connect to it hands back this same object.
    /// </summary>
    public class VSDSensorConnection : IVSDConnection
    {
        private const int SlotCount = 8;
        // Grey level per unit of exposure time x gain.
        private const double LevelPerUnit = 4.0;

        internal readonly string[] m_addresses = new string[3];
        private string m_name;
        private WatchdogStatus m_watchdogStatus = WatchdogStatus.VD_OFF;
        private double m_dbExpTime = 10.0;
        private double m_dbGain = 1.0;
        private GrabMode m_grabMode = GrabMode.GM_CONT;
        private int m_nDuration, m_nDelay;
        private IntIllumMode m_intIllum = IntIllumMode.I_ILL_OFF;
        private ExtIllumMode m_extIllum = ExtIllumMode.E_ILL_OFF;
        private ImageResolution m_resolution = ImageResolution.VGA;
        private int m_nX, m_nY, m_nWidth = 640, m_nHeight = 480;
        private RunningStatus m_runningStatus = RunningStatus.RS_RUN;
        private readonly string[] m_slotNames = new string[SlotCount];
        private readonly byte[][] m_slotFiles = new byte[SlotCount][];
        private int m_curInsp;
        private readonly List<byte[]> m_savedImages = new List<byte[]>();
        private int m_lastWidth, m_lastHeight;

        public VSDSensorConnection(int index, string ipAddress)
        {
            m_addresses[(int)AddressType.ADDR_IP] = ipAddress;
            m_addresses[(int)AddressType.ADDR_SM] = "255.255.255.0";
            m_addresses[(int)AddressType.ADDR_MAC] = string.Format("02-00-00-00-00-{0:X2}", index);
            m_name = "Sensor" + (index + 1);
        }

        private int FrameWidth
        {
            get { return 640 >> (int)m_resolution; }
        }

        private int FrameHeight
        {
            get { return 480 >> (int)m_resolution; }
        }

        private static bool BadSlot(int slot)
        {
            return slot < 0 || slot >= SlotCount;
        }

        public int VSD_Disconnect()
        {
            return VSDClass.S_OK;
        }

        public int VSD_SetWatchDogStatus(WatchdogStatus watchdogStatus)
        {
            m_watchdogStatus = watchdogStatus;
            return VSDClass.S_OK;
        }

        public int VSD_GetWatchDogStatus(ref WatchdogStatus watchdogStatus)
        {
            watchdogStatus = m_watchdogStatus;
            return VSDClass.S_OK;
        }

        public int VSD_GetModelType(ref string modelType)
        {
            modelType = "Simulated vision sensor (stand-in)";
            return VSDClass.S_OK;
        }

        public int VSD_GetVersion(ref string version)
        {
            version = "stand-in 1.0";
            return VSDClass.S_OK;
        }

        public int VSD_GrabImage(ref int nWidth, ref int nHeight, ref int nBpp, ref int nType, ref IntPtr ptrBuffer, ref int nSize)
        {
            byte level = (byte)Math.Min(255.0, m_dbExpTime * m_dbGain * LevelPerUnit);
            byte[] image = Enumerable.Repeat(level, m_nWidth * m_nHeight).ToArray();
            m_savedImages.Add(image);
            m_lastWidth = m_nWidth;
            m_lastHeight = m_nHeight;
            return VSD_GetDebugImg(ref nWidth, ref nHeight, ref nBpp, ref nType, ref ptrBuffer, ref nSize);
        }

        public int VSD_GetDebugImg(ref int nWidth, ref int nHeight, ref int nBpp, ref int nType, ref IntPtr ptrBuffer, ref int nSize)
        {
            if (m_savedImages.Count == 0)
            {
                return VSDClass.E_FAIL;
            }
            nWidth = m_lastWidth;
            nHeight = m_lastHeight;
            nBpp = 8;
            nType = (int)ImageFormat.IF_RAW;
            return VSDClass.ToBuffer(m_savedImages[m_savedImages.Count - 1], ref ptrBuffer, ref nSize);
        }

        public int VSD_AutoExposure(ref double dbExpTime, ref double dbGain)
        {
            m_dbExpTime = 128 / (m_dbGain * LevelPerUnit);
            dbExpTime = m_dbExpTime;
            dbGain = m_dbGain;
            return VSDClass.S_OK;
        }

        public int VSD_GetExposureTime(ref double dbExpTime)
        {
            dbExpTime = m_dbExpTime;
            return VSDClass.S_OK;
        }

        public int VSD_SetExposureTime(double dbExpTime)
        {
            m_dbExpTime = dbExpTime;
            return VSDClass.S_OK;
        }

        public int VSD_GetGain(ref double dbGain)
        {
            dbGain = m_dbGain;
            return VSDClass.S_OK;
        }

        public int VSD_SetGain(double dbGain)
        {
            m_dbGain = dbGain;
            return VSDClass.S_OK;
        }

        public int VSD_GetGrabMode(ref GrabMode grabMode, ref int nDuration, ref int nDelay)
        {
            grabMode = m_grabMode;
            nDuration = m_nDuration;
            nDelay = m_nDelay;
            return VSDClass.S_OK;
        }

        public int VSD_SetGrabMode(GrabMode grabMode, int nDuration, int nDelay)
        {
            m_grabMode = grabMode;
            m_nDuration = nDuration;
            m_nDelay = nDelay;
            return VSDClass.S_OK;
        }

        public int VSD_GetIntIll(ref IntIllumMode illumMode)
        {
            illumMode = m_intIllum;
            return VSDClass.S_OK;
        }

        public int VSD_SetIntIll(IntIllumMode illumMode)
        {
            m_intIllum = illumMode;
            return VSDClass.S_OK;
        }

        public int VSD_GetExtIll(ref ExtIllumMode illumMode)
        {
            illumMode = m_extIllum;
            return VSDClass.S_OK;
        }

        public int VSD_SetExtIll(ExtIllumMode illumMode)
        {
            m_extIllum = illumMode;
            return VSDClass.S_OK;
        }

        public int VSD_GetResolution(ref ImageResolution imgResolution)
        {
            imgResolution = m_resolution;
            return VSDClass.S_OK;
        }

        public int VSD_SetResolution(ImageResolution imgResolution)
        {
            m_resolution = imgResolution;
            return VSD_SetWindowingRegion(0, 0, FrameWidth, FrameHeight);
        }

        public int VSD_GetWindowingRegion(ref int nX, ref int nY, ref int nWidth, ref int nHeight)
        {
            nX = m_nX;
            nY = m_nY;
            nWidth = m_nWidth;
            nHeight = m_nHeight;
            return VSDClass.S_OK;
        }

        public int VSD_SetWindowingRegion(int nX, int nY, int nWidth, int nHeight)
        {
            if (nX < 0 || nY < 0 || nWidth <= 0 || nHeight <= 0 || nX + nWidth > FrameWidth || nY + nHeight > FrameHeight)
            {
                return VSDClass.E_INVALIDARG;
            }
            m_nX = nX;
            m_nY = nY;
            m_nWidth = nWidth;
            m_nHeight = nHeight;
            return VSDClass.S_OK;
        }

        public int VSD_GetAddress(AddressType addressType, ref string address)
        {
            address = m_addresses[(int)addressType];
            return VSDClass.S_OK;
        }

        public int VSD_SetAddress(AddressType addressType, string address)
        {
            m_addresses[(int)addressType] = address;
            return VSDClass.S_OK;
        }

        public int VSD_GetName(ref string name)
        {
            name = m_name;
            return VSDClass.S_OK;
        }

        public int VSD_SetName(string name)
        {
            m_name = name;
            return VSDClass.S_OK;
        }

        public int VSD_GetRunningStatus(ref RunningStatus runningStatus)
        {
            runningStatus = m_runningStatus;
            return VSDClass.S_OK;
        }

        public int VSD_SetRunningStatus(RunningStatus runningStatus)
        {
            m_runningStatus = runningStatus;
            return VSDClass.S_OK;
        }

        public int VSD_GetInspList(ref IntPtr ptrBuffer, ref int nCount)
        {
            nCount = SlotCount;
            ptrBuffer = VSDClass.ToBlock(Enumerable.Range(0, SlotCount).Select(i => new InspectionpSlot
            {
                name = m_slotNames[i],
                slotStatus = m_slotFiles[i] == null ? SlotStatus.SS_EMPTY : SlotStatus.SS_FILLED
            }).ToArray());
            return VSDClass.S_OK;
        }

        public int VSD_GetInspection(int slot, string filename)
        {
            if (BadSlot(slot))
            {
                return VSDClass.E_INVALIDARG;
            }
            if (m_slotFiles[slot] == null)
            {
                return VSDClass.E_FAIL;
            }
            File.WriteAllBytes(filename, m_slotFiles[slot]);
            return VSDClass.S_OK;
        }

        public int VSD_SetInspection(int slot, string filename)
        {
            if (BadSlot(slot))
            {
                return VSDClass.E_INVALIDARG;
            }
            m_slotFiles[slot] = File.ReadAllBytes(filename);
            m_slotNames[slot] = Path.GetFileName(filename);
            return VSDClass.S_OK;
        }

        public int VSD_DeleteInspection(int slot)
        {
            if (BadSlot(slot))
            {
                return VSDClass.E_INVALIDARG;
            }
            m_slotFiles[slot] = null;
            m_slotNames[slot] = null;
            return VSDClass.S_OK;
        }

        public int VSD_GetCurInsp(ref int slot)
        {
            slot = m_curInsp;
            return VSDClass.S_OK;
        }

        public int VSD_SetCurInsp(int slot)
        {
            if (BadSlot(slot))
            {
                return VSDClass.E_INVALIDARG;
            }
            if (m_slotFiles[slot] == null)
            {
                return VSDClass.E_FAIL;
            }
            m_curInsp = slot;
            return VSDClass.S_OK;
        }

        private string ResultText()
        {
            double mean = m_savedImages.Count == 0 ? 0 : m_savedImages[m_savedImages.Count - 1].Average(b => b);
            return string.Format("inspection={0};mean={1:0.#}", m_slotNames[m_curInsp], mean);
        }

        public int VSD_GetDebugResult(ref IntPtr ptrBuffer, ref int size)
        {
            string text = string.Format("{0};window={1},{2},{3}x{4}", ResultText(), m_nX, m_nY, m_nWidth, m_nHeight);
            return VSDClass.ToBuffer(Encoding.ASCII.GetBytes(text), ref ptrBuffer, ref size);
        }

        public int VSD_GetResult(ref IntPtr ptrBuffer, ref int size)
        {
            return VSDClass.ToBuffer(Encoding.ASCII.GetBytes(ResultText()), ref ptrBuffer, ref size);
        }

        public int VSD_GetStatistics(ref IntPtr ptrBuffer, ref int size)
        {
            return VSDClass.ToBuffer(Encoding.ASCII.GetBytes("grabbed=" + m_savedImages.Count), ref ptrBuffer, ref size);
        }

        public int VSD_GetSavedImageCount(ref int nCount)
        {
            nCount = m_savedImages.Count;
            return VSDClass.S_OK;
        }

        public int VSD_GetSavedImage(int nImage, ref IntPtr ptrBuffer, ref int size)
        {
            if (nImage < 0 || nImage >= m_savedImages.Count)
            {
                return VSDClass.E_INVALIDARG;
            }
            return VSDClass.ToBuffer(m_savedImages[nImage], ref ptrBuffer, ref size);
        }
    }
}
