using System;
using System.Runtime.InteropServices;

namespace VSDClassLib
{
    /// <summary>
    /// Thin wrapper over one sensor session. Every method returns the native status code unchanged,
    /// so callers must check it before trusting any out value.
    /// </summary>
    public class VSDConnection
    {
        /// <summary>
        /// Never null-checked here. If Connect failed, this may be null and every call below will
        /// throw NullReferenceException.
        /// </summary>
        public IVSDConnection m_ivsdConnection;

        public int Disconnect()
        {
            return m_ivsdConnection.VSD_Disconnect();
        }

        public int SetWatchDogStatus(WatchdogStatus watchdogStatus)
        {
            return m_ivsdConnection.VSD_SetWatchDogStatus(watchdogStatus);
        }

        public int GetWatchDogStatus(out WatchdogStatus watchdogStatus)
        {
            // Out parameters must be assigned before being passed by ref. These defaults are what
            // the caller sees if the native side leaves the value unwritten.
            watchdogStatus = WatchdogStatus.VD_OFF;
            return m_ivsdConnection.VSD_GetWatchDogStatus(ref watchdogStatus);
        }

        public int GetModelType(out string modelType)
        {
            modelType = null;
            return m_ivsdConnection.VSD_GetModelType(ref modelType);
        }

        public int GetVersion(out string version)
        {
            version = null;
            return m_ivsdConnection.VSD_GetVersion(ref version);
        }

        public int GrabImage(out int nWidth, out int nHeight, out int nBpp, out int nType, out IntPtr ptrBuffer, out int nSize)
        {
            nWidth = nHeight = nBpp = nType = nSize = 0;
            ptrBuffer = IntPtr.Zero;
            // The returned pointer addresses native memory. It stays valid only as long as the
            // native side keeps it, and nSize gives its length in bytes.
            return m_ivsdConnection.VSD_GrabImage(ref nWidth, ref nHeight, ref nBpp, ref nType, ref ptrBuffer, ref nSize);
        }

        public int GetDebugImg(out int nWidth, out int nHeight, out int nBpp, out int nType, out IntPtr ptrBuffer, out int nSize)
        {
            nWidth = nHeight = nBpp = nType = nSize = 0;
            ptrBuffer = IntPtr.Zero;
            return m_ivsdConnection.VSD_GetDebugImg(ref nWidth, ref nHeight, ref nBpp, ref nType, ref ptrBuffer, ref nSize);
        }

        public int AutoExposure(out double dbExpTime, out double dbGain)
        {
            dbExpTime = dbGain = 0;
            return m_ivsdConnection.VSD_AutoExposure(ref dbExpTime, ref dbGain);
        }

        public int GetExposureTime(out double dbExpTime)
        {
            dbExpTime = 0;
            return m_ivsdConnection.VSD_GetExposureTime(ref dbExpTime);
        }

        public int SetExposureTime(double dbExpTime)
        {
            return m_ivsdConnection.VSD_SetExposureTime(dbExpTime);
        }

        public int GetGain(out double dbGain)
        {
            dbGain = 0;
            return m_ivsdConnection.VSD_GetGain(ref dbGain);
        }

        public int SetGain(double dbGain)
        {
            return m_ivsdConnection.VSD_SetGain(dbGain);
        }

        public int GetGrabMode(out GrabMode grabMode, out int nDuration, out int nDelay)
        {
            grabMode = GrabMode.GM_CONT;
            nDuration = nDelay = 0;
            return m_ivsdConnection.VSD_GetGrabMode(ref grabMode, ref nDuration, ref nDelay);
        }

        public int SetGrabMode(GrabMode grabMode, int nDuration, int nDelay)
        {
            return m_ivsdConnection.VSD_SetGrabMode(grabMode, nDuration, nDelay);
        }

        public int GetIntIll(out IntIllumMode illumMode)
        {
            illumMode = IntIllumMode.I_ILL_OFF;
            return m_ivsdConnection.VSD_GetIntIll(ref illumMode);
        }

        public int SetIntIll(IntIllumMode illumMode)
        {
            return m_ivsdConnection.VSD_SetIntIll(illumMode);
        }

        public int GetExtIll(out ExtIllumMode illumMode)
        {
            illumMode = ExtIllumMode.E_ILL_OFF;
            return m_ivsdConnection.VSD_GetExtIll(ref illumMode);
        }

        public int SetExtIll(ExtIllumMode illumMode)
        {
            return m_ivsdConnection.VSD_SetExtIll(illumMode);
        }

        public int GetResolution(out ImageResolution imgResolution)
        {
            imgResolution = ImageResolution.VGA;
            return m_ivsdConnection.VSD_GetResolution(ref imgResolution);
        }

        public int SetResolution(ImageResolution imgResolution)
        {
            return m_ivsdConnection.VSD_SetResolution(imgResolution);
        }

        public int GetWindowingRegion(out int nX, out int nY, out int nWidth, out int nHeight)
        {
            nX = nY = nWidth = nHeight = 0;
            return m_ivsdConnection.VSD_GetWindowingRegion(ref nX, ref nY, ref nWidth, ref nHeight);
        }

        public int SetWindowingRegion(int nX, int nY, int nWidth, int nHeight)
        {
            return m_ivsdConnection.VSD_SetWindowingRegion(nX, nY, nWidth, nHeight);
        }

        public int GetAddress(AddressType addressType, out string address)
        {
            address = null;
            return m_ivsdConnection.VSD_GetAddress(addressType, ref address);
        }

        public int SetAddress(AddressType addressType, string address)
        {
            return m_ivsdConnection.VSD_SetAddress(addressType, address);
        }

        public int GetName(out string name)
        {
            name = null;
            return m_ivsdConnection.VSD_GetName(ref name);
        }

        public int SetName(string name)
        {
            return m_ivsdConnection.VSD_SetName(name);
        }

        public int GetRunningStatus(out RunningStatus runningStatus)
        {
            runningStatus = RunningStatus.RS_RUN;
            return m_ivsdConnection.VSD_GetRunningStatus(ref runningStatus);
        }

        public int SetRunningStatus(RunningStatus runningStatus)
        {
            return m_ivsdConnection.VSD_SetRunningStatus(runningStatus);
        }

        public int GetInspection(int slot, string filename)
        {
            return m_ivsdConnection.VSD_GetInspection(slot, filename);
        }

        public int DeleteInspection(int slot)
        {
            return m_ivsdConnection.VSD_DeleteInspection(slot);
        }

        public int SetInspection(int slot, string filename)
        {
            return m_ivsdConnection.VSD_SetInspection(slot, filename);
        }

        /// <summary>
        /// Copies the native array of slots into managed structs and then frees the native block,
        /// so the returned array never refers to native memory.
        /// </summary>
        public int GetInspList(out InspectionpSlot[] inspectionSlots)
        {
            int nCount = 0;
            IntPtr ptrBuffer = IntPtr.Zero;
            int result = m_ivsdConnection.VSD_GetInspList(ref ptrBuffer, ref nCount);

            // A count of zero gives an empty array and skips the loop.
            inspectionSlots = new InspectionpSlot[nCount];
            IntPtr ptrCurBuffer = ptrBuffer;
            for (int i = 0; i < nCount; i++)
            {
                // PtrToStructure copies the LPStr name into a new managed string, so the entry
                // stays usable after the block is freed.
                inspectionSlots[i] = (InspectionpSlot)Marshal.PtrToStructure(ptrCurBuffer, typeof(InspectionpSlot));
                // Entries are laid out back to back, so the stride is the marshalled struct size,
                // not the managed size.
                ptrCurBuffer += Marshal.SizeOf(inspectionSlots[i]);
            }
            // Freeing must come after the loop, because the loop reads from this block.
            // FreeCoTaskMem on IntPtr.Zero does nothing, so an empty result is harmless here.
            Marshal.FreeCoTaskMem(ptrBuffer);

            return result;
        }

        public int GetCurInsp(out int slot)
        {
            slot = 0;
            return m_ivsdConnection.VSD_GetCurInsp(ref slot);
        }

        public int SetCurInsp(int slot)
        {
            return m_ivsdConnection.VSD_SetCurInsp(slot);
        }

        /// <summary>
        /// The pointer and size are passed through untouched, so the caller owns whatever buffer
        /// comes back.
        /// </summary>
        public int GetDebugResult(ref IntPtr ptrBuffer, ref int size)
        {
            return m_ivsdConnection.VSD_GetDebugResult(ref ptrBuffer, ref size);
        }

        public int GetResult(ref IntPtr ptrBuffer, ref int size)
        {
            return m_ivsdConnection.VSD_GetResult(ref ptrBuffer, ref size);
        }

        public int GetStatistics(ref IntPtr ptrBuffer, ref int size)
        {
            return m_ivsdConnection.VSD_GetStatistics(ref ptrBuffer, ref size);
        }

        public int GetSavedImageCount(out int nCount)
        {
            nCount = 0;
            return m_ivsdConnection.VSD_GetSavedImageCount(ref nCount);
        }

        /// <summary>
        /// nImage picks which saved image to read; GetSavedImageCount gives how many there are.
        /// </summary>
        public int GetSavedImage(int nImage, out IntPtr ptrBuffer, out int size)
        {
            ptrBuffer = IntPtr.Zero;
            size = 0;
            return m_ivsdConnection.VSD_GetSavedImage(nImage, ref ptrBuffer, ref size);
        }

        public VSDConnection(IVSDConnection ivsdConnection)
        {
            this.m_ivsdConnection = ivsdConnection;
        }
    }

    /// <summary>
    /// Entry point. It creates the COM object, finds sensors and opens sessions.
    /// </summary>
    public class VSD
    {
        public VSD()
        {
            // Needs the COM class to be registered on the machine; otherwise the constructor
            // throws COMException.
            this.m_ivsd = (IVSD)new VSDClass();
        }

        public int Connect(string address, out VSDConnection VsdConnection)
        {
            IVSDConnection ivsdConnection = null;
            // The native side fills ivsdConnection only when the connect succeeds.
            int result = m_ivsd.VSD_Connect(address, ref ivsdConnection);
            // A wrapper is always returned, even on failure. Check result before using it.
            VsdConnection = new VSDConnection(ivsdConnection);

            return result;
        }

        /// <summary>
        /// Same copy-then-free pattern as GetInspList. Each FindResult gets managed copies of the
        /// three address strings.
        /// </summary>
        public int FindSensors(out FindResult[] sensors)
        {
            int nCount = 0;
            IntPtr ptrBuffer = IntPtr.Zero;
            int result = m_ivsd.VSD_FindSensors(ref ptrBuffer, ref nCount);
            sensors = new FindResult[nCount];

            IntPtr ptrCurBuffer = ptrBuffer;
            for (int i = 0; i < nCount; i++)
            {
                sensors[i] = (FindResult)Marshal.PtrToStructure(ptrCurBuffer, typeof(FindResult));
                ptrCurBuffer += Marshal.SizeOf(sensors[i]);
            }
            Marshal.FreeCoTaskMem(ptrBuffer);
            return result;
        }

        /// <summary>
        /// Releases memory through the COM task allocator. Pass only pointers that were allocated
        /// that way.
        /// </summary>
        public static void VSDFree(IntPtr ptr)
        {
            Marshal.FreeCoTaskMem(ptr);
        }

        private IVSD m_ivsd;
    }

    /// <summary>
    /// Enum values cross COM as their underlying integers. Reordering members or inserting new ones
    /// changes what the sensor receives.
    /// </summary>
    public enum AddressType
    {
        ADDR_IP,
        ADDR_SM,
        ADDR_MAC
    }

    public enum ConnectionStatus
    {
        VD_CONNECTED,
        VD_DISCONNECTED
    }

    public enum ExtIllumMode
    {
        E_ILL_OFF,
        E_ILL_ON
    }

    /// <summary>
    /// The field order and the LPStr (ANSI char*) marshalling must match the native struct exactly,
    /// because the array is walked using the marshalled size.
    /// </summary>
    public struct FindResult
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string IPAddress;
        [MarshalAs(UnmanagedType.LPStr)]
        public string SubnetMask;
        [MarshalAs(UnmanagedType.LPStr)]
        public string MacAddress;
    }

    public enum FirmwareType
    {
        FW_STD,
        FW_RESCUE
    }

    public enum GrabMode
    {
        GM_CONT,
        GM_HW_RIS,
        GM_HW_FAL,
        GM_ETH
    }

    /// <summary>
    /// These values are explicit and start at 1, unlike the other enums, so each one keeps its
    /// fixed number regardless of member order.
    /// </summary>
    public enum IOLine
    {
        IO_OUTPUT3 = 1,
        IO_PWR = 2,
        IO_EXTILL = 3,
        IO_OUTPUT1 = 4,
        IO_OUTPUT2 = 5,
        IO_SELIN = 6,
        IO_GND = 7,
        IO_TRIGGER = 8
    }

    public enum IOStatus
    {
        IO_OFF,
        IO_ON
    }

    /// <summary>
    /// The GUID must match the native interface ID, or the cast in the VSD constructor fails.
    /// </summary>
    [
        ComImport,
        Guid("A77A8E1F-C4B2-47b3-A2D4-C2AE23AC4CE2"),
        TypeLibType(TypeLibTypeFlags.FDual),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface IVSD
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, which is why the wrappers
        /// can pass it straight through.
        /// </summary>
        [PreserveSig]
        int VSD_Connect([MarshalAs(UnmanagedType.LPStr), In]string address, [MarshalAs(UnmanagedType.Interface), In, Out]ref IVSDConnection IVsdConnection);
        [PreserveSig]
        int VSD_FindSensors(ref IntPtr ptrBuffer, ref int nCount);
    }

    /// <summary>
    /// Method order in this interface defines the vtable slots. Adding, removing or reordering
    /// methods breaks calls into the native object.
    /// </summary>
    [
        ComImport,
        Guid("87111FFF-CE45-40f3-8C20-00AC4F83C5AD"),
        TypeLibType(TypeLibTypeFlags.FDual),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface IVSDConnection
    {
        [PreserveSig]
        int VSD_Disconnect();
        [PreserveSig]
        int VSD_SetWatchDogStatus(WatchdogStatus watchdogStatus);
        [PreserveSig]
        int VSD_GetWatchDogStatus(ref WatchdogStatus watchdogStatus);
        /// <summary>
        /// The ref LPStr is marshalled as an ANSI char*, and the returned text is copied into a
        /// managed string.
        /// </summary>
        [PreserveSig]
        int VSD_GetModelType([MarshalAs(UnmanagedType.LPStr)]ref string modelType);
        [PreserveSig]
        int VSD_GetVersion([MarshalAs(UnmanagedType.LPStr)]ref string version);
        [PreserveSig]
        int VSD_GrabImage(ref int nWidth, ref int nHeight, ref int nBpp, ref int nType, ref IntPtr ptrBuffer, ref int nSize);
        [PreserveSig]
        int VSD_GetDebugImg(ref int nWidth, ref int nHeight, ref int nBpp, ref int nType, ref IntPtr ptrBuffer, ref int nSize);
        [PreserveSig]
        int VSD_AutoExposure(ref double dbExpTime, ref double dbGain);
        [PreserveSig]
        int VSD_GetExposureTime(ref double dbExpTime);
        [PreserveSig]
        int VSD_SetExposureTime(double dbExpTime);
        [PreserveSig]
        int VSD_GetGain(ref double dbGain);
        [PreserveSig]
        int VSD_SetGain(double dbGain);
        [PreserveSig]
        int VSD_GetGrabMode(ref GrabMode grabMode, ref int nDuration, ref int nDelay);
        [PreserveSig]
        int VSD_SetGrabMode(GrabMode grabMode, int nDuration, int nDelay);
        [PreserveSig]
        int VSD_GetIntIll(ref IntIllumMode illumMode);
        [PreserveSig]
        int VSD_SetIntIll(IntIllumMode illumMode);
        [PreserveSig]
        int VSD_GetExtIll(ref ExtIllumMode illumMode);
        [PreserveSig]
        int VSD_SetExtIll(ExtIllumMode illumMode);
        [PreserveSig]
        int VSD_GetResolution(ref ImageResolution imgResolution);
        [PreserveSig]
        int VSD_SetResolution(ImageResolution imgResolution);
        [PreserveSig]
        int VSD_GetWindowingRegion(ref int nX, ref int nY, ref int nWidth, ref int nHeight);
        [PreserveSig]
        int VSD_SetWindowingRegion(int nX, int nY, int nWidth, int nHeight);
        [PreserveSig]
        int VSD_GetAddress(AddressType addressType, [MarshalAs(UnmanagedType.LPStr)] ref string address);
        [PreserveSig]
        int VSD_SetAddress(AddressType addressType, [MarshalAs(UnmanagedType.LPStr)] string address);
        [PreserveSig]
        int VSD_GetName([MarshalAs(UnmanagedType.LPStr)]ref string name);
        [PreserveSig]
        int VSD_SetName([MarshalAs(UnmanagedType.LPStr)] string name);
        [PreserveSig]
        int VSD_GetRunningStatus(ref RunningStatus runningStatus);
        [PreserveSig]
        int VSD_SetRunningStatus(RunningStatus runningStatus);
        [PreserveSig]
        int VSD_GetInspList(ref IntPtr ptrBuffer, ref int nCount);
        [PreserveSig]
        int VSD_GetInspection(int slot, [MarshalAs(UnmanagedType.LPStr)] string filename);
        [PreserveSig]
        int VSD_SetInspection(int slot, [MarshalAs(UnmanagedType.LPStr)] string filename);
        [PreserveSig]
        int VSD_DeleteInspection(int slot);
        [PreserveSig]
        int VSD_GetCurInsp(ref int slot);
        [PreserveSig]
        int VSD_SetCurInsp(int slot);
        [PreserveSig]
        int VSD_GetDebugResult(ref IntPtr ptrBuffer, ref int size);
        [PreserveSig]
        int VSD_GetResult(ref IntPtr ptrBuffer, ref int size);
        [PreserveSig]
        int VSD_GetStatistics(ref IntPtr ptrBuffer, ref int size);
        [PreserveSig]
        int VSD_GetSavedImageCount(ref int nCount);
        [PreserveSig]
        int VSD_GetSavedImage(int nImage, ref IntPtr ptrBuffer, ref int size);
    }

    public enum ImageFormat
    {
        IF_BMP,
        IF_RAW,
        IF_JPG
    }

    public enum ImageResolution
    {
        VGA,
        QVGA,
        QQVGA,
    }

    /// <summary>
    /// Layout must mirror the native slot record: an ANSI name pointer followed by the integer
    /// status.
    /// </summary>
    public struct InspectionpSlot
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string name;
        public SlotStatus slotStatus;
    }

    public enum IntIllumMode
    {
        I_ILL_OFF,
        I_ILL_ON,
        I_ILL_PWR
    }

    public enum RunningStatus
    {
        RS_RUN,
        RS_LIVE,
        RS_IDLE
    }

    public enum SlotStatus
    {
        SS_EMPTY,
        SS_FILLED
    }

    public enum WatchdogStatus
    {
        VD_OFF,
        VD_ON
    }
}
