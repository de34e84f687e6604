/*
 * Checks two UserDataExtra operations on bare objects, without a scene. RemovePayloads removes the
 * Payload field from stored receipts and from the metadata of IAP gallery slots. MergeData takes a
 * newer profile's name.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using Xunit;

namespace Game.Tests
{
    public class ReceiptTests
    {
        /// <summary>
        /// Paid's Payload is itself an escaped JSON string; Plain has no Payload and so should come
        /// out of RemovePayloads unchanged.
        /// </summary>
        const string Paid = "{\"Store\":\"GooglePlay\",\"TransactionID\":\"GPA.1\",\"Payload\":\"{\\\"json\\\":\\\"x\\\",\\\"signature\\\":\\\"y\\\"}\"}";
        const string Plain = "{\"Store\":\"GooglePlay\",\"TransactionID\":\"GPA.2\"}";

        [Fact]
        public void RemovePayloadsStripsOnlyReceiptsThatCarryOne()
        {
            UserDataExtra extra = new UserDataExtra
            {
                PurchaseReceipts = new Dictionary<string, string> { { "10_002", Paid }, { "10_005", Plain } },
                PortifolioSlots = new List<GallerySlotReceipt>
                {
                    new GallerySlotReceipt(GallerySlotReceipt.Currency.IAP, Paid),
                    new GallerySlotReceipt(GallerySlotReceipt.Currency.GEMS, string.Empty),
                },
            };

            // Returns true because one receipt changed; the stripped receipt keeps its store and
            // transaction id, and the IAP slot's metadata ends up equal to the stripped receipt
            // string.
            Assert.True(extra.RemovePayloads());
            JObject stripped = JObject.Parse(extra.PurchaseReceipts["10_002"]);
            Assert.Null(stripped["Payload"]);
            Assert.Equal("GPA.1", (string)stripped["TransactionID"]);
            Assert.Equal("GooglePlay", (string)stripped["Store"]);
            Assert.Equal(Plain, extra.PurchaseReceipts["10_005"]);
            Assert.Equal(extra.PurchaseReceipts["10_002"], extra.PortifolioSlots[0].MetaData);
            Assert.Equal(string.Empty, extra.PortifolioSlots[1].MetaData);

            // A second run finds nothing left to strip and returns false.
            Assert.False(extra.RemovePayloads());
        }

        [Fact]
        public void AProfileWithoutAdReceiptsMergesANewerName()
        {
            UserDataExtra mine = new UserDataExtra { NameAdjective = "Gentle", NameNoun = "Pencil", NameNumber = 3, DateModified = 1 };
            // The incoming profile's DateModified of 2 is newer than 1, so all three name parts
            // are taken.
            mine.MergeData(new UserDataExtra { NameAdjective = "Brave", NameNoun = "Fox", NameNumber = 7, DateModified = 2 });
            Assert.Equal(("Brave", "Fox", 7), (mine.NameAdjective, mine.NameNoun, mine.NameNumber));
        }
    }
}
