/*
 * Holds per-adapter DNS and gateway settings and uses XmlSerializer to save a list of them to an
 * XML file beside the executable. SaveBackup writes the file, LoadBackup reads it back and
 * DeleteBackup removes it, all using the path fixed once by the static constructor.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;


namespace NetCfg
{
    public class SmartDNSAdapter
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public bool DHCPEnabled { get; set; }
        public bool IsManualDNS { get; set; }
        public bool IsManualGateways { get; set; }
        public string[] DNSServerSearchOrder { get; set; }
        public string[] DefaultIPGateway { get; set; }
        public ushort[] GatewayCostMetric { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild each item.
        /// </summary>
        public SmartDNSAdapter()
        {
        }
    }

    public class SmartDNSAdapters : List<SmartDNSAdapter>
    {
        static string BackupFilePath;
        static SmartDNSAdapters()
        {
            string ProgramName = Assembly.GetExecutingAssembly().GetName().Name;//找出正在执行的程序
            string ProgramPath = Application.ExecutablePath;//获取 当前应用程序的路径
            // The assembly name and four extension characters are cut from the executable path,
            // leaving its folder.
            BackupFilePath = ProgramPath.Substring(0, ProgramPath.Length - ProgramName.Length - 4) + "SmartDNSAdaptersBackup.xml";
        }

        public void SaveBackup()
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(SmartDNSAdapters));
            StreamWriter myWriter = new StreamWriter(BackupFilePath);
            mySerializer.Serialize(myWriter, this);
            myWriter.Close();
        }

        public static SmartDNSAdapters LoadBackup()
        {
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(SmartDNSAdapters));
                using (FileStream readStream = new FileStream(BackupFilePath, FileMode.Open))
                {
                    return (SmartDNSAdapters)deserializer.Deserialize(readStream);
                }
            }
            catch
            {
                // Any failure, including a missing or malformed file, yields null instead of an
                // exception.
                return null;
            }
        }

        public static void DeleteBackup()
        {
            // File.Delete does not throw when the file is already absent.
            File.Delete(BackupFilePath);
        }
    }
}
