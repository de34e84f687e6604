using System;
using System.Collections.Generic;
using Rallavio.Communication.Model;
using Newtonsoft.Json;
using UnityEngine;

namespace Rallavio {
    public static class Utils {
        public static bool HasInternetAccess {
            get { return Application.internetReachability != NetworkReachability.NotReachable; }
        }

        /// <summary>Now as "yyyy_MM_dd-HH_mm_ss", the form the gallery's dates are read in.</summary>
        public static string GetStringTimeStamp() {
            return DateTime.Now.ToString("yyyy_MM_dd-HH_mm_ss");
        }

        /// <summary>
        /// Rewrites each stored receipt that carries a payload without it; true if any changed.
        /// </summary>
        public static bool RemovePayloadFromDictionary(Dictionary<string, string> receipts) {
            bool changed = false;
            if (receipts == null) {
                return changed;
            }
            List<string> keys = new List<string>(receipts.Keys);
            foreach (string key in keys) {
                if (receipts[key] != null && receipts[key].Contains("Payload")) {
                    receipts[key] = RemovePayload(receipts[key]);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>A store receipt (JSON with Store, TransactionID and Payload) without its Payload.</summary>
        public static string RemovePayload(string receipt) {
            StrAdReceipt data = JsonConvert.DeserializeObject<StrAdReceipt>(receipt);
            data.Payload = null;
            return JsonConvert.SerializeObject(data);
        }
    }
}
