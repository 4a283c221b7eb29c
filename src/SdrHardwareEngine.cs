/*
 * Wraps the librtlsdr C library through P/Invoke so the agent can list attached RTL-SDR dongles,
 * probe one with a fixed configuration, and drive an opened device through a raw native handle.
 * Enumeration and TestConfiguration open and close devices themselves. The Raw methods instead
 * take a handle from OpenDeviceRaw that the caller keeps and finally passes to CloseDeviceRaw.
 * Samples arrive either pulled in one block by ReadSyncRaw or pushed to a caller callback by
 * StartAsyncStream until StopAsyncStream cancels it. The class keeps no fields, so all device
 * state lives behind the native handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Dravevel.Radio.Agent
{
    public static class SdrHardwareEngine
    {
        /// <summary>
        /// The native side holds only a function pointer, so the caller must keep this delegate
        /// instance referenced while a stream runs, or the garbage collector may collect it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void rtlsdr_read_async_cb_t(IntPtr buf, uint len, IntPtr ctx);

        #region Native Imports (librtlsdr)

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rtlsdr_get_device_count();

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr rtlsdr_get_device_name(uint index);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_get_device_usb_strings(uint index, StringBuilder manufact, StringBuilder product, StringBuilder serial);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_open(out IntPtr dev, uint index);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_close(IntPtr dev);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_reset_buffer(IntPtr dev);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_read_sync(IntPtr dev, IntPtr buf, int len, out int n_read);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_read_async(IntPtr dev, rtlsdr_read_async_cb_t cb, IntPtr ctx, uint buf_num, uint buf_len);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_cancel_async(IntPtr dev);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_set_center_freq(IntPtr dev, uint freq);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rtlsdr_get_center_freq(IntPtr dev);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_set_sample_rate(IntPtr dev, uint rate);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint rtlsdr_get_sample_rate(IntPtr dev);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_set_agc_mode(IntPtr dev, int on);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_set_tuner_gain_mode(IntPtr dev, int manual);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_set_tuner_gain(IntPtr dev, int gain);

        [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtlsdr_set_freq_correction(IntPtr dev, int ppm);

        #endregion

        #region Hardware Methods

        /// <summary>
        /// Returns one entry per device the library reports. If any native call throws, for
        /// instance because the DLL cannot be loaded, one extra entry holding only ErrorStatus is
        /// appended, so not every entry stands for a real device.
        /// </summary>
        public static List<RtlSdrDongle> EnumerateLocalDevices()
        {
            var devices = new List<RtlSdrDongle>();
            try
            {
                uint count = rtlsdr_get_device_count();
                for (uint i = 0; i < count; i++)
                {
                    // PtrToStringAnsi returns null for a zero pointer, so a device with no name
                    // string becomes "Unknown".
                    string name = Marshal.PtrToStringAnsi(rtlsdr_get_device_name(i)) ?? "Unknown";
                    // The native call takes no length argument and writes into these buffers, so
                    // each gets room for 256 characters.
                    var manu = new StringBuilder(256);
                    var prod = new StringBuilder(256);
                    var ser = new StringBuilder(256);

                    int status = rtlsdr_get_device_usb_strings(i, manu, prod, ser);

                    var dev = new RtlSdrDongle { Index = i, Name = name };
                    // On a non-zero status the Manufacturer, Product and Serial fields are left
                    // unset and only ErrorStatus records the code.
                    if (status == 0)
                    {
                        dev.Manufacturer = manu.ToString();
                        dev.Product = prod.ToString();
                        dev.Serial = ser.ToString();
                    }
                    else
                    {
                        dev.ErrorStatus = $"USB String Error: {status}";
                    }
                    devices.Add(dev);
                }
            }
            catch (Exception ex)
            {
                devices.Add(new RtlSdrDongle { ErrorStatus = "CRITICAL INIT ERROR: " + ex.Message });
            }
            return devices;
        }

        /// <summary>
        /// Applies 100 MHz center frequency, 2.048 Msps sample rate, 0 ppm correction and AGC on.
        /// The setters' return codes are ignored, so true means only that the open succeeded and no
        /// call threw.
        /// </summary>
        public static bool TestConfiguration(RtlSdrDongle dongle, out string message)
        {
            IntPtr hDevice = IntPtr.Zero;
            int status = rtlsdr_open(out hDevice, dongle.Index);

            // Returning here, before the try, keeps the finally block from closing a handle that
            // never opened.
            if (status != 0)
            {
                message = $"Fail Open (Code {status})";
                return false;
            }

            try
            {
                rtlsdr_set_center_freq(hDevice, 100000000);
                rtlsdr_set_sample_rate(hDevice, 2048000);
                rtlsdr_set_freq_correction(hDevice, 0);
                rtlsdr_set_agc_mode(hDevice, 1);
                message = "[SUCCESS]";
                return true;
            }
            catch (Exception ex)
            {
                message = "Fail Exception: " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on both the success and exception paths, so the probe never leaves the
                // device open.
                rtlsdr_close(hDevice);
            }
        }

        /// <summary>
        /// The open status is discarded and only the handle is returned. The Raw setters and
        /// CloseDeviceRaw treat IntPtr.Zero as no device.
        /// </summary>
        public static IntPtr OpenDeviceRaw(uint index)
        {
            rtlsdr_open(out IntPtr dev, index);
            return dev;
        }

        public static void CloseDeviceRaw(IntPtr dev)
        {
            if (dev != IntPtr.Zero) rtlsdr_close(dev);
        }

        /// <summary>
        /// The buffer reset drops stale samples before streaming. Buffer count and length of 0 let
        /// the library pick its defaults. rtlsdr_read_async blocks the calling thread until
        /// rtlsdr_cancel_async is called, so StopAsyncStream must run on another thread.
        /// </summary>
        public static void StartAsyncStream(IntPtr dev, rtlsdr_read_async_cb_t callback)
        {
            rtlsdr_reset_buffer(dev);
            rtlsdr_read_async(dev, callback, IntPtr.Zero, 0, 0);
        }

        public static void StopAsyncStream(IntPtr dev)
        {
            rtlsdr_cancel_async(dev);
        }

        public static void SetFrequencyRaw(IntPtr dev, uint freq)
        {
            if (dev != IntPtr.Zero) rtlsdr_set_center_freq(dev, freq);
        }

        public static void SetSampleRateRaw(IntPtr dev, uint rate)
        {
            if (dev != IntPtr.Zero) rtlsdr_set_sample_rate(dev, rate);
        }

        /// <summary>
        /// Gain is given in tenths of a decibel, so 496 asks for 49.6 dB.
        /// </summary>
        public static void SetGainRaw(IntPtr dev, int tenthsDb)
        {
            if (dev == IntPtr.Zero) return;
            // Manual mode first: in automatic mode the tuner ignores the value.
            rtlsdr_set_tuner_gain_mode(dev, 1);
            rtlsdr_set_tuner_gain(dev, tenthsDb);
        }

        /// <summary>
        /// A one-shot blocking read. An empty array comes back alike for a zero handle, a failed
        /// read or zero bytes read, so callers cannot tell these cases apart.
        /// </summary>
        public static byte[] ReadSyncRaw(IntPtr dev, int lengthToRead)
        {
            if (dev == IntPtr.Zero) return Array.Empty<byte>();

            // Clears samples buffered earlier so that the block read holds fresh data.
            rtlsdr_reset_buffer(dev);

            // Allocate unmanaged memory for the C pointer
            IntPtr pBuf = Marshal.AllocHGlobal(lengthToRead);
            try
            {
                // Call C dll: librtlsdr.dll -> rtlsdr_read_sync
                int status = rtlsdr_read_sync(dev, pBuf, lengthToRead, out int bytesRead);
                // The managed array is sized to bytesRead, so a short read of 8192 out of 16384
                // requested bytes returns an 8192-byte array.
                if (status == 0 && bytesRead > 0)
                {
                    byte[] managedBuffer = new byte[bytesRead];
                    Marshal.Copy(pBuf, managedBuffer, 0, bytesRead);
                    return managedBuffer;
                }
                return Array.Empty<byte>();
            }
            finally
            {
                // Frees the unmanaged block on every path, including when the copy or native call
                // throws.
                Marshal.FreeHGlobal(pBuf);
            }
        }

        #endregion
    }
}
