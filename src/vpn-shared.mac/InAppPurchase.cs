using System;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using Newtonsoft.Json.Linq;
using Serilog;
using StoreKit;

namespace Dalrotia.VPN.Shared.OSX
{
    // The sandboxed app's store: buys through StoreKit and hands the receipt on to the OE API.
    public class InAppPurchase : SKPaymentTransactionObserver, IStore
    {
        const string ProductId = "com.dalrotia.PhantomVPN.premium";
        const string TransactionKey = "oe_transaction";
        TaskCompletionSource<bool> purchase;

        public InAppPurchase()
        {
            SKPaymentQueue.DefaultQueue.AddTransactionObserver(this);
        }

        public Task Purchase()
        {
            purchase = new TaskCompletionSource<bool>();
            SKPaymentQueue.DefaultQueue.AddPayment(SKPayment.CreateFrom(ProductId));
            return purchase.Task;
        }

        public override void UpdatedTransactions(SKPaymentQueue queue, SKPaymentTransaction[] transactions)
        {
            foreach (var transaction in transactions)
            {
                switch (transaction.TransactionState)
                {
                    case SKPaymentTransactionState.Purchased:
                        DiContainer.Resolve<ISettings>().Set(TransactionKey, Convert.ToBase64String(transaction.TransactionReceipt.ToArray()));
                        queue.FinishTransaction(transaction);
                        RetryCreatingOeTransaction().ContinueWith(task => purchase?.TrySetResult(true));
                        break;
                    case SKPaymentTransactionState.Failed:
                        Log.Information($"Purchase failed: {transaction.Error?.LocalizedDescription}");
                        queue.FinishTransaction(transaction);
                        purchase?.TrySetResult(false);
                        break;
                }
            }
        }

        // Posts a kept receipt to the OE API; it is kept until that succeeds.
        public async Task RetryCreatingOeTransaction()
        {
            var settings = DiContainer.Resolve<ISettings>();
            var receipt = settings.Get(TransactionKey, "");
            if (string.IsNullOrEmpty(receipt))
                return;

            await new VpnApiClient<JObject>(VpnSettings.OeApiUrl, "v2/app-store/transactions", "").Refresh("", new JObject { ["receipt"] = receipt });
            settings.Set(TransactionKey, "");
        }
    }
}
