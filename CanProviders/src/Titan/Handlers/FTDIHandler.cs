/*
 * Wraps FTD2XX_NET calls to list FTDI devices, find a device's COM port by serial number, and
 * reset devices. Each method creates its own FTDI instance. GetPort closes the device before each
 * of its returns.
 */
using System;
using System.Diagnostics;
using FTD2XX_NET;

namespace Titan.Handlers
{
    public class FTDIHandler
    {
        public string SerialNumber { get; set; } = string.Empty;

        internal FTDI.FT_DEVICE_INFO_NODE[] GetDevices()
        {
            uint devicesNumber = 0;
            FTDI.FT_STATUS status;

            var myFtdiDevice = new FTDI();

            status = myFtdiDevice.GetNumberOfDevices(ref devicesNumber);

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Error while getting number of FTDI devices");
            }

            // The array is sized from the reported count before GetDeviceList fills it.
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[devicesNumber];
            myFtdiDevice.GetDeviceList(ftdiDeviceList);

            return ftdiDeviceList;
        }

        public string GetPort(string serialNumber)
        {
            FTDI ftdiDevice = new FTDI();
            // The device is opened, reset and closed once before the real open. The status of this
            // first open is overwritten without being checked.
            FTDI.FT_STATUS status = ftdiDevice.OpenBySerialNumber(serialNumber);
            ftdiDevice.ResetDevice();
            ftdiDevice.Close();

            status = ftdiDevice.OpenBySerialNumber(serialNumber);

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Trace.WriteLine($"Titan with SN {SerialNumber} could not be connected. FTDI status {status}");
                ftdiDevice?.Close();
                return string.Empty;
            }

            // SerialNumber is updated only after the second open succeeds, and it keeps the new
            // value even if the COM port lookup then fails.
            SerialNumber = serialNumber;
            status = ftdiDevice.GetCOMPort(out var port);
            if (status == FTDI.FT_STATUS.FT_OK)
            {
                Trace.WriteLine($"Titan with SN {SerialNumber} found on port {port}");
                ftdiDevice?.Close();
                return port;
            }

            ftdiDevice?.Close();
            // Callers get an empty string for any failure, whether in opening the device or in the
            // port lookup.
            return string.Empty;
        }

        public void ResetDevices()
        {
            uint devicesNumber = 0;
            FTDI.FT_STATUS status;

            var myFtdiDevice = new FTDI();

            status = myFtdiDevice.GetNumberOfDevices(ref devicesNumber);

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Error while getting number of FTDI devices");
            }

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[devicesNumber];
            myFtdiDevice.GetDeviceList(ftdiDeviceList);

            myFtdiDevice.CyclePort();
            myFtdiDevice.ResetDevice();
            myFtdiDevice.ResetPort();
            myFtdiDevice.Close();
        }
    }
}
