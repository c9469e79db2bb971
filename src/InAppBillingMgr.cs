/*
 * Wraps the cross-platform in-app billing plugin to sell, restore and consume a single premium
 * product, and drives the dialogs around it. Each store method connects, makes one plugin call and
 * disconnects in a finally block, so calls share no connection and none needs another to run
 * first. Plugin purchase exceptions are rethrown as InAppBillingMgrException, which carries the
 * store's PurchaseError. The dialog methods build on these calls, report errors in message boxes,
 * and record a successful purchase in the app settings, where a non-null value marks premium as
 * owned.
 */
using DoDaWord.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Xamarin.Forms;

namespace DoDaWord
{
    /// <summary>
    /// Derives from CrossInAppBilling, whose static Current instance makes every store call below.
    /// </summary>
    class InAppBillingMgr : CrossInAppBilling
    {
        /// <summary>
        /// App whose Settings hold the stored premium purchase and whose MsgBoxMgr shows every
        /// dialog.
        /// </summary>
        private App _app;

        public InAppBillingMgr(App app)
        {
            _app = app;
        }

        /// <summary>
        /// Debug builds always use the test product id. Release builds pick the store id for the
        /// running platform, with iOS and UWP sharing one id; any other platform throws
        /// NotSupportedException.
        /// </summary>
        string GetProductId()
        {
            string productId = null;
            string platform = Xamarin.Forms.Device.RuntimePlatform;
            switch (platform)
            {
                case Device.iOS:
                    productId = Utils.IsDebug() ? "testproduct" : "dodaword.premium";
                    break;
                case Device.UWP:
                    productId = Utils.IsDebug() ? "testproduct" : "dodaword.premium";
                    break;
                case Device.Android:
                    productId = Utils.IsDebug() ? "testproduct" : "com.raldetia.dodaword";
                    break;
                default:
                    throw new NotSupportedException();
            }
            return productId;
        }

        /// <summary>
        /// Buys productId as an in-app purchase item with a fixed payload string and returns the
        /// plugin's purchase record. A plugin purchase failure surfaces as InAppBillingMgrException
        /// with the same PurchaseError and the original as its inner exception.
        /// </summary>
        public async Task<InAppBillingPurchase> PurchaseProductAsync(string productId)
        {
            InAppBillingPurchase inAppBillingPurchase = null;
            try
            {
                await Current.ConnectAsync();
                inAppBillingPurchase = await Current.PurchaseAsync(productId, ItemType.InAppPurchase, "apppayload");
            }
            catch (InAppBillingPurchaseException iape)
            {
                string msgError = String.Format("IAB Purchase of productId " + productId + " resulted in exception.");
                throw new InAppBillingMgrException(iape.PurchaseError, msgError, iape);
            }
            finally
            {
                // Disconnect runs on success and on failure, so the next call starts with its own
                // ConnectAsync.
                await Current.DisconnectAsync();
            }
            return inAppBillingPurchase;
        }

        /// <summary>
        /// Marks a purchase as consumed. On every platform except iOS it passes productId and
        /// purchaseToken to the plugin and returns the plugin's result.
        /// </summary>
        public async Task<InAppBillingPurchase> ConsumeProductAsync(string productId, string purchaseToken)
        {
            InAppBillingPurchase consumedInAppBillingPurchase = null;
            try
            {
                await Current.ConnectAsync();
                if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS)
                {
                    // Note, for iOS, the plugin is not implemented, see https://github.com/jamesmontemagno/InAppBillingPlugin/issues/323
                    // And since we can't get the transaction id (which is the purchase token) we can't use the consume component.
                    // We have to use in localy. The IAP is set to be able to be used only once, so when user download the app again, he will not be able to use it again. Not perfect, but acceptable.
                    var inAppBillingPurchase = new InAppBillingPurchase()
                    {
                        ProductId = productId
                    };
                    // On this path purchaseToken is ignored, and the returned record holds only
                    // ProductId.
                    consumedInAppBillingPurchase = inAppBillingPurchase;
                }
                else
                {
                    consumedInAppBillingPurchase = await Current.ConsumePurchaseAsync(productId, purchaseToken);
                }
            }
            catch (InAppBillingPurchaseException iape)
            {
                string msgError = String.Format("Consume productId " + productId + " resulted in exception.");
                throw new InAppBillingMgrException(iape.PurchaseError, msgError, iape);
            }
            finally
            {
                await Current.DisconnectAsync();
            }
            return consumedInAppBillingPurchase;
        }

        /// <summary>
        /// Lists the user's in-app purchases from the store; a null from the plugin is passed
        /// through unchanged.
        /// </summary>
        public async Task<IEnumerable<InAppBillingPurchase>> GetPurchasedProductsAsync()
        {
            IEnumerable<InAppBillingPurchase> inAppBillingPurchases = null;
            try
            {
                await Current.ConnectAsync();
                inAppBillingPurchases = await Current.GetPurchasesAsync(ItemType.InAppPurchase);
            }
            catch (InAppBillingPurchaseException iape)
            {
                var msgError = String.Format("Get purchased products resulted in exception.");
                throw new InAppBillingMgrException(iape.PurchaseError, msgError, iape);
            }
            finally
            {
                await Current.DisconnectAsync();
            }
            return inAppBillingPurchases;
        }

        /// <summary>
        /// Returns the first purchase whose ProductId equals productId, or null when none matches
        /// or the list is null. The listing manages its own connection, and its errors are
        /// rewrapped with this product's message while keeping the PurchaseError.
        /// </summary>
        public async Task<InAppBillingPurchase> CheckPurchaseOfProductAsync(string productId)
        {
            InAppBillingPurchase inAppBillingPurchase = null;
            try
            {
                var inAppBillingPurchases = await GetPurchasedProductsAsync();
                if (inAppBillingPurchases != null)
                {
                    inAppBillingPurchase = inAppBillingPurchases.FirstOrDefault(p => p.ProductId == productId);
                }
            }
            catch (InAppBillingMgrException iape)
            {
                var msgError = String.Format("CheckPurchaseOfProduct " + productId + " resulted in exception.");
                throw new InAppBillingMgrException(iape.PurchaseError, msgError, iape);
            }
            return inAppBillingPurchase;
        }

        /// <summary>
        /// Looks up store details, such as the localized price, for the given ids. The error
        /// message lists them, so ids a and b give "Get products info (a, b) resulted in
        /// exception.".
        /// </summary>
        public async Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(string[] productIds)
        {
            IEnumerable<InAppBillingProduct> inAppBillingProducts = null;
            try
            {
                await Current.ConnectAsync();
                inAppBillingProducts = await Current.GetProductInfoAsync(ItemType.InAppPurchase, productIds);
            }
            catch (InAppBillingPurchaseException iape)
            {
                var msgError = "Get products info (" + String.Join(", ", productIds) + ") resulted in exception.";
                throw new InAppBillingMgrException(iape.PurchaseError, msgError, iape);
            }
            finally
            {
                await Current.DisconnectAsync();
            }
            return inAppBillingProducts;
        }

        /// <summary>
        /// Makes the offer only when hasShownAd is true. It is made even if a purchase is already
        /// stored, with the message saying so. Only a non-null result replaces the stored purchase,
        /// so declining or failing keeps the previous value.
        /// </summary>
        public async Task PurchasePremiumVersionDialogAsync(bool hasShownAd)
        {
            if (hasShownAd)
            {
                var title = "Premium version";
                var msg = _app.Settings.PremiumVersionPurchase == null ? "Do you want to buy the premium version and get rid of the ads?" : "Congrats! Premium Version is already purchased.";
                try
                {
                    var inAppBillingPurchase = await PurchaseDialogAsync(title, msg, GetProductId());
                    if (inAppBillingPurchase != null)
                    {
                        _app.Settings.PremiumVersionPurchase = inAppBillingPurchase;
                    }
                }
                catch (InAppBillingMgrException iape)
                {
                    // Store errors show their PurchaseError name; any other exception shows its
                    // Message.
                    await ShowPurchaseError(title, iape.PurchaseError.ToString());
                }
                catch (Exception e)
                {
                    await ShowPurchaseError(title, e.Message);
                }
            }
        }

        /// <summary>
        /// Queries the store only while no purchase is stored and saves any match. It then reports
        /// the outcome in a box and returns only after the user taps Ok.
        /// </summary>
        public async Task CheckPurchasePremiumVersionDialogAsync()
        {
            var title = "Restore Premium version";
            try
            {
                InAppBillingPurchase inapp = null;
                if (_app.Settings.PremiumVersionPurchase == null)
                {
                    inapp = await CheckPurchaseOfProductAsync(GetProductId());
                    if (inapp != null)
                    {
                        _app.Settings.PremiumVersionPurchase = inapp;
                    }
                }
                var msg = _app.Settings.PremiumVersionPurchase != null ? "Premium version restored." : string.Join(Environment.NewLine, new[] {"Unable to restore Premium version at this time.", "If you have previously purchased the Premium version", "please try again later."});
                // Sync adding of msgbox
                var tcs = new TaskCompletionSource<bool>();
                // The callback closes the box and completes tcs, so awaiting tcs.Task holds this
                // method until the dialog is dismissed.
                _app.MsgBoxMgr.Show(title, msg, new[] { "Ok" }, null, null, async (DoDaWord.Common.Model.MsgBoxResult msgBoxResult) =>
                {
                    _app.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    tcs.SetResult(true);
                });
                await tcs.Task;
            }
            catch (InAppBillingMgrException iape)
            {
                await ShowPurchaseError(title, iape.PurchaseError.ToString());
            }
        }

        /// <summary>
        /// Shows a fixed apology with the error text in parentheses and completes once the user
        /// taps Ok.
        /// </summary>
        async Task ShowPurchaseError(string title, string errorDescription)
        {
            var tcs = new TaskCompletionSource<bool>();
            var msg = "Unable to purchase product at this time. Try again later. (" + errorDescription + ")";
            _app.MsgBoxMgr.Show(title, msg, new[] { "Ok" }, null, null, (DoDaWord.Common.Model.MsgBoxResult msgBoxResult) =>
            {
                _app.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                tcs.SetResult(true);
            });
            await tcs.Task;
        }

        /// <summary>
        /// Shows a loading box while product info is fetched, then a Yes/No prompt with msg plus
        /// the first product's localized price. It returns the purchase made on Yes, or null on No
        /// or on any error; errors are reported through ShowPurchaseError rather than thrown.
        /// </summary>
        async Task<InAppBillingPurchase> PurchaseDialogAsync(string title, string msg, string productId)
        {
            string[] productIds = new[] { productId };
            InAppBillingPurchase inAppBillingPurchase = null;
            var tcs = new TaskCompletionSource<bool>();
            object msgBoxLoading = null;
            try
            {
                // Sync adding of msgbox
                msgBoxLoading = _app.MsgBoxMgr.Show("DoDaWord", "Loading billing info...");
                // A null or empty product list is turned into ItemUnavailable before any prompt is
                // shown.
                var inAppBillingProducts = await GetProductInfoAsync(productIds);
                if (inAppBillingProducts == null) 
                {
                    throw new InAppBillingMgrException(PurchaseError.ItemUnavailable, "Could not get product info. Got null products");
                }
                else if (inAppBillingProducts.Count() < 1)
                {
                    throw new InAppBillingMgrException(PurchaseError.ItemUnavailable, "Could not get product info. Got none products");
                }
                // Closing and nulling the loading box here keeps the finally block from closing it
                // a second time. If an exception comes earlier, the finally block closes it
                // instead.
                _app.MsgBoxMgr.Close(msgBoxLoading);
                msgBoxLoading = null;
                // A missing localized price shows as empty text. For a message M, the prompt reads
                // M, a newline, then "Current local price:" with the price on its own line.
                var localPrice = (inAppBillingProducts.First().LocalizedPrice ?? String.Empty);
                msg = string.Join(Environment.NewLine, new[] { msg, "Current local price:\r\n" + localPrice });
                _app.MsgBoxMgr.Show(title, msg, new[] { "Yes", "No" }, null, null, async (DoDaWord.Common.Model.MsgBoxResult msgBoxResult) =>
                {
                    _app.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                    if (msgBoxResult.BtnBottomStr == "Yes")
                    {
                        try
                        {
                            // The purchase runs inside the button callback, and its outcome
                            // reaches the awaiting code through tcs. SetException makes await
                            // tcs.Task rethrow into the catch blocks below.
                            inAppBillingPurchase = await PurchaseProductAsync(productId);
                            tcs.SetResult(true);
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    }
                    else
                    {
                        // No completes with false and leaves the result null.
                        tcs.SetResult(false);
                    }
                });
                // Waits until a button is pressed and any purchase has finished.
                await tcs.Task;
            }
            catch (InAppBillingPurchaseException iape)
            {
                await ShowPurchaseError(title, iape.PurchaseError.ToString());
            }
            catch (Exception e)
            {
                await ShowPurchaseError(title, e.Message);
            }
            finally
            {
                if (msgBoxLoading != null)
                {
                    _app.MsgBoxMgr.Close(msgBoxLoading);
                    msgBoxLoading = null;
                }
            }
            return inAppBillingPurchase;
        }

    }
}
