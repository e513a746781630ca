using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using VSDClassLib;
using Xunit;

/// <summary>
/// xUnit creates a new instance for every test, so each test has its own VSD.
/// </summary>
public class VSDClassLibTests
{
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int E_INVALIDARG = unchecked((int)0x80070057);

    private readonly VSD m_vsd = new VSD();

    private VSDConnection Connect(string address = "127.0.0.1")
    {
        VSDConnection connection;
        Assert.Equal(0, m_vsd.Connect(address, out connection));
        return connection;
    }

    private delegate int TextCall(ref IntPtr ptrBuffer, ref int size);

    /// <summary>
    /// The text buffer carries no terminator, so its length is passed explicitly. The buffer is
    /// freed once it has been copied into the string.
    /// </summary>
    private static string ReadText(TextCall call)
    {
        IntPtr ptrBuffer = IntPtr.Zero;
        int size = 0;
        Assert.Equal(0, call(ref ptrBuffer, ref size));
        string text = Marshal.PtrToStringAnsi(ptrBuffer, size);
        VSD.VSDFree(ptrBuffer);
        return text;
    }

    [Fact]
    public void FindSensorsReturnsBothSensors()
    {
        FindResult[] sensors;
        Assert.Equal(0, m_vsd.FindSensors(out sensors));
        // This holds only while VSD_SENSORS is unset, which gives the two default addresses.
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, sensors.Select(s => s.IPAddress));
        Assert.All(sensors, s => Assert.Equal("255.255.255.0", s.SubnetMask));
        Assert.NotEqual(sensors[0].MacAddress, sensors[1].MacAddress);
    }

    [Fact]
    public void ConnectAndDisconnect()
    {
        Assert.Equal(0, Connect("127.0.0.2").Disconnect());
        VSDConnection connection;
        Assert.Equal(E_FAIL, m_vsd.Connect("127.0.0.9", out connection));
        // A failed connect still hands back a connection object, but with no inner connection.
        Assert.Null(connection.m_ivsdConnection);
    }

    [Fact]
    public void ModelTypeAndVersion()
    {
        VSDConnection connection = Connect();
        string modelType, version;
        Assert.Equal(0, connection.GetModelType(out modelType));
        Assert.Equal(0, connection.GetVersion(out version));
        Assert.NotEmpty(modelType);
        Assert.NotEmpty(version);
    }

    [Fact]
    public void WatchdogReadsBack()
    {
        VSDConnection connection = Connect();
        WatchdogStatus status;
        Assert.Equal(0, connection.SetWatchDogStatus(WatchdogStatus.VD_ON));
        Assert.Equal(0, connection.GetWatchDogStatus(out status));
        Assert.Equal(WatchdogStatus.VD_ON, status);
    }

    [Fact]
    public void GrabImageAndDebugImageGiveTheSameFrame()
    {
        VSDConnection connection = Connect();
        int w, h, bpp, type, size, w2, h2, bpp2, type2, size2;
        IntPtr ptrImage, ptrDebug;
        Assert.Equal(0, connection.GrabImage(out w, out h, out bpp, out type, out ptrImage, out size));
        Assert.Equal(new[] { 640, 480, 8, (int)ImageFormat.IF_RAW, 640 * 480 }, new[] { w, h, bpp, type, size });
        Assert.Equal(0, connection.GetDebugImg(out w2, out h2, out bpp2, out type2, out ptrDebug, out size2));
        Assert.Equal(new[] { w, h, bpp, type, size }, new[] { w2, h2, bpp2, type2, size2 });
        byte[] image = new byte[size], debug = new byte[size];
        Marshal.Copy(ptrImage, image, 0, size);
        Marshal.Copy(ptrDebug, debug, 0, size);
        Assert.Equal(image, debug);
        // The debug image is a separate copy of the same frame, so each pointer must be freed on
        // its own.
        Assert.NotEqual(ptrImage, ptrDebug);
        VSD.VSDFree(ptrImage);
        VSD.VSDFree(ptrDebug);
    }

    [Fact]
    public void ExposureAndGain()
    {
        VSDConnection connection = Connect();
        double dbExpTime, dbGain, dbReadExpTime, dbReadGain;
        Assert.Equal(0, connection.SetGain(2.0));
        // Auto exposure keeps the gain and picks only the exposure time: 128 / (2 x 4) = 16 under
        // the simulated level of 4 per unit.
        Assert.Equal(0, connection.AutoExposure(out dbExpTime, out dbGain));
        Assert.Equal(0, connection.GetExposureTime(out dbReadExpTime));
        Assert.Equal(0, connection.GetGain(out dbReadGain));
        Assert.Equal(new[] { dbExpTime, 2.0 }, new[] { dbReadExpTime, dbReadGain });

        Assert.Equal(0, connection.SetExposureTime(12.5));
        connection.GetExposureTime(out dbReadExpTime);
        Assert.Equal(12.5, dbReadExpTime);
    }

    [Fact]
    public void GrabModeResolutionAndWindow()
    {
        VSDConnection connection = Connect();
        GrabMode grabMode;
        int nDuration, nDelay, x, y, w, h, bpp, type, size;
        ImageResolution resolution;
        Assert.Equal(0, connection.SetGrabMode(GrabMode.GM_HW_RIS, 20, 5));
        Assert.Equal(0, connection.GetGrabMode(out grabMode, out nDuration, out nDelay));
        Assert.Equal((GrabMode.GM_HW_RIS, 20, 5), (grabMode, nDuration, nDelay));

        // Setting the resolution resets the window to the full frame, 320x240 for QVGA.
        Assert.Equal(0, connection.SetResolution(ImageResolution.QVGA));
        Assert.Equal(0, connection.GetResolution(out resolution));
        Assert.Equal(ImageResolution.QVGA, resolution);
        connection.GetWindowingRegion(out x, out y, out w, out h);
        Assert.Equal((0, 0, 320, 240), (x, y, w, h));

        Assert.Equal(0, connection.SetWindowingRegion(10, 20, 100, 50));
        connection.GetWindowingRegion(out x, out y, out w, out h);
        Assert.Equal((10, 20, 100, 50), (x, y, w, h));
        IntPtr ptrImage;
        Assert.Equal(0, connection.GrabImage(out w, out h, out bpp, out type, out ptrImage, out size));
        // The grab follows the window, not the frame: 100 x 50 at 8 bpp gives 5000 bytes.
        Assert.Equal((100, 50, 5000), (w, h, size));
        VSD.VSDFree(ptrImage);
    }

    [Fact]
    public void IlluminationReadsBack()
    {
        VSDConnection connection = Connect();
        IntIllumMode intIllum;
        ExtIllumMode extIllum;
        Assert.Equal(0, connection.SetIntIll(IntIllumMode.I_ILL_PWR));
        Assert.Equal(0, connection.SetExtIll(ExtIllumMode.E_ILL_ON));
        connection.GetIntIll(out intIllum);
        connection.GetExtIll(out extIllum);
        Assert.Equal((IntIllumMode.I_ILL_PWR, ExtIllumMode.E_ILL_ON), (intIllum, extIllum));
    }

    [Fact]
    public void NewAddressIsFoundAndConnectedAndKeepsTheName()
    {
        VSDConnection connection = Connect();
        string address, name;
        Assert.Equal(0, connection.SetName("Line 4"));
        Assert.Equal(0, connection.SetAddress(AddressType.ADDR_IP, "127.0.0.5"));
        Assert.Equal(0, connection.GetAddress(AddressType.ADDR_IP, out address));
        Assert.Equal("127.0.0.5", address);
        connection.Disconnect();

        FindResult[] sensors;
        m_vsd.FindSensors(out sensors);
        // The new address replaces the old one in the same list position. The old address no
        // longer connects, and the same sensor still has its name.
        Assert.Equal(new[] { "127.0.0.5", "127.0.0.2" }, sensors.Select(s => s.IPAddress));
        VSDConnection other;
        Assert.Equal(E_FAIL, m_vsd.Connect("127.0.0.1", out other));
        Assert.Equal(0, Connect("127.0.0.5").GetName(out name));
        Assert.Equal("Line 4", name);
    }

    [Fact]
    public void RunningStatusReadsBack()
    {
        VSDConnection connection = Connect();
        RunningStatus status;
        Assert.Equal(0, connection.SetRunningStatus(RunningStatus.RS_IDLE));
        Assert.Equal(0, connection.GetRunningStatus(out status));
        Assert.Equal(RunningStatus.RS_IDLE, status);
    }

    [Fact]
    public void InspectionSlots()
    {
        VSDConnection connection = Connect();
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        try
        {
            string first = Path.Combine(dir, "first.insp"), second = Path.Combine(dir, "second.insp");
            File.WriteAllBytes(first, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(second, new byte[] { 4, 5 });
            Assert.Equal(0, connection.SetInspection(2, first));
            Assert.Equal(0, connection.SetInspection(5, second));

            InspectionpSlot[] slots;
            Assert.Equal(0, connection.GetInspList(out slots));
            Assert.Equal(8, slots.Length);
            Assert.Equal(("first.insp", SlotStatus.SS_FILLED), (slots[2].name, slots[2].slotStatus));
            Assert.Equal(("second.insp", SlotStatus.SS_FILLED), (slots[5].name, slots[5].slotStatus));
            // Eight slots with two filled leaves six empty.
            Assert.Equal(6, slots.Count(s => s.slotStatus == SlotStatus.SS_EMPTY));

            string copy = Path.Combine(dir, "copy.insp");
            Assert.Equal(0, connection.GetInspection(5, copy));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(copy));

            int slot;
            Assert.Equal(0, connection.SetCurInsp(5));
            Assert.Equal(0, connection.GetCurInsp(out slot));
            Assert.Equal(5, slot);

            Assert.Equal(0, connection.DeleteInspection(5));
            connection.GetInspList(out slots);
            Assert.Equal(SlotStatus.SS_EMPTY, slots[5].slotStatus);
            // Slot 5 is still a valid index, so an empty slot gives E_FAIL rather than
            // E_INVALIDARG.
            Assert.Equal(E_FAIL, connection.GetInspection(5, copy));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ResultsReflectTheSensorState()
    {
        VSDConnection connection = Connect();
        string file = Path.GetTempFileName();
        // GetTempFileName creates an empty file. A zero-byte inspection still marks the slot
        // filled, and the slot keeps its own copy, so the file can be deleted at once.
        connection.SetInspection(1, file);
        connection.SetCurInsp(1);
        File.Delete(file);
        connection.SetWindowingRegion(0, 0, 64, 48);
        int w, h, bpp, type, size;
        IntPtr ptrImage;
        connection.GrabImage(out w, out h, out bpp, out type, out ptrImage, out size);
        VSD.VSDFree(ptrImage);

        string result = ReadText(connection.GetResult);
        string debugResult = ReadText(connection.GetDebugResult);
        string statistics = ReadText(connection.GetStatistics);
        Assert.Contains(Path.GetFileName(file), result);
        // The mean grey level is exposure 10 x gain 1 x 4 = 40 with the defaults.
        Assert.Contains("40", result);
        // The debug result is the plain result with the window appended.
        Assert.StartsWith(result, debugResult);
        Assert.Contains("64x48", debugResult);
        // Statistics count the grabs, one here.
        Assert.Contains("1", statistics);
    }

    [Fact]
    public void EachGrabIsSaved()
    {
        VSDConnection connection = Connect();
        int w, h, bpp, type, size, nCount;
        IntPtr ptrImage;
        connection.GrabImage(out w, out h, out bpp, out type, out ptrImage, out size);
        VSD.VSDFree(ptrImage);
        // QQVGA resets the window to 160x120. Each saved image keeps the size it was grabbed at,
        // and index 2 is past the two saved images.
        connection.SetResolution(ImageResolution.QQVGA);
        connection.GrabImage(out w, out h, out bpp, out type, out ptrImage, out size);
        VSD.VSDFree(ptrImage);

        Assert.Equal(0, connection.GetSavedImageCount(out nCount));
        Assert.Equal(2, nCount);
        Assert.Equal(0, connection.GetSavedImage(0, out ptrImage, out size));
        Assert.Equal(640 * 480, size);
        VSD.VSDFree(ptrImage);
        Assert.Equal(0, connection.GetSavedImage(1, out ptrImage, out size));
        Assert.Equal(160 * 120, size);
        VSD.VSDFree(ptrImage);
        Assert.Equal(E_INVALIDARG, connection.GetSavedImage(2, out ptrImage, out size));
    }
}
