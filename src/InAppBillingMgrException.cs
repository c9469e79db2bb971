/*
 * Exception for billing manager failures that carries the store's PurchaseError alongside the
 * usual message and inner exception. The constructors that take no code leave PurchaseError at the
 * enum's default value.
 */
using System;
using Plugin.InAppBilling.Abstractions;

namespace DoDaWord
{
    class InAppBillingMgrException : Exception
    {
        public InAppBillingMgrException()
        {
        }

        public InAppBillingMgrException(PurchaseError purchaseError)
        {
            PurchaseError = purchaseError;
        }

        public InAppBillingMgrException(PurchaseError purchaseError, string msg)
            : base(msg)
        {
            PurchaseError = purchaseError;
        }

        public InAppBillingMgrException(PurchaseError purchaseError, string msg, Exception exception)
            : base(msg, exception)
        {
            PurchaseError = purchaseError;
        }

        /// <summary>
        /// Set only by the constructors.
        /// </summary>
        public PurchaseError PurchaseError { get; private set; }
    }
}
