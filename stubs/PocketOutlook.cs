// Stand-in for Microsoft.WindowsMobile.PocketOutlook (the SMS part only).
// It keeps its state under DEVICE_DIR: each sent SMS becomes a line of sms/outbox.txt.
using System;
using System.IO;
using System.Text;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class SmsMessage
    {
        private string to;
        private string body;

        public SmsMessage(string to, string body)
        {
            this.to = to;
            this.body = body;
        }

        public void Send()
        {
            string deviceDir = Environment.GetEnvironmentVariable("DEVICE_DIR");
            if (string.IsNullOrEmpty(deviceDir))
            {
                deviceDir = "device";
            }
            string smsDir = Path.Combine(deviceDir, "sms");
            Directory.CreateDirectory(smsDir);
            string line = to + "\t0\t" + body + "\n";
            File.AppendAllText(Path.Combine(smsDir, "outbox.txt"), line, new UTF8Encoding(false));
        }
    }
}
