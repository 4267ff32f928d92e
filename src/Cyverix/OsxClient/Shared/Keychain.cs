/*
 * Wraps the macOS keychain as internet-password items that share one service name, which also
 * serves as each item's label. Every account name is lowercased before storing or lookup, and the
 * comment separates categories of items, defaulting to "Evsatix SDP". Single-item calls build a
 * record through PasswordRecord, then query, update, add or remove it. Wipe, RenameKeys and
 * FindKeys query up to 100 matching items at once. KeychainItem is the JSON shape that ImportItems
 * turns into SetPassword calls.
 */
using System;
using Foundation;
using Security;
using Shared.Debug;
using Shared.Utility.Json;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Cyverix.OsxClient.Shared
{
    [DataContract]
    public class KeychainItem
    {
        [DataMember(Name = "account")]
        public string Account { get; }

        [DataMember(Name = "value")]
        public string Value { get; }

        [DataMember(Name = "comment")]
        public string Comment { get; }

        [DataMember(Name = "description")]
        public string Description { get; }

        /// <summary>
        /// The properties are get-only, so Json.NET fills them through this constructor, matching
        /// parameters to the JSON keys account, value, comment and description.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public KeychainItem(string account, string value, string comment, string description)
        {
            Account = account;
            Value = value;
            Comment = comment;
            Description = description;
        }
    }
    public class Keychain
    {
        private readonly string serviceName;

        public Keychain(string serviceName)
        {
            this.serviceName = serviceName;
        }

        /// <summary>
        /// Looks the item up by lowercased account and comment. When none is found, the out value
        /// is an empty string and the result is false; otherwise it is the stored bytes decoded as
        /// UTF-8.
        /// </summary>
        public bool GetPassword(string username, out string password, string comment = "Evsatix SDP")
        {
            var passrecord = PasswordRecord(username, comment: comment);
            var found = FindRecord(passrecord);
            if (found == null) {
                password = String.Empty;
                return false;
            }
            password = NSString.FromData(found.ValueData, NSStringEncoding.UTF8);
            return true;
        }

        public SecStatusCode SetPassword(string username, string password, string comment = "Evsatix SDP", string description = "Evsatix SDP")
        {
            var passrecord = PasswordRecord(username, comment: comment, description: description);
            // The password is stored as UTF-8 string data, which GetPassword decodes the same way.
            passrecord.ValueData = NSData.FromString(password);
            return UpdateOrAddRecord(passrecord);
        }

        public SecStatusCode DeletePassword(string username, string comment = "Evsatix SDP")
        {
            var passrecord = PasswordRecord(username, comment: comment);
            return DeleteRecord(passrecord);
        }

        /// <summary>
        /// If a match already exists, the record is the query and only its value data is updated.
        /// Otherwise a new item is added.
        /// </summary>
        private SecStatusCode UpdateOrAddRecord(SecRecord record)
        {
            SecStatusCode keychainError;
            SecKeyChain.QueryAsRecord(record, out keychainError);
            // Any status other than Success, whether not found or an error, leads to Add, and
            // Add's status is returned.
            if (keychainError == SecStatusCode.Success)
            {
                // The second record carries only the new value, so the item's other attributes
                // stay as they are.
                return SecKeyChain.Update(record, new SecRecord(SecKind.InternetPassword) { ValueData = record.ValueData });
            }
            else
            {
                return SecKeyChain.Add(record);
            }
        }

        private SecRecord FindRecord(SecRecord query)
        {
            SecStatusCode keychainError;
            var ret = SecKeyChain.QueryAsRecord(query, out keychainError);
            // On any failure the caller sees null, so not-found and errors look the same.
            return keychainError != SecStatusCode.Success ? null : ret;
        }

        private SecStatusCode DeleteRecord(SecRecord searchRecord)
        {
            return SecKeyChain.Remove(searchRecord);
        }

        private SecRecord PasswordRecord(string username, string comment = "Evsatix SDP", string description = null)
        {
            // Lowercasing the account means "Alice" and "alice" name the same item, and bulk
            // prefix searches must compare against lowercase accounts.
            var passrecord = new SecRecord(SecKind.InternetPassword)
            {
                Service = serviceName,
                Account = username.ToLowerInvariant(),
                Label = serviceName,
                Comment = comment,
                MatchCaseInsensitive = true,
            };
            if (description != null)
            {
                passrecord.Description = description;
            }
            return passrecord;
        }

        public void Wipe()
        {
            // Each query returns at most 100 items, so the loop repeats until a query finds
            // nothing. It stops early if any removal fails, so an item that cannot be removed does
            // not loop forever.
            while (true)
            {
                var lookup = new SecRecord(SecKind.InternetPassword)
                {
                    Service = serviceName,
                    Label = serviceName,
                    Accessible = SecAccessible.AfterFirstUnlock
                };

                // This searches InternetPassword items, the kind the rest of this class stores.
                var result = SecKeyChain.QueryAsRecord(lookup, 100, out var keychainError);
                if (result == null || result.Length == 0)
                {
                    return;
                }

                foreach (var record in result)
                {
                    // Removal matches by account and value data alone.
                    var remove = new SecRecord(SecKind.InternetPassword)
                    {
                        Account = record.Account,
                        ValueData = record.ValueData
                    };
                    if (SecKeyChain.Remove(remove) != SecStatusCode.Success)
                    {
                        return;
                    }
                }
            }
        }

        // This function renames all of servicename="EvsaTix SDP" with comment="comment" with prefix "oldPrefix"
        public void RenameKeys(string oldPrefix, string newPrefix, string comment = "Evsatix SDP")
        {
            SecStatusCode keychainError;
            var lookup = new SecRecord(SecKind.InternetPassword)
            {
                Service = serviceName,
                Label = serviceName,
                Comment = comment,
                Accessible = SecAccessible.AfterFirstUnlock
            };

            var result = SecKeyChain.QueryAsRecord(lookup, 100, out keychainError);
            // A missing query result counts as no records. Only accounts that start with
            // oldPrefix, compared as written, are renamed, out of at most 100 items.
            var records = result?.Where(rec => rec.Account.StartsWith(oldPrefix)) ?? new SecRecord[0];

            foreach (var record in records)
            {
                // Replace swaps every occurrence of oldPrefix, not only the leading one: "ab-ab"
                // with "ab" to "cd" becomes "cd-cd".
                var newKey = record.Account.Replace(oldPrefix, newPrefix);
                Log.Info("Renaming keychain entry '$" + record.Account + "' to '$" + newKey + "'.");

                // First add the new key, so a failed add keeps the old one
                var newrecord = PasswordRecord(newKey, comment: comment);
                newrecord.ValueData = record.ValueData;
                if (SecKeyChain.Add(newrecord) != SecStatusCode.Success)
                {
                    Log.Warn("Failed to add key '$" + newKey + "' while renaming.");
                    continue;
                }

                if (SecKeyChain.Remove(new SecRecord(SecKind.InternetPassword)
                {
                    Account = record.Account,
                    ValueData = record.ValueData
                }) != SecStatusCode.Success)
                {
                    Log.Warn("Failed to remove key '$" + record.Account + "' while renaming.");
                }
            }
        }

        public void ImportItems(string jsonString)
        {
            // Each item goes through SetPassword, so an existing match gets its value updated and
            // anything else is added. A failed item is logged, and the rest still import.
            var items = Serializer.ToArray<KeychainItem>(jsonString);
            foreach (var item in items)
            {
                Log.Info("Importing key: " + item.Account + " , " + item.Comment + ", " + item.Description);
                var ret = SetPassword(item.Account, item.Value, item.Comment, item.Description);
                if (ret != SecStatusCode.Success)
                {
                    Log.Error($"Unable to import key: {item.Account}, {item.Comment}, {item.Description}, {ret}");
                }
            }
        }

        public List<SecRecord> FindKeys(string prefix, string comment = "Evsatix SDP")
        {
            var lookup = new SecRecord(SecKind.InternetPassword)
            {
                Service = serviceName,
                Label = serviceName,
                Comment = comment,
                Accessible = SecAccessible.AfterFirstUnlock
            };

            var result = SecKeyChain.QueryAsRecord(lookup, 100, out var keychainError);
            // The prefix is lowercased to match the lowercased accounts, so "Profile" matches
            // "profileabc". Only the first 100 items of the query are searched.
            return result == null ? new List<SecRecord>() : result.Where(r => r.Account.StartsWith(prefix.ToLowerInvariant())).ToList();
        }
    }
}
