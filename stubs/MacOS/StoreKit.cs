// Stand-in for macOS StoreKit: every payment fails as unpaid, reported to the transaction observers.
using System.Collections.Generic;
using Foundation;

namespace StoreKit
{
    public enum SKPaymentTransactionState
    {
        Purchasing,
        Purchased,
        Failed,
        Restored
    }

    public class SKPayment : NSObject
    {
        public string ProductIdentifier { get; private set; }

        public static SKPayment CreateFrom(string productIdentifier) => new SKPayment { ProductIdentifier = productIdentifier };
    }

    public class SKPaymentTransaction : NSObject
    {
        public SKPaymentTransactionState TransactionState { get; internal set; }
        public NSData TransactionReceipt { get; internal set; }
        public NSError Error { get; internal set; }
    }

    public abstract class SKPaymentTransactionObserver : NSObject
    {
        public abstract void UpdatedTransactions(SKPaymentQueue queue, SKPaymentTransaction[] transactions);
    }

    public class SKPaymentQueue : NSObject
    {
        private readonly List<SKPaymentTransactionObserver> observers = new List<SKPaymentTransactionObserver>();

        public static SKPaymentQueue DefaultQueue { get; } = new SKPaymentQueue();

        public void AddTransactionObserver(SKPaymentTransactionObserver observer)
        {
            observers.Add(observer);
        }

        public void AddPayment(SKPayment payment)
        {
            // Fails each payment at once, calling observers before AddPayment returns; the real
            // queue reports Purchasing first and calls them later.
            var transaction = new SKPaymentTransaction
            {
                TransactionState = SKPaymentTransactionState.Failed,
                Error = new NSError { Code = 2, LocalizedDescription = "Payment not made: " + payment.ProductIdentifier }
            };
            foreach (var observer in observers.ToArray())
                observer.UpdatedTransactions(this, new[] { transaction });
        }

        /// <summary>
        /// Empty; the real call removes the transaction from the queue.
        /// </summary>
        public void FinishTransaction(SKPaymentTransaction transaction)
        {
        }
    }
}
