using System;
using VSDClassLib;

namespace VSDExample
{
    /// <summary>
    /// One session with the sensor at the address given: find, connect, grab, list slots, disconnect.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 for wrong usage, 1 when the connect or the disconnect fails, 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VSDExample SENSOR_ADDRESS");
                return 2;
            }
            VSD vsd = new VSD();
            FindResult[] sensors;
            Failed("FindSensors", vsd.FindSensors(out sensors));
            Console.WriteLine("{0} sensor(s) found", sensors.Length);
            foreach (FindResult sensor in sensors)
            {
                Console.WriteLine("  {0}  mask {1}  MAC {2}", sensor.IPAddress, sensor.SubnetMask, sensor.MacAddress);
            }

            VSDConnection connection;
            // A failed connect ends the run, since every later call needs the connection.
            if (Failed("Connect to " + args[0], vsd.Connect(args[0], out connection)))
            {
                return 1;
            }
            string modelType, version;
            // Failures from here until the disconnect are only printed, and the session goes on.
            if (!Failed("GetModelType", connection.GetModelType(out modelType)))
            {
                Console.WriteLine("Model: {0}", modelType);
            }
            if (!Failed("GetVersion", connection.GetVersion(out version)))
            {
                Console.WriteLine("Version: {0}", version);
            }

            int nWidth, nHeight, nBpp, nType, nSize;
            IntPtr ptrImage;
            if (!Failed("GrabImage", connection.GrabImage(out nWidth, out nHeight, out nBpp, out nType, out ptrImage, out nSize)))
            {
                Console.WriteLine("Image: {0}x{1}, {2} bpp, {3} bytes", nWidth, nHeight, nBpp, nSize);
                // The caller owns the image buffer, so it is freed once printed, and only after a
                // successful grab.
                VSD.VSDFree(ptrImage);
            }

            InspectionpSlot[] slots;
            Failed("GetInspList", connection.GetInspList(out slots));
            for (int i = 0; i < slots.Length; i++)
            {
                Console.WriteLine("Slot {0}: {1} {2}", i, slots[i].slotStatus, slots[i].name);
            }
            if (Failed("Disconnect", connection.Disconnect()))
            {
                return 1;
            }
            Console.WriteLine("Disconnected");
            return 0;
        }

        /// <summary>
        /// Any nonzero result counts as a failure. A negative HRESULT prints as its 32-bit pattern,
        /// e.g. E_FAIL as 0x80004005.
        /// </summary>
        private static bool Failed(string call, int result)
        {
            if (result != 0)
            {
                Console.WriteLine("{0} failed: 0x{1:X8}", call, result);
            }
            return result != 0;
        }
    }
}
