/*
 * Finds a Precision Touchpad among the raw input devices, registers a window for its raw input,
 * and turns each WM_INPUT report into finger contacts measured in millimeters on the pad. The
 * constructor runs the device search, and Register must succeed before the window receives input
 * that GetContacts can decode. GetContacts reads the raw input into a reused buffer and gets a
 * TouchpadDevice for the sending device handle, building and caching it on first use. It then
 * decodes each HID report through the HID parser using that device's preparsed data.
 * TouchpadDevice holds the finger link collections, a reusable usage buffer and a millimeter scale
 * per axis, all read once from the descriptor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace vtkControl
{
    //Reads Precision Touchpad input through the Windows Raw Input and HID APIs.
    //The finger coordinates are converted from touch units to millimeters on
    //the pad using the physical size reported by the device.
    internal class PrecisionTouchpad
    {
        /// <summary>
        /// Raw input and HID constants passed to the user32 and hid.dll calls. RIM_TYPEHID is
        /// compared with the type in the device list, in the device info and at the start of each
        /// raw input buffer.
        /// </summary>
        private const int RIDEV_INPUTSINK = 0x00000100;
        private const int RID_INPUT = 0x10000003;
        private const int RIDI_DEVICEINFO = 0x2000000b;
        private const int RIDI_PREPARSEDDATA = 0x20000005;
        private const int RIM_TYPEHID = 2;

        private const int HIDP_INPUT = 0;
        private const int HIDP_STATUS_SUCCESS = 0x00110000;

        /// <summary>
        /// HidP_GetCaps and HidP_GetValueCaps fill plain byte arrays here, so these give the record
        /// sizes and the byte offsets of the fields read with BitConverter. Each value caps record
        /// is VALUE_CAPS_SIZE bytes long, and the field offsets are added to the start of the
        /// record.
        /// </summary>
        private const int CAPS_SIZE = 64;
        private const int CAPS_NUMBER_INPUT_VALUE_CAPS = 48;
        private const int VALUE_CAPS_SIZE = 72;
        private const int VALUE_CAPS_USAGE_PAGE = 0;
        private const int VALUE_CAPS_LINK_COLLECTION = 6;
        private const int VALUE_CAPS_IS_RANGE = 12;
        private const int VALUE_CAPS_UNITS_EXP = 32;
        private const int VALUE_CAPS_UNITS = 36;
        private const int VALUE_CAPS_LOGICAL_MIN = 40;
        private const int VALUE_CAPS_LOGICAL_MAX = 44;
        private const int VALUE_CAPS_PHYSICAL_MIN = 48;
        private const int VALUE_CAPS_PHYSICAL_MAX = 52;
        private const int VALUE_CAPS_USAGE = 56;

        /// <summary>
        /// X and Y are read from the generic page. The tip switch, contact identifier and contact
        /// count come from the digitizer page, and Touch Pad is the top-level usage that is
        /// searched for and registered.
        /// </summary>
        private const ushort USAGE_PAGE_GENERIC = 0x0001;
        private const ushort USAGE_PAGE_DIGITIZER = 0x000d;
        private const ushort USAGE_TOUCH_PAD = 0x0005;
        private const ushort USAGE_X = 0x0030;
        private const ushort USAGE_Y = 0x0031;
        private const ushort USAGE_TIP_SWITCH = 0x0042;
        private const ushort USAGE_CONTACT_IDENTIFIER = 0x0051;
        private const ushort USAGE_CONTACT_COUNT = 0x0054;

        //Reject broken HID descriptions whose physical size is far away from a
        //plausible touchpad.  The default values take effect afterwards.
        private const double _minPadSizeMm = 30;
        /// <summary>
        /// GetMmPerUnit applies this range to each axis separately, so one axis can fall back to
        /// its default while the other keeps its reported size.
        /// </summary>
        private const double _maxPadSizeMm = 250;

        //Generic medium size laptop touchpad.  Used when the HID descriptor
        //does not report a usable physical size.
        private const double _defaultPadWidthMm = 100;
        private const double _defaultPadHeightMm = 60;

        /// <summary>
        /// Set only by the constructor. Register refuses to work when it is false, while
        /// GetContacts does not check it.
        /// </summary>
        private bool _found;
        /// <summary>
        /// Reused between GetContacts calls and replaced by a larger array when an input does not
        /// fit, so it only grows.
        /// </summary>
        private byte[] _rawInputBuffer;
        /// <summary>
        /// Cache keyed by the raw input device handle. A handle whose description failed to load is
        /// stored with a null value and is not retried.
        /// </summary>
        private Dictionary<IntPtr, TouchpadDevice> _devices;
        /// <summary>
        /// Cleared at the start of each GetContacts call and copied out with ToArray, so a returned
        /// array stays valid after the next call.
        /// </summary>
        private List<TouchContact> _contacts;

        /// <summary>
        /// Sequential layout lets the array marshal as the native registration records; its size is
        /// passed with Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort UsagePage;
            public ushort Usage;
            public int Flags;
            public IntPtr WindowHandle;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICELIST
        {
            public IntPtr Device;
            public int Type;
        }

        /// <summary>
        /// Used only for its size, which GetRawInputData takes as the header size argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public int Type;
            public int Size;
            public IntPtr Device;
            public IntPtr Param;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(
            RAWINPUTDEVICE[] rawInputDevices,
            uint numDevices,
            uint size);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputDeviceList(
            [In, Out] RAWINPUTDEVICELIST[] rawInputDeviceList,
            ref uint numDevices,
            uint size);

        /// <summary>
        /// The byte[] overload serves the device info query and, with a null array, the preparsed
        /// data size query. The IntPtr overload below writes the preparsed data into unmanaged
        /// memory.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetRawInputDeviceInfo(
            IntPtr device,
            int command,
            [In, Out] byte[] data,
            ref int size);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetRawInputDeviceInfo(
            IntPtr device,
            int command,
            IntPtr data,
            ref int size);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetRawInputData(
            IntPtr rawInput,
            int command,
            [In, Out] byte[] data,
            ref int size,
            int headerSize);

        [DllImport("hid.dll")]
        private static extern int HidP_GetCaps(
            IntPtr preparsedData,
            [In, Out] byte[] capabilities);

        [DllImport("hid.dll")]
        private static extern int HidP_GetValueCaps(
            int reportType,
            [In, Out] byte[] valueCaps,
            ref ushort length,
            IntPtr preparsedData);

        [DllImport("hid.dll")]
        private static extern int HidP_GetUsageValue(
            int reportType,
            ushort usagePage,
            ushort linkCollection,
            ushort usage,
            out uint usageValue,
            IntPtr preparsedData,
            byte[] report,
            int reportLength);

        [DllImport("hid.dll")]
        private static extern int HidP_GetUsages(
            int reportType,
            ushort usagePage,
            ushort linkCollection,
            [In, Out] ushort[] usageList,
            ref int usageLength,
            IntPtr preparsedData,
            byte[] report,
            int reportLength);

        [DllImport("hid.dll")]
        private static extern int HidP_MaxUsageListLength(
            int reportType,
            ushort usagePage,
            IntPtr preparsedData);

        public bool Found
        {
            get
            {
                return _found;
            }
        }

        public PrecisionTouchpad()
        {
            _found = false;
            _rawInputBuffer = new byte[1024];
            _devices = new Dictionary<IntPtr, TouchpadDevice>();
            _contacts = new List<TouchContact>();
            // The search only tells whether any touchpad exists. The device that sends each input
            // is resolved later from the handle inside that input.
            _found = FindTouchpadDevice();
        }

        // Registers the touchpad for background raw input, so touches are
        // also reported while the window does not have the focus.
        public bool Register(IntPtr windowHandle)
        {
            if (!_found || windowHandle == IntPtr.Zero)
            {
                return false;
            }

            // One registration for the Touch Pad top-level collection. RIDEV_INPUTSINK needs a
            // non-zero window handle, which the check above guarantees.
            RAWINPUTDEVICE[] rawInputDevices = new RAWINPUTDEVICE[1];
            rawInputDevices[0].UsagePage = USAGE_PAGE_DIGITIZER;
            rawInputDevices[0].Usage = USAGE_TOUCH_PAD;
            rawInputDevices[0].Flags = RIDEV_INPUTSINK;
            rawInputDevices[0].WindowHandle = windowHandle;

            return RegisterRawInputDevices(
                rawInputDevices,
                1,
                (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        // Returns the fingers touching the pad in the input described by a
        // WM_INPUT rawInput handle.  Returns null when the input cannot be
        // read or does not come from a usable HID touchpad.
        public TouchContact[] GetContacts(IntPtr rawInputHandle)
        {
            // numBytes goes in as the buffer capacity and is updated by GetRawInputData.
            int numBytes = _rawInputBuffer.Length;
            if (GetRawInputData(
                    rawInputHandle,
                    RID_INPUT,
                    _rawInputBuffer,
                    ref numBytes,
                    Marshal.SizeOf(typeof(RAWINPUTHEADER))) <= 0)
            {
                //The buffer is too small for the report.
                numBytes = 0;
                // With a null buffer the call returns 0 and stores the needed size in numBytes.
                // Any other result, or a size that is not positive, ends the call with null.
                if (GetRawInputData(
                        rawInputHandle,
                        RID_INPUT,
                        null,
                        ref numBytes,
                        Marshal.SizeOf(typeof(RAWINPUTHEADER))) != 0 || numBytes <= 0)
                {
                    return null;
                }
                _rawInputBuffer = new byte[numBytes];
                if (GetRawInputData(
                        rawInputHandle,
                        RID_INPUT,
                        _rawInputBuffer,
                        ref numBytes,
                        Marshal.SizeOf(typeof(RAWINPUTHEADER))) <= 0)
                {
                    return null;
                }
            }

            // The first header field is the input type, so mouse and keyboard input is rejected
            // here.
            if (BitConverter.ToInt32(_rawInputBuffer, 0) != RIM_TYPEHID)
            {
                return null;
            }

            // These offsets follow the header layout of a 64-bit process: the device handle at 8,
            // then the two RAWHID size fields at 24 and 28.
            IntPtr deviceHandle = new IntPtr(BitConverter.ToInt64(_rawInputBuffer, 8));
            int reportSize = BitConverter.ToInt32(_rawInputBuffer, 24);
            int reportCount = BitConverter.ToInt32(_rawInputBuffer, 28);
            if (reportSize <= 0 || reportCount <= 0)
            {
                return null;
            }

            // A handle seen for the first time builds its TouchpadDevice from the descriptor. Null
            // means the device description could not be read.
            TouchpadDevice device = GetDevice(deviceHandle);
            if (device == null)
            {
                return null;
            }

            _contacts.Clear();

            //Each report is decoded separately.
            byte[] report = new byte[reportSize];
            for (int reportIndex = 0; reportIndex < reportCount; reportIndex++)
            {
                // Example: with reportSize 12 and reportCount 2, the reports are bytes 32 to 43
                // and 44 to 55. A report that would run past the buffer end stops the loop and
                // keeps the contacts already found.
                int offset = HEADER_SIZE + (reportIndex * reportSize);
                if (offset + reportSize > _rawInputBuffer.Length)
                {
                    break;
                }
                Buffer.BlockCopy(_rawInputBuffer, offset, report, 0, reportSize);
                // The same report array is overwritten for every report; AddContactsFromReport
                // uses it only during the call.
                AddContactsFromReport(device, report);
            }

            return _contacts.ToArray();
        }

        // The HID reports follow the raw input header and the two size fields
        // of the RAWHID structure.
        private const int HEADER_SIZE = 32;

        /// <summary>
        /// Adds one TouchContact for each finger link collection whose tip switch is on. X, Y and
        /// the contact identifier are read from the report through the device's preparsed data.
        /// </summary>
        private void AddContactsFromReport(TouchpadDevice device, byte[] report)
        {
            uint contactCount;
            int contactLimit = Int32.MaxValue;
            // The contact count is read from link collection 0; when it cannot be read or is zero,
            // no limit applies. The limit is compared with _contacts.Count, which includes
            // contacts from earlier reports of the same input.
            if (HidP_GetUsageValue(
                    HIDP_INPUT,
                    USAGE_PAGE_DIGITIZER,
                    0,
                    USAGE_CONTACT_COUNT,
                    out contactCount,
                    device.PreparsedData,
                    report,
                    report.Length) == HIDP_STATUS_SUCCESS && contactCount > 0)
            {
                contactLimit = (int)contactCount;
            }

            // Link collections are visited in descriptor order, so with a limit of 2 only the
            // first two collections reached are read before the loop stops.
            foreach (ushort linkCollection in device.LinkCollections)
            {
                if (_contacts.Count >= contactLimit)
                {
                    break;
                }

                // numUsages goes in as the buffer capacity and comes back as the number of
                // digitizer usages that are on in this collection.
                int numUsages = device.UsageList.Length;
                if (HidP_GetUsages(
                        HIDP_INPUT,
                        USAGE_PAGE_DIGITIZER,
                        linkCollection,
                        device.UsageList,
                        ref numUsages,
                        device.PreparsedData,
                        report,
                        report.Length) != HIDP_STATUS_SUCCESS)
                {
                    continue;
                }

                bool tipSwitch = false;
                for (int index = 0; index < numUsages; index++)
                {
                    if (device.UsageList[index] == USAGE_TIP_SWITCH)
                    {
                        tipSwitch = true;
                        break;
                    }
                }
                // Collections whose tip switch usage is not on are skipped, so only touching
                // fingers become contacts.
                if (!tipSwitch)
                {
                    continue;
                }

                uint rawX, rawY;
                // Both coordinates must be readable; a collection missing either one is skipped.
                if (HidP_GetUsageValue(
                        HIDP_INPUT,
                        USAGE_PAGE_GENERIC,
                        linkCollection,
                        USAGE_X,
                        out rawX,
                        device.PreparsedData,
                        report,
                        report.Length) != HIDP_STATUS_SUCCESS ||
                    HidP_GetUsageValue(
                        HIDP_INPUT,
                        USAGE_PAGE_GENERIC,
                        linkCollection,
                        USAGE_Y,
                        out rawY,
                        device.PreparsedData,
                        report,
                        report.Length) != HIDP_STATUS_SUCCESS)
                {
                    continue;
                }

                uint contactIdentifier;
                if (HidP_GetUsageValue(
                        HIDP_INPUT,
                        USAGE_PAGE_DIGITIZER,
                        linkCollection,
                        USAGE_CONTACT_IDENTIFIER,
                        out contactIdentifier,
                        device.PreparsedData,
                        report,
                        report.Length) != HIDP_STATUS_SUCCESS)
                {
                    // Without a contact identifier, the link collection number serves as the Id.
                    contactIdentifier = linkCollection;
                }

                TouchContact contact = default(TouchContact);
                contact.Id = (int)contactIdentifier;
                // Example: a raw X of 500 at 0.1016 mm per unit gives 50.8 mm. A scale of 0 from
                // an unusable logical range puts every contact at 0 on that axis.
                contact.X = rawX * device.MmPerUnitX;
                contact.Y = rawY * device.MmPerUnitY;

                _contacts.Add(contact);
            }
        }

        /// <summary>
        /// The cache is checked first, so each device handle's descriptor is parsed at most once.
        /// </summary>
        private TouchpadDevice GetDevice(IntPtr deviceHandle)
        {
            TouchpadDevice device;
            if (_devices.TryGetValue(deviceHandle, out device))
            {
                return device;
            }

            device = TouchpadDevice.Create(deviceHandle);
            _devices.Add(deviceHandle, device);
            return device;
        }

        // Looks for a HID device with the Touch Pad usage of the digitizer
        // usage page.
        private static bool FindTouchpadDevice()
        {
            // Two-call pattern: the first call, with a null list, returns 0 and the device count,
            // and the second fills the list.
            uint deviceCount = 0;
            int deviceListSize = Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
            if (GetRawInputDeviceList(null, ref deviceCount, (uint)deviceListSize) != 0 ||
                deviceCount == 0)
            {
                return false;
            }

            RAWINPUTDEVICELIST[] deviceList = new RAWINPUTDEVICELIST[deviceCount];
            if (GetRawInputDeviceList(deviceList, ref deviceCount, (uint)deviceListSize) == UInt32.MaxValue)
            {
                return false;
            }

            for (int index = 0; index < deviceCount; index++)
            {
                if (deviceList[index].Type != RIM_TYPEHID)
                {
                    continue;
                }

                // cbSize must be written into the buffer before the call. The 32 bytes reach past
                // the usage field at offset 22.
                byte[] deviceInfo = new byte[32];
                int deviceInfoSize = deviceInfo.Length;
                BitConverter.GetBytes(deviceInfoSize).CopyTo(deviceInfo, 0);
                if (GetRawInputDeviceInfo(
                        deviceList[index].Device,
                        RIDI_DEVICEINFO,
                        deviceInfo,
                        ref deviceInfoSize) <= 0)
                {
                    continue;
                }

                //RID_DEVICE_INFO_HID layout: cbSize at 0, dwType at 4,
                //vendorId at 8, productId at 12, usagePage at 20 and usage
                //at 22.
                if (BitConverter.ToInt32(deviceInfo, 4) != RIM_TYPEHID)
                {
                    continue;
                }
                int usagePage = BitConverter.ToUInt16(deviceInfo, 20);
                int usage = BitConverter.ToUInt16(deviceInfo, 22);
                // Returns on the first HID device whose top-level usage is Touch Pad; later
                // devices in the list are not examined.
                if (usagePage == USAGE_PAGE_DIGITIZER && usage == USAGE_TOUCH_PAD)
                {
                    return true;
                }
            }

            return false;
        }

        // Describes one open Precision Touchpad.  Every finger is reported in
        // its own link collection, so the link collections holding an X
        // usage are read from the preparsed descriptor together with the
        // scale of the coordinates.
        private class TouchpadDevice
        {
            /// <summary>
            /// PreparsedData points to unmanaged memory from AllocHGlobal. LinkCollections holds
            /// one entry per finger slot. A MmPerUnit value is 0 when no record or no usable
            /// logical range was found for that axis.
            /// </summary>
            public IntPtr PreparsedData;
            public ushort[] LinkCollections;
            public ushort[] UsageList;
            public double MmPerUnitX;
            public double MmPerUnitY;

            public static TouchpadDevice Create(IntPtr deviceHandle)
            {
                // A null array asks only for the size. The data is then copied into unmanaged
                // memory because every HidP call takes it as a pointer.
                int preparsedDataSize = 0;
                if (GetRawInputDeviceInfo(
                        deviceHandle,
                        RIDI_PREPARSEDDATA,
                        (byte[])null,
                        ref preparsedDataSize) != 0 || preparsedDataSize <= 0)
                {
                    return null;
                }

                // From here, each failure frees this block before returning null. On success the
                // device keeps the pointer for the HidP calls of later reports.
                IntPtr preparsedData = Marshal.AllocHGlobal(preparsedDataSize);
                if (GetRawInputDeviceInfo(
                        deviceHandle,
                        RIDI_PREPARSEDDATA,
                        preparsedData,
                        ref preparsedDataSize) <= 0)
                {
                    Marshal.FreeHGlobal(preparsedData);
                    return null;
                }

                byte[] caps = new byte[CAPS_SIZE];
                if (HidP_GetCaps(preparsedData, caps) != HIDP_STATUS_SUCCESS)
                {
                    Marshal.FreeHGlobal(preparsedData);
                    return null;
                }
                // The number of input value caps sizes the record array; a device without input
                // values is not usable.
                ushort valueCapsLength = BitConverter.ToUInt16(caps, CAPS_NUMBER_INPUT_VALUE_CAPS);
                if (valueCapsLength == 0)
                {
                    Marshal.FreeHGlobal(preparsedData);
                    return null;
                }

                // The length is passed back by reference and bounds the loop below to the records
                // actually returned.
                byte[] valueCaps = new byte[valueCapsLength * VALUE_CAPS_SIZE];
                if (HidP_GetValueCaps(HIDP_INPUT, valueCaps, ref valueCapsLength, preparsedData) != HIDP_STATUS_SUCCESS)
                {
                    Marshal.FreeHGlobal(preparsedData);
                    return null;
                }

                List<ushort> linkCollections = new List<ushort>();
                double mmPerUnitX = 0;
                double mmPerUnitY = 0;
                // Only generic-page records for a single usage are read; range records are
                // skipped.
                for (int index = 0; index < valueCapsLength; index++)
                {
                    int offset = index * VALUE_CAPS_SIZE;
                    if (BitConverter.ToUInt16(valueCaps, offset + VALUE_CAPS_USAGE_PAGE) != USAGE_PAGE_GENERIC)
                    {
                        continue;
                    }
                    if (valueCaps[offset + VALUE_CAPS_IS_RANGE] != 0)
                    {
                        continue;
                    }

                    ushort usage = BitConverter.ToUInt16(valueCaps, offset + VALUE_CAPS_USAGE);
                    ushort linkCollection = BitConverter.ToUInt16(valueCaps, offset + VALUE_CAPS_LINK_COLLECTION);
                    // Each distinct link collection with an X usage becomes one finger slot, in
                    // record order. The X and Y scales come from the first X record and the first
                    // Y record found.
                    if (usage == USAGE_X)
                    {
                        if (!linkCollections.Contains(linkCollection))
                        {
                            linkCollections.Add(linkCollection);
                        }
                        if (mmPerUnitX == 0)
                        {
                            mmPerUnitX = GetMmPerUnit(valueCaps, offset, _defaultPadWidthMm);
                        }
                    }
                    else if (usage == USAGE_Y && mmPerUnitY == 0)
                    {
                        mmPerUnitY = GetMmPerUnit(valueCaps, offset, _defaultPadHeightMm);
                    }
                }

                if (linkCollections.Count == 0)
                {
                    Marshal.FreeHGlobal(preparsedData);
                    return null;
                }

                // UsageList is one buffer reused by every HidP_GetUsages call for this device; 16
                // entries are used when the parser gives no size.
                int usageListLength = HidP_MaxUsageListLength(HIDP_INPUT, USAGE_PAGE_DIGITIZER, preparsedData);
                if (usageListLength <= 0)
                {
                    usageListLength = 16;
                }

                TouchpadDevice device = new TouchpadDevice();
                device.PreparsedData = preparsedData;
                device.LinkCollections = linkCollections.ToArray();
                device.UsageList = new ushort[usageListLength];
                device.MmPerUnitX = mmPerUnitX;
                device.MmPerUnitY = mmPerUnitY;
                return device;
            }

            private static double GetMmPerUnit(byte[] valueCaps, int offset, double defaultSizeMm)
            {
                double logicalSize =
                    BitConverter.ToInt32(valueCaps, offset + VALUE_CAPS_LOGICAL_MAX) -
                    BitConverter.ToInt32(valueCaps, offset + VALUE_CAPS_LOGICAL_MIN);
                // A logical range that is zero or negative gives a scale of 0 instead of dividing
                // by it.
                if (logicalSize <= 0)
                {
                    return 0;
                }

                double padSizeMm = 0;
                double physicalSize =
                    BitConverter.ToInt32(valueCaps, offset + VALUE_CAPS_PHYSICAL_MAX) -
                    BitConverter.ToInt32(valueCaps, offset + VALUE_CAPS_PHYSICAL_MIN);
                if (physicalSize > 0)
                {
                    //The units exponent stores the decimal scale as a 4 bit
                    //two complement number.
                    int unitExponent = (int)BitConverter.ToUInt32(
                        valueCaps,
                        offset + VALUE_CAPS_UNITS_EXP);
                    // Only values 0 to 15 are expected here: a stored 14 becomes -2, while 0 to 7
                    // stay positive.
                    if (unitExponent > 7)
                    {
                        unitExponent -= 16;
                    }

                    //The physical size is given in inches for the English
                    //linear unit system and in centimeters otherwise.
                    uint units = BitConverter.ToUInt32(valueCaps, offset + VALUE_CAPS_UNITS);
                    // Example: a physical range of 400 with English units (low nibble 3) and
                    // exponent -2 gives 400 × 25.4 × 0.01 = 101.6 mm. With a logical range of
                    // 1000, the scale is 0.1016 mm per unit.
                    padSizeMm = physicalSize * ((units & 0xF) == 3 ? 25.4 : 10.0) * Math.Pow(10.0, unitExponent);
                }

                // A missing physical range leaves 0 mm, which is below the minimum, so the default
                // is used instead: 100 mm over 1000 units gives 0.1 mm per unit.
                if (padSizeMm < _minPadSizeMm || padSizeMm > _maxPadSizeMm)
                {
                    padSizeMm = defaultSizeMm;
                }

                return padSizeMm / logicalSize;
            }
        }
    }
}
