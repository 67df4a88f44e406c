using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Dravilio.Updater;

namespace JaldeRa
{
    class LogWriter
    {
        /// <summary>
        /// Current Log Version
        /// </summary>
        private static String LOG_VERSION = "1.1";
        
        /// <summary>
        /// Constant Flags corresponding to the type of updates.
        /// <br/> 
        /// NOTE: Flags can be combined, e.g. <code>LogWriter.UpdateType.Firmware | LogWriter.UpdateType.ECHO</code>
        /// </summary>
        [Flags]
        public enum UpdateType
        {
            /// <summary>
            /// This is a flag for the initialization system
            /// </summary>
            Firmware = 0x200,
            /// <summary>
            /// This is a flag that sets the last update as the ECHO system.
            /// </summary>
            ECHO = 0x01,
            /// <summary>
            /// This is a flag that sets the last update as the Alerts system.
            /// </summary>
            Alerts = 0x02,
            /// <summary>
            /// This is a flag that sets the last update as the Accelerometer system. 
            /// </summary>
            Accelerometer = 0x04,
            /// <summary>
            /// This is a flag that sets the last update as the User Configuration
            /// </summary>
            UserConfig = 0x08,
            /// <summary>
            /// This is a flag that sets the last update as the subject information.
            /// </summary>
            SubjectInfo = 0x10,
            /// <summary>
            /// This is a flag that sets the last update as the polling configuration.
            /// </summary>
            Polling = 0x20,
            /// <summary>
            /// This is a flag that sets the last update as the bluetooth configuration.
            /// </summary>
            Bluetooth = 0x40,
            /// <summary>
            /// This is a flag that sets the last update as the Time syncronization update.
            /// </summary>
            Time = 0x80,
            /// <summary>
            /// This is a flag that sets the update as the full configuration update
            /// </summary>
            FullConfig = 0x100
        }

        private static StreamWriter logWriter = null;
    
        /// <summary>
        /// This method returns the list of names that can be processed from the log file.
        /// </summary>
        /// <returns>list of the names in the update file</returns>
        public static String[] GetNameList()
        {

            List<String> names = new List<string>();
            //Location of the PC stored log update file
            String localAppStore = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Dravilio";
            String logFile = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Dravilio\\DravilioDeviceUpdateLog.csv";
            


            //return an empty array if the Store does not exist yet (ie. we dont have an update log yet.)
            if (!Directory.Exists(localAppStore))
            {
                // A freshly created store cannot contain the log yet, so the method returns early
                // with an empty array.
                Directory.CreateDirectory(localAppStore);
                return names.ToArray();
            }

            //return an empty array if the log file does not exist yet.
            if (!File.Exists(logFile))
            {
                return names.ToArray();
            }

            // The writer of TimeStampedLogUpdate may hold the file open for writing, so the reader
            // shares it.
            StreamReader reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
            
            //Read a line from the log
            String line;
            while ((line = reader.ReadLine()) != null)
            {
                //Log Version 1.1 data is parsed according to a comma delimiter
                String[] data = line.Split(new Char[] { ',' });
                // The column position depends on the row layout written by TimeStampedLogUpdate.
                // If fields are reordered there, this index must change too.
                String name = data[3]; //Data index 3 is the name!

                //We can add the name if it does not yet exist and its not empty
                if (!names.Contains(name) && !(name == "") )
                {
                    names.Add(name);
                }
            }
            
            //Close the file reader stream
            reader.Close();

            

            return names.ToArray();
        }

        //Timestamped log
        /// <summary>
        /// This method appends a time stamped entry with the device's version and part information to the update log.
        /// </summary>
        /// <param name="dravilioDevice">the device to update the update log with</param>
        /// <param name="serial">the serial number of the device to update</param>
        /// <param name="name">the name to use for the device update log</param>
        public static void TimeStampedLogUpdate(ref DravilioDevice dravilioDevice, String serial, String name)
        {

            String localAppStore;
            String logFile;

            // Log History Time Stamp is UTC time 
            
            logFile = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Dravilio\\DravilioDeviceUpdateLog.csv";

            // The writer is opened once in append mode and then kept open for the life of the
            // process. Later calls reuse it, and earlier rows in the file are preserved.
            if (logWriter == null)
            {
                localAppStore = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Dravilio";
             

                //Create a new directory if the store doesn't already exist (no need to worry about if the file exists already.
                if (!Directory.Exists(localAppStore))
                {
                    Directory.CreateDirectory(localAppStore);
                }
                // CreateDirectory must run first, because StreamWriter does not create missing
                // folders.
                logWriter = new StreamWriter(logFile, true, Encoding.UTF8);

            }

            // The timestamp is UTC and formatted day-first with hundredths, e.g. 05/03/2014
            // 14:07:09.42.
            DateTime now = DateTime.UtcNow;

            // One version object is reused by both queries below. Each query refills it by ref
            // only when it succeeds.
            Dravilio.Updater.ZVersionDetails version = new ZVersionDetails();

            String log = serial + ",";


            // If a version read fails, its field is left empty, but the comma is still added. That
            // keeps every row at the same column count.
            if (dravilioDevice.GetBootSoftwareVersion(ref version))
            {
                log += String.Format(JaldeRa.Properties.Resources.DeviceFirmwareVersion, version.Major, version.Minor, version.Build, version.Branch);
            }
            log += ",";
            if (dravilioDevice.GetApplicationSoftwareVersion(ref version))
            {
                log += String.Format(JaldeRa.Properties.Resources.DeviceFirmwareVersion, version.Major, version.Minor, version.Build, version.Branch);
            }
            log += ",";

            String iwrap_version = dravilioDevice.GetIWRAPVersion();
            // An empty iWRAP reply gets exactly one retry after a 250 ms pause. A second empty
            // reply is logged as an empty field.
            if (iwrap_version.Equals(""))
            {
                System.Threading.Thread.Sleep(250);
                iwrap_version = dravilioDevice.GetIWRAPVersion();
            }
            log += iwrap_version + ",";
            
            log += dravilioDevice.GetHwPartNumber() + ",";
            log += dravilioDevice.GetBootPartNumber() + ",";
            log += dravilioDevice.GetAppPartNumber() + ",";
            log += dravilioDevice.GetUnitMacAddress();

            // Each row has the layout timestamp, log version, update type, name, serial, boot
            // version, app version, iWRAP version, hardware part, boot part, app part, MAC
            // address. The name therefore lands at index 3, which GetNameList reads.
            // UpdateType.Firmware is written by its enum name, "Firmware".
            log = now.ToString("dd/MM/yyyy HH:mm:ss.ff,") + LOG_VERSION + "," + UpdateType.Firmware + "," + name + "," + log;
            
            logWriter.WriteLine(log);
            // The row is flushed right away so it is on disk even if the writer is never closed.
            logWriter.Flush();
        }
  
    }
}
