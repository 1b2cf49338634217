/*
 * Checks that DataStorage finds a cheque only by the exact order id, sum and refund flag, deletes
 * either one record or every record of an order, and keeps records after the folder is reopened.
 */
using System;
using System.IO;
using Brarovo.Front.Api.UzFiscalModuleSicNt.Storage;
using Xunit;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Tests
{
    public class StorageTests
    {
        [Fact]
        public void StoredCheque_IsFoundByOrderSumAndRefundFlag_DeletedNarrowOrWide_AndReopens()
        {
            // A fresh folder per run, so records from earlier runs cannot match.
            var folder = Path.Combine(Path.GetTempPath(), "uzfiscal-storage-" + Guid.NewGuid());
            var order = Guid.NewGuid();
            using (var storage = new DataStorage(folder))
            {
                storage.Insert(order, 12.5m, false, "0300", "UZ1", "7");
                // Same order and sum as the first insert but with the refund flag set, so it is
                // stored as a separate record.
                storage.Insert(order, 12.5m, true, "0300", "UZ1", "8");
                storage.Insert(order, 3m, false, "0300", "UZ1", "9");

                Assert.Equal("7", storage.TryGetFiscalizedOrder(order, 12.5m, false).ReceiptSeq);
                // A sum of 12 does not match 12.5, so the sum must be equal, not merely close.
                Assert.Null(storage.TryGetFiscalizedOrder(order, 12m, false));
                Assert.Null(storage.TryGetFiscalizedOrder(Guid.NewGuid(), 12.5m, false));

                // The narrow delete removes only the refund record, and the sale record with the
                // same sum survives.
                storage.Delete(order, 12.5m, true);
                Assert.Null(storage.TryGetFiscalizedOrder(order, 12.5m, true));
                Assert.NotNull(storage.TryGetFiscalizedOrder(order, 12.5m, false));
            }

            // The first instance is disposed before this one opens the same folder.
            using (var reopened = new DataStorage(folder))
            {
                var found = reopened.TryGetFiscalizedOrder(order, 3m, false);
                Assert.Equal(("0300", "UZ1", "9"), (found.AppletVersion, found.TerminalId, found.ReceiptSeq));

                // The wide delete takes only the order id and removes all its records.
                reopened.Delete(order);
                Assert.Null(reopened.TryGetFiscalizedOrder(order, 12.5m, false));
                Assert.Null(reopened.TryGetFiscalizedOrder(order, 3m, false));
            }
        }
    }
}
