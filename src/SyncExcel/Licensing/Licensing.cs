/*
 * Decides whether this machine may run the service. It decrypts the EXCELSYNC.key file and checks
 * that its OS, CPU and host/IP lines match the live machine. It then compares a SHA-256 of the
 * reordered lines with the configured LICENSE value and checks the stored date against today. The
 * result is written to the shared ConfigManager's LICENSED flag, and the Get* helpers supply the
 * live machine values from WMI and DNS.
 */
using System;
using System.Linq;
using System.Text;

using SyncExcel.Core;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Globalization;

namespace SyncExcel.Licensing
{
    public class Licensing
    {
        ConfigManager cm;

        public Licensing(ref ConfigManager cm)
        {
            this.cm = cm;
        }
        public void ValidateLicense()
        {
            cm.logger.Log("DEBUG", "start ValidateLicense", 0);
            var path = Path.Combine(cm.INSTALLATION_PATH, "EXCELSYNC.key");
            // The key file holds one base64 line, which StringCipher.Decrypt turns into
            // newline-separated "name=value" lines.
            var fileContent = StringCipher.Decrypt(cm.OpenFileOneLine(path), "<LICENSE_PASSPHRASE>");

            //clientVersion1
            string[] fileParts = fileContent.Split('\n');
            // Eleven lines are expected in this fixed order; a file with fewer lines makes these
            // index lookups throw.
            string CLI_ID = fileParts[0];
            string CLI_NAME = fileParts[1];
            string CLI_EXP = fileParts[2];
            string MOD_VER = fileParts[3];
            string MOD_NAME = fileParts[4];
            string LIC_ID = fileParts[5];
            string LIC_TYPE = fileParts[6];
            string LIC_ST = fileParts[7];
            string OP_SYS = fileParts[8];
            string CPU_ID = fileParts[9];
            string IP_ADD = fileParts[10];
            // The lines are joined in a different order from the one stored. The hash is computed
            // over exactly this order and separator, so changing either makes every issued key
            // fail the comparison.
            string globalFile = IP_ADD + "\n" + MOD_VER + "\n" + LIC_TYPE + "\n" + CPU_ID + "\n" + CLI_NAME + "\n" + MOD_NAME + "\n" + LIC_ID + "\n" + CLI_ID + "\n" + LIC_ST + "\n" + OP_SYS + "\n" + CLI_EXP;

            var os = GetOS();
            var cpu = GetCPU();
            var ip = GetIP();

            // Each machine line is compared by its text after the first '=', trimmed. The live
            // value must match exactly, including the trailing comma that GetCPU appends.
            if ((OP_SYS.Split('=')[1].Trim() == os && CPU_ID.Split('=')[1].Trim() == cpu && IP_ADD.Split('=')[1].Trim() == ip))
            {
                if (GetSHA256(globalFile) == cm.LICENSE)
                {
                    DateTime today = DateTime.Today;
                    var expiration = MOD_NAME.Split('=')[1].Trim();
                    // The date must be in day/month/year form, such as "31/12/2030", or ParseExact
                    // throws. Because the comparison is against midnight today, the license is
                    // still accepted on the expiry day itself.
                    if ((DateTime.ParseExact(expiration, "dd/MM/yyyy", CultureInfo.InvariantCulture) >= today))
                    {
                       cm.LICENSED = true;
                    }
                    else
                    {
                        cm.LICENSED = false;
                        cm.logger.Log("ERROR", "The license expired on " + expiration + ".Please get a new license at https://licencias.melrevan.example", 0);
                    }
                }
                else
                {
                    cm.LICENSED = false;
                    cm.logger.Log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licencias.melrevan.example", 0);
                }
            }
            else
            {
                cm.logger.Log("ERROR", "This machine is not licensed", 0);
            }
        }

        /// <summary>
        /// Here create the sha256 from one string.
        /// </summary>
        /// <param name="str">A string that will encryted and generate a sha256</param>
        /// <returns>return the string encrypted and convertet to sha256</returns>
        public string GetSHA256(string str)
        {
            SHA256 sha256 = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] stream = null;
            StringBuilder sb = new StringBuilder();
            stream = sha256.ComputeHash(encoding.GetBytes(str));
            // Each hash byte becomes two lowercase hex digits, giving a 64-character string that
            // must match the configured value exactly, case included.
            for (int i = 0; i < stream.Length; i++) sb.AppendFormat("{0:x2}", stream[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Create a string with the machine OS.
        /// </summary>
        /// <returns>a string with the machine OS</returns>
        public string GetOS()
        {
            var os = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
            // Only the first Caption returned is used, and "Unknown" is returned when WMI yields
            // none.
            return os != null ? os.ToString() : "Unknown";
        }
        ///<summary>
        ///Create a string with the machine name and its IP
        ///</summary>
        ///<returns> The machine Name + "->" + the machine IP</returns>
        public string GetIP()
        {
            string HostName = Dns.GetHostName();
            string IPAddress = Dns.GetHostByName(HostName).AddressList[0].ToString();
            return HostName + "->" + IPAddress;
        }

        /// <summary>
        ///Create a string with the individual machine CPU IDs.
        /// </summary>
        ///<returns>a string with the machine CPU ID</returns>
        public string GetCPU()
        {
            string str = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProcessorID From Win32_processor");
            foreach (ManagementObject mo in searcher.Get())
            {
                // Every processor's ID is followed by a comma, so two CPUs give "ID1,ID2,".
                str += mo["ProcessorID"].ToString() + ",";
            }
            return str;
        }
    }
}
