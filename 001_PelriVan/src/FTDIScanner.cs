using FTD2XX_NET;

using SkiaSharp;

using System;

namespace PelriVan
{
    //is for FTDI Driven Devices
#if WINDOWS
    [global::WinRT.WinRTExposedType(typeof(WinRT.Ralmetra_CloudNextVtableClasses.PelriVan_SerialScannerWinRTTypeDetails))]
#endif
    internal class FTDIScanner : Scanner, IDisposable
    {
        public static uint FTDIDevices = 0;
        private readonly FTDI m_ftdi;
        private bool disposed = false;

        /// <summary>
        /// Shared instance used only to enumerate and probe devices. Each scanner owns its own
        /// handle in m_ftdi.
        /// </summary>
        private static FTDI ftdi = new FTDI();

        public FTDIScanner(uint Device)
        {
            Found = false;
            m_ftdi = new FTDI(); // create FTDI device instance

            FTDI.FT_STATUS Status;
            Status = m_ftdi.OpenByIndex(Device); // open device at the given index
            if (Status == FTDI.FT_STATUS.FT_OK) //successful
            {
                // 38400 baud, with read and write timeouts of 100 ms.
                m_ftdi.SetBaudRate(38400);
                m_ftdi.SetTimeouts(100, 100);
                Found = true;

                byte[] buffer = new byte[128];
                uint BytesRead = 0;
                Status = m_ftdi.EEReadUserArea(buffer, ref BytesRead);
                if (Status == FTDI.FT_STATUS.FT_OK)
                {
                    // User-area layout: bytes 0-1 SF0, 2-3 SF2, 4-5 OS0, 6-7 OS1, 8-9 OS2 (Int16
                    // each), 10-13 serial (UInt32), 14-21 last calibration (DateTime binary).
                    // sf[1] is not read from memory.
                    sf[0] = BitConverter.ToInt16(buffer, 0);
                    sf[2] = BitConverter.ToInt16(buffer, 2);
                    os[0] = BitConverter.ToInt16(buffer, 4);
                    os[1] = BitConverter.ToInt16(buffer, 6);
                    os[2] = BitConverter.ToInt16(buffer, 8);
                    // Snapshot taken before any local adjustment is added, so basesf and baseos
                    // always hold the values read from the unit's memory.
                    basesf = (int[])sf.Clone();
                    baseos = (int[])os.Clone();

                    Serial = BitConverter.ToUInt32(buffer, 10);
                    serialStr = "TSN" + Serial.ToString();
                    // FromBinary restores both the ticks and the kind from the 8 bytes at offset
                    // 14.
                    LastCal = DateTime.FromBinary(BitConverter.ToInt64(buffer, 14));


                    ApplyAdjustments();

                }
                else
                {
                    Global.ErrorLog("FTDI3-" + Status.ToString(), true);
                    m_ftdi.Close();
                    Found = false;

                }

            }
            else
            {
                Global.ErrorLog("FTDI4-" + Status.ToString(), true);
                Found = false;
            }
        }

        public static bool FindFTDIScanners()
        {
            bool Adding = false;
            FTDI.FT_STATUS ftStatus;

            uint ftdiDeviceCount = 0;
            ftStatus = ftdi.GetNumberOfDevices(ref ftdiDeviceCount);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                // Enumeration runs only when the device count changes. Swapping one device for
                // another between calls leaves the count unchanged and is not picked up.
                if (ftdiDeviceCount != FTDIDevices)
                {
                    FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
                    ftdi.GetDeviceList(ftdiDeviceList);
                    for (uint i = 0; i < ftdiDeviceCount; i++)
                    {
                        if (ftdiDeviceList[i].ID == 0x403C540)
                        {
                            if (ftdi.OpenByIndex(i) != FTDI.FT_STATUS.FT_OK)
                            {
                                ftdi.Close();
                            }
                            else
                            {
                                try
                                {
                                    byte[] buffer = new byte[128];
                                    uint BytesRead = 0;
                                    FTDI.FT_STATUS Status = ftdi.EEReadUserArea(buffer, ref BytesRead);
                                    // The shared handle is closed before a new FTDIScanner opens
                                    // the same index with its own FTDI instance.
                                    ftdi.Close();
                                    // Fewer than 14 bytes means the 4-byte serial at offset 10 did
                                    // not arrive, so the device cannot be matched.
                                    if (Status != FTDI.FT_STATUS.FT_OK || BytesRead < 14)
                                    {
                                        Global.ErrorLog("FTDI5-EEReadUserArea " + Status.ToString(), true);
                                        continue;
                                    }
                                    uint SN = BitConverter.ToUInt32(buffer, 10);
                                    bool Found = true;
                                    foreach (Scanner s in Global.Scanners)
                                    {
                                        if (s is FTDIScanner)
                                        {
                                            // Found stays true only if no existing FTDIScanner has
                                            // this serial, so an already-listed unit is not added
                                            // twice.
                                            Found &= s.Serial != SN;
                                        }
                                    }
                                    if (Found)
                                    {
                                        // The constructor re-reads the memory and sets Found to
                                        // false on any open or read failure. Such a unit is not
                                        // added.
                                        FTDIScanner ser = new FTDIScanner(i);
                                        if (ser.Found)
                                        {
                                            Global.Scanners.Add(ser);
                                            Adding = true;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Also closes the shared handle when the exception comes from
                                    // the constructor or a settings lookup after the close above.
                                    ftdi.Close();
                                    Global.ScannerLog("Error Reading EEPROM on FTDI Device" + e.ToString());
                                }
                            }
                        }
                    }

                    // The count is recorded even if some devices failed to open or read, so they
                    // are not retried until the count changes.
                    FTDIDevices = ftdiDeviceCount;
                }
            }
            else
            {
                Global.ErrorLog("FTDI1-" + ftStatus.ToString(), true);
            }
            return Adding;
        }

        public override void Dispose()
        {
            Global.Safe(this.GetType().Name, async () =>
            {
                Global.ScannerLog("", true);
                Dispose(true);
                GC.SuppressFinalize(this);
            });
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls a no-op after the first close.
            if (!disposed)
            {
                if (disposing)
                {
                    //Dispose of managed resources
                    m_ftdi.Close();
                }

                disposed = true;
            }
        }

        public override void Write(string data)
        {
            Global.Safe(this.GetType().Name, async () =>
            {
                Global.ScannerLog(">" + data + Environment.NewLine);
                uint bytesWritten = 0;
                m_ftdi.Write(data, (uint)data.Length, ref bytesWritten);
            });

        }

        public override void ReadData()
        {
            Global.Safe(this.GetType().Name, async () =>
            {
                uint rxbytes = 0;
                FTDI.FT_STATUS Status = m_ftdi.GetRxBytesAvailable(ref rxbytes);
                if (Status == FTDI.FT_STATUS.FT_OK)
                {
                    // Only the bytes reported as available are read, so the call returns without
                    // waiting for more data.
                    if (rxbytes > 0)
                    {
                        byte[] buffer = new byte[rxbytes];
                        uint BytesRead = 0;
                        FTDI.FT_STATUS Status2 = m_ftdi.Read(buffer, rxbytes, ref BytesRead);
                        if (Status2 == FTDI.FT_STATUS.FT_OK)
                        {
                            string S = System.Text.Encoding.UTF8.GetString(buffer, 0, (int)BytesRead);
                            Global.ScannerLog(S);
                            // Text passes through Verify before it is added to readBuffer. The raw
                            // text is logged first.
                            readBuffer += Verify(S);
                        }
                        else
                        {
                            // A failed read closes the handle and marks the unit not found.
                            m_ftdi.Close();
                            Found = false;
                        }
                    }
                }
                else
                {
                    m_ftdi.Close();
                    Found = false;
                }
            });
        }
    }
}
