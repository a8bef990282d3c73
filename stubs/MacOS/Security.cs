// Stand-in for macOS Security's keychain: generic passwords kept in memory by service.
using System.Collections.Generic;
using Foundation;

namespace Security
{
    public enum SecKind
    {
        GenericPassword
    }

    public enum SecAccessible
    {
        AlwaysThisDeviceOnly
    }

    public enum SecStatusCode
    {
        Success = 0,
        DuplicateItem = -25299,
        ItemNotFound = -25300
    }

    public class SecRecord
    {
        public SecRecord(SecKind kind)
        {
        }

        public NSData Generic { get; set; }
        public NSData ValueData { get; set; }
        public string Service { get; set; }
        public SecAccessible Accessible { get; set; }
    }

    public static class SecKeyChain
    {
        /// <summary>
        /// Items are keyed by Service alone, and every other record field is ignored, unlike the
        /// real keychain, which stores and matches on them too.
        /// </summary>
        private static readonly Dictionary<string, NSData> items = new Dictionary<string, NSData>();

        public static SecStatusCode Add(SecRecord record)
        {
            lock (items)
            {
                if (items.ContainsKey(record.Service))
                    return SecStatusCode.DuplicateItem;
                items[record.Service] = record.ValueData;
                return SecStatusCode.Success;
            }
        }

        public static NSData QueryAsData(SecRecord query, bool wantPersistentReference, out SecStatusCode result)
        {
            lock (items)
            {
                result = items.TryGetValue(query.Service, out var data) ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
                return data;
            }
        }
    }
}
