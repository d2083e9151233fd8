// Stand-in for the MAPIdotnet library (just what SMSListener uses).
// It keeps its state under DEVICE_DIR: the SMS inbox is the folder sms/inbox/, one file a message
// (line 1 the sender's address, line 2 the delivery time yyyy-MM-ddTHH:mm:ss, the rest the text).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MAPIdotnet
{
    public enum TableSortOrder
    {
        TABLE_SORT_ASCEND,
        TABLE_SORT_DESCEND
    }

    [Flags]
    public enum EMessageFlags
    {
        MSGFLAG_READ = 1
    }

    public interface IMAPIContact
    {
        string FullAddress { get; }
    }

    public interface IMAPIMessage
    {
        DateTime LocalDeliveryTime { get; }
        string Subject { get; }
        IMAPIContact Sender { get; }
        EMessageFlags Flags { get; set; }
        string MessageID { get; }
    }

    public interface IMAPIFolder
    {
        int NumSubItems { get; }
        void SortMessagesByDeliveryTime(TableSortOrder order);
        IMAPIMessage[] GetNextMessages(int count);
        void DeleteMessage(string messageID);
    }

    public interface IMAPIMsgStore
    {
        string DisplayName { get; }
        string ReceiveFolder { get; }
        IMAPIFolder OpenFolder(string folder);
    }

    public class MAPI
    {
        private IMAPIMsgStore[] stores;

        public MAPI()
        {
            string deviceDir = Environment.GetEnvironmentVariable("DEVICE_DIR");
            if (string.IsNullOrEmpty(deviceDir))
            {
                deviceDir = "device";
            }
            string inbox = Path.Combine(Path.Combine(deviceDir, "sms"), "inbox");
            stores = new IMAPIMsgStore[] { new SmsStore(inbox) };
        }

        public IMAPIMsgStore[] MessageStores
        {
            get { return stores; }
        }
    }

    internal class SmsStore : IMAPIMsgStore
    {
        private string inbox;

        public SmsStore(string inbox)
        {
            this.inbox = inbox;
        }

        public string DisplayName
        {
            get { return "SMS"; }
        }

        public string ReceiveFolder
        {
            get { return inbox; }
        }

        public IMAPIFolder OpenFolder(string folder)
        {
            return new SmsFolder(folder);
        }
    }

    internal class SmsContact : IMAPIContact
    {
        private string address;

        public SmsContact(string address)
        {
            this.address = address;
        }

        public string FullAddress
        {
            get { return address; }
        }
    }

    internal class SmsFileMessage : IMAPIMessage
    {
        private string path;
        private IMAPIContact sender;
        private DateTime deliveryTime;
        private string subject;
        private EMessageFlags flags;

        public SmsFileMessage(string path)
        {
            this.path = path;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            sender = new SmsContact(lines[0]);
            deliveryTime = DateTime.ParseExact(lines[1].Trim(), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            subject = string.Join("\n", lines, 2, lines.Length - 2);
        }

        public DateTime LocalDeliveryTime
        {
            get { return deliveryTime; }
        }

        public string Subject
        {
            get { return subject; }
        }

        public IMAPIContact Sender
        {
            get { return sender; }
        }

        public EMessageFlags Flags
        {
            get { return flags; }
            set { flags = value; }
        }

        public string MessageID
        {
            get { return path; }
        }
    }

    internal class SmsFolder : IMAPIFolder
    {
        private List<SmsFileMessage> messages = new List<SmsFileMessage>();
        private int position;

        public SmsFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    messages.Add(new SmsFileMessage(file));
                }
            }
        }

        public int NumSubItems
        {
            get { return messages.Count; }
        }

        public void SortMessagesByDeliveryTime(TableSortOrder order)
        {
            messages.Sort(delegate(SmsFileMessage a, SmsFileMessage b)
            {
                int result = a.LocalDeliveryTime.CompareTo(b.LocalDeliveryTime);
                return order == TableSortOrder.TABLE_SORT_DESCEND ? -result : result;
            });
            position = 0;
        }

        public IMAPIMessage[] GetNextMessages(int count)
        {
            count = Math.Min(count, messages.Count - position);
            IMAPIMessage[] result = messages.GetRange(position, count).ToArray();
            position += count;
            return result;
        }

        public void DeleteMessage(string messageID)
        {
            File.Delete(messageID);
        }
    }
}
