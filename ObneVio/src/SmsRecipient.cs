/*
 * Holds one SMS recipient and builds it from a string-keyed dictionary, mapping snake_case keys
 * onto fields through a helper that turns missing or null entries into empty strings.
 */
using System;
using System.Collections.Generic;

namespace ObneVio {
    internal sealed class SmsRecipient {
        public int Id;
        public bool Excluded;
        /// <summary>
        /// Error is never read from the dictionary and keeps its empty default; other values become
        /// text through ToString, so a numeric source_row of 12 becomes "12".
        /// </summary>
        public static SmsRecipient FromDictionary(Dictionary<string, object> value) {
            return new SmsRecipient {
                Id = Convert.ToInt32(Get(value, "id")),
                SourceRow = Get(value, "source_row").ToString(),
                FirstName = Get(value, "first_name").ToString(),
                LastName = Get(value, "last_name").ToString(),
                FullName = Get(value, "full_name").ToString(),
                RawPhone = Get(value, "raw_phone").ToString(),
                Phone = Get(value, "phone").ToString(),
                City = Get(value, "city").ToString(),
                Status = Get(value, "status").ToString(),
                Excluded = Convert.ToBoolean(Get(value, "excluded")),
            };
        }

        /// <summary>
        /// The empty-string fallback leaves text fields empty, but Convert.ToInt32 and
        /// Convert.ToBoolean throw FormatException on it when id or excluded is missing.
        /// </summary>
        private static object Get(Dictionary<string, object> value, string key) {
            object item;
            if (!value.TryGetValue(key, out item) || item == null) {
                return "";
            }
            return item;
        }
        /// <summary>
        /// Empty defaults keep text fields non-null even when a recipient is created without
        /// FromDictionary.
        /// </summary>
        public string SourceRow = "";
        public string FirstName = "";
        public string LastName = "";
        public string FullName = "";
        public string RawPhone = "";
        public string Phone = "";
        public string City = "";
        public string Status = "";
        public string Error = "";
    }
}
