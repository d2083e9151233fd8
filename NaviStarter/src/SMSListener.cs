/*
 * Finds the MAPI message store named "SMS" and scans its receive folder, newest first, for
 * messages whose subject contains "?m=". The delivery time of the newest message already handled
 * is kept as a string in a registry value, so older messages are skipped across restarts.
 * CheckForNewSMS only looks. GetNewMessages collects the matching messages, marks them read,
 * deletes them and moves the stored time forward. ControlServer calls the first and then the
 * second.
 */
using Microsoft.Win32;
using Microsoft.WindowsMobile.PocketOutlook;
using System.Collections.Generic;
using MAPIdotnet;
using DrateMex.Properties;
using System;

namespace DrateMex
{
    public class SMSListener 
    {
        readonly string KeyName = "Software\\" + Resources.BRAND_NAME;
        
        private const string SMS_TAG = "?m=";
        private const string SMS_TIME = "LastSmsTime";

        private RegistryKey key = null;

        private MAPI mapi;
        /// <summary>
        /// Stays null if no store has the display name "SMS".
        /// </summary>
        private IMAPIMsgStore smsStore = null;

        public SMSListener()
        {
            // Opens the key if it already exists, so the stored time carries over.
            key = Registry.LocalMachine.CreateSubKey(KeyName);
            mapi = new MAPI();
            IMAPIMsgStore[] stores = mapi.MessageStores;
            foreach (IMAPIMsgStore store in stores)
            {
                if (store.DisplayName == "SMS")
                {
                    smsStore = store;
                    return;
                }
            }
        }

        /// <summary>
        /// Written with ToString and read back with DateTime.Parse. A missing value reads as
        /// DateTime.MinValue. Each access goes to the registry, so the loops below re-read it for
        /// every message.
        /// </summary>
        protected DateTime LastSMSTime
        {
            get { return DateTime.Parse((String)key.GetValue(SMS_TIME, DateTime.MinValue.ToString())); }
            set
            {
                key.SetValue(SMS_TIME, value.ToString(), RegistryValueKind.String);
                key.Flush();
            }
        }

        /// <summary>
        /// Because messages are sorted newest first, every message newer than the stored time comes
        /// before the first older one. The method returns true at the first newer message with the
        /// tag. It does not move the stored time forward in that case.
        /// </summary>
        public bool CheckForNewSMS()
        {
            IMAPIFolder smsFolder = smsStore.OpenFolder(smsStore.ReceiveFolder);
            if (smsFolder != null)
            {
                int rowCount = smsFolder.NumSubItems;
                if (rowCount > 0)
                {
                    smsFolder.SortMessagesByDeliveryTime(TableSortOrder.TABLE_SORT_DESCEND);
                    IMAPIMessage[] messages = smsFolder.GetNextMessages(rowCount);
                    DateTime firstSMSTime = messages[0].LocalDeliveryTime;

                    foreach (IMAPIMessage message in messages)
                    {
                        if (message.LocalDeliveryTime > LastSMSTime)
                        {
                            if (message.Subject.IndexOf(SMS_TAG) >= 0)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            // Example: stored 10:00, newest message 10:05 without the tag, next
                            // message 09:50. On reaching 09:50, the stored time moves to 10:05, so
                            // the 10:05 message is never checked again.
                            if (LastSMSTime < firstSMSTime)
                            {
                                LastSMSTime = firstSMSTime;
                            }
                            break;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null, not an empty list, when the folder cannot be opened, is empty, or holds no
        /// new tagged message.
        /// </summary>
        public List<string[]> GetNewMessages()
        {
            IMAPIFolder smsFolder = smsStore.OpenFolder(smsStore.ReceiveFolder);
            if (smsFolder != null)
            {
                int rowCount = smsFolder.NumSubItems;
                if (rowCount > 0)
                {
                    List<string[]> receivedMessages = new List<string[]>();
                    smsFolder.SortMessagesByDeliveryTime(TableSortOrder.TABLE_SORT_DESCEND);
                    IMAPIMessage[] messages = smsFolder.GetNextMessages(rowCount);
                    DateTime firstSMSTime = messages[0].LocalDeliveryTime;

                    foreach (IMAPIMessage message in messages)
                    {
                        if (message.LocalDeliveryTime > LastSMSTime)
                        {
                            string subj = message.Subject;
                            if (subj.IndexOf(SMS_TAG) >= 0)
                            {
                                // Starts at the '+' or just after the last '<', whichever index is
                                // larger. "Name <+12345>" gives "+12345>", and the Trim below
                                // gives "+12345". A plain "12345" has neither character, so it
                                // starts at index 0 and keeps the whole string.
                                string phone = message.Sender.FullAddress.Substring(Math.Max(message.Sender.FullAddress.IndexOf('+'), message.Sender.FullAddress.LastIndexOf('<') + 1));
                                phone = phone.Trim('<', '>');
                                receivedMessages.Add(new string[] { subj, phone });
                                message.Flags = EMessageFlags.MSGFLAG_READ;
                                // Deleting the message stops it being returned again even if the
                                // stored time is later reset.
                                smsFolder.DeleteMessage(message.MessageID);
                            }
                        }
                        else
                        {
                            if (LastSMSTime < firstSMSTime)
                            {
                                LastSMSTime = firstSMSTime;
                            }
                            break;
                        }
                    }
                    // Covers the case where every message was newer, so the loop ended without
                    // reaching the update inside it.
                    if (LastSMSTime < firstSMSTime)
                    {
                        LastSMSTime = firstSMSTime;
                    }
                    if (receivedMessages.Count > 0)
                    {
                        return receivedMessages;
                    }
                }
            }
            return null;
        }
    }
}
