/*
 * Decides at startup whether the user may enter the main screen with full access or in trial mode,
 * and sells the monthly, annual or lifetime purchase when needed. OnCreate hides the purchase
 * buttons and starts an asynchronous license check; HaveValidSubscription queries the billing
 * store for both purchase kinds and the three products and returns a status plus the product list.
 * StartLicenseCheck turns that status into one of four outcomes: go straight in, show priced
 * purchase buttons, report a completed pending purchase, or report a still pending one.
 * PurchaseSubscription runs a purchase from a button. Every successful or trial path ends in
 * ProceedToMainActivity, which dismisses the current blocking dialog held in startupDialog before
 * leaving.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System;
using Plugin.InAppBilling;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Android.Content.PM;
using System.Linq;
using System.Collections.Generic;
using Android.Util;
using Android.Runtime;
using WelvoTor;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace WelvoTor.CrewNerd
{
    /// <summary>
    /// Portrait-only and not exported, so only this app can start it; NoHistory is false, so
    /// ProceedToMainActivity's Finish call is what removes it from the back stack.
    /// </summary>
    [Activity(Label = "CrewNerd", ScreenOrientation = ScreenOrientation.Portrait, Icon = "@drawable/crewnerdicon", NoHistory = false, Exported = false)]
    public class SubscriptionActivity : AppCompatActivity
    {
        /// <summary>
        /// Log tag taken from the class name, so every Log call here is grouped under
        /// SubscriptionActivity.
        /// </summary>
        private static readonly string TAG = typeof(SubscriptionActivity).Name;
        /// <summary>
        /// Store product id of the monthly recurring subscription; public so other code can compare
        /// against RecurringSubscriptionSku.
        /// </summary>
        public const string MonthlySubscriptionSKU = "crewnerd_full_use_199";
        /// <summary>
        /// Store product id of the annual recurring subscription, also public for the same
        /// comparisons.
        /// </summary>
        public const string AnnualSubscriptionSKU = "crewnerd_full_use_annual";
        /// <summary>
        /// Lifetime access is sold as a one-time in-app product, not as a subscription, which is
        /// why purchase and lookup pass ItemType.InAppPurchase for it.
        /// </summary>
        private const string LifetimeSubscriptionSKU = "lifetimesub";
        /// <summary>
        /// The three purchase buttons get their captions from store prices only once the product
        /// list is known.
        /// </summary>
        Button btnSubscribeMonthly;
        Button btnSubscribeAnnual;
        Button btnSubscribeLifetime;
        Button btnEvaluate;
        /// <summary>
        /// Container for the purchase options; kept Gone until StartLicenseCheck has a full product
        /// list to show.
        /// </summary>
        RelativeLayout rootView;
        /// <summary>
        /// Whichever blocking dialog is currently on screen (checking, failed, complete or
        /// pending), kept so the next step or ProceedToMainActivity can dismiss it before showing
        /// another or leaving.
        /// </summary>
        AlertDialog startupDialog;

        /// <summary>
        /// Sets up the screen with its options hidden, then starts the license check, which decides
        /// everything that follows.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            Log.Debug(TAG, "OnCreate");
            base.OnCreate(savedInstanceState);
            // The analytics instance must be stored before any Track call; all tracking goes
            // through the null-conditional MixpanelAPI property, so without this line events are
            // silently skipped.
            WelvoTor.CrewNerd.SubscriptionActivity.MixpanelAPI = Xam.Plugin.Mixpanel.Android.MPMetrics.MixpanelAPI.GetInstance(this, "YOUR_MIXPANEL_TOKEN");

            SupportActionBar.SetDisplayOptions(0, 10);
            SupportActionBar.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Black));

            // Honors the user's setting to run without the status bar.
            if (Model.Instance.Settings.HideStatus)
            {
                // Turn off the status bar
                Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            }

            SetContentView(Resource.Layout.Subscription);

            // Standard navigation with the home display option cleared, so the action bar shows no
            // home icon.
            SupportActionBar.NavigationMode = AndroidX.AppCompat.App.ActionBar.NavigationModeStandard;
            SupportActionBar.SetDisplayOptions(0, AndroidX.AppCompat.App.ActionBar.DisplayShowHome);

            // Each button is wired once here; the handlers only start a purchase or a trial, so a
            // click before the options are visible is not possible while rootView is Gone.
            btnEvaluate = FindViewById<Button>(Resource.Id.btnEvaluate);
            btnSubscribeMonthly = FindViewById<Button>(Resource.Id.btnSubscribeMonthly);
            btnSubscribeAnnual = FindViewById<Button>(Resource.Id.btnSubscribeAnnual);
            btnSubscribeLifetime = FindViewById<Button>(Resource.Id.btnSubscribeLifetime);
            rootView = FindViewById<RelativeLayout>(Resource.Id.rootViewForSubscription);
            btnEvaluate.Click += BtnEvaluate_Click;
            btnSubscribeMonthly.Click += BtnSubscribeMonthly_Click;
            btnSubscribeAnnual.Click += BtnSubscribeAnnual_Click;
            btnSubscribeLifetime.Click += BtnSubscribeLifetime_Click;

            // Options stay hidden and out of the accessibility tree until the store confirms that
            // all three products exist.
            rootView.Visibility = ViewStates.Gone;
            rootView.ImportantForAccessibility = ImportantForAccessibility.No;
            rootView.SetAccessibilityDelegate(new View.AccessibilityDelegate());

            // Fire-and-forget: StartLicenseCheck is async void, so OnCreate returns right away
            // while the checking dialog stays up.
            StartLicenseCheck();
        }

        /// <summary>
        /// Single exit to the main screen for every path; isTrialMode selects restricted evaluation
        /// mode or full access.
        /// </summary>
        private void ProceedToMainActivity(bool isTrialMode)
        {
            // Dismisses the dialog only if it is still showing, then drops the reference so no
            // later step dismisses a stale dialog.
            if (startupDialog != null)
            {
                if (startupDialog.IsShowing)
                    startupDialog.Dismiss();
                startupDialog = null;
            }

            // IsTrial on the shared model is the flag the rest of the app reads to apply
            // evaluation limits.
            Model.Instance.IsTrial = isTrialMode;
            // Trial sessions get at least one tracking hour; for example a stored 0.5 becomes 1.0,
            // while 2.0 is left as is. Full access never changes the setting.
            if (isTrialMode && Model.Instance.Settings.TrackingHours < 1.0f)
            {
                Model.Instance.Settings.TrackingHours = 1.0f;
            }
            // Finish after starting MainActivity so Back from the main screen does not return to
            // this purchase screen.
            StartActivity(typeof(MainActivity));
            Finish();
        }

        /// <summary>
        /// Each purchase button passes only its product id; PurchaseSubscription works out the item
        /// type from it.
        /// </summary>
        void BtnSubscribeMonthly_Click(object sender, System.EventArgs e)
        {
            PurchaseSubscription(MonthlySubscriptionSKU);
        }

        void BtnSubscribeAnnual_Click(object sender, System.EventArgs e)
        {
            PurchaseSubscription(AnnualSubscriptionSKU);
        }

        void BtnSubscribeLifetime_Click(object sender, System.EventArgs e)
        {
            PurchaseSubscription(LifetimeSubscriptionSKU);
        }

        /// <summary>
        /// Evaluation is chosen by the user here; the dialog cannot be cancelled, so the only way
        /// on is the button that enters trial mode.
        /// </summary>
        void BtnEvaluate_Click(object sender, System.EventArgs e)
        {
            new AlertDialog.Builder(this)
                .SetTitle("Evaluation Mode Selected")
                .SetMessage("You now have access to all CrewNerd features for up to 100 strokes. Use the app menu to access the in-app help for more information about using CrewNerd.")
                .SetIcon(Resource.Drawable.crewnerdicon)
                .SetCancelable(false)
                .SetPositiveButton("Let's Go!", (s, a) => {
                    // The event is recorded before leaving, while the activity still exists.
                    MixpanelAPI?.Track("EvaluationModeSelected");

                    ProceedToMainActivity(true);
                })
                .Create().Show();
        }

        /// <summary>
        /// Forwards permission results to Xamarin.Essentials so its pending permission requests can
        /// complete, then lets the base class handle them.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Outcome of HaveValidSubscription that StartLicenseCheck switches on.
        /// </summary>
        public enum SubscriptionStatus
        {
            /// <summary>
            /// No usable purchase found, or the check failed; also the starting value until
            /// something better is proven.
            /// </summary>
            Invalid,
            /// <summary>
            /// A purchase in an accepted state was found, or an unexpired stored expiration or the
            /// free-app setting stood in for it.
            /// </summary>
            Valid,
            /// <summary>
            /// A purchase recorded earlier as pending has now been acknowledged during this check.
            /// </summary>
            PurchaseComplete,
            /// <summary>
            /// The newest purchase is still awaiting payment.
            /// </summary>
            PurchasePending
        }

        //
        // Subscription validation
        //
        private async void StartLicenseCheck()
        {
            // Runs on the UI thread; after each await it continues there, so dialogs and views can
            // be touched directly.
            Log.Debug(TAG, "Starting license check");
            // Non-cancellable, so the user cannot slip past the check while the store is being
            // queried.
            var checkingDialog = new AlertDialog.Builder(this)
                .SetTitle("CrewNerd")
                .SetMessage("Checking subscription...")
                .SetIcon(Resource.Drawable.crewnerdicon)
                .SetCancelable(false)
                .Create();
            checkingDialog.Show();
            // Stored so the outcome branches below can dismiss it before showing their own dialog.
            startupDialog = checkingDialog;

            // The returned tuple carries the status and the product list (null when the product
            // lookup did not finish).
            var result = await HaveValidSubscription();
            switch (result.Item1)
            {
                // Valid: enter with full access, recording the product id when the first entry in
                // the list is monthly or annual.
                case SubscriptionStatus.Valid:
                    var productValid = result.Item2?.FirstOrDefault();
                    if (productValid?.ProductId == MonthlySubscriptionSKU || productValid?.ProductId == AnnualSubscriptionSKU)
                    {
                        Model.Instance.RecurringSubscriptionSku = productValid?.ProductId;
                    }
                    ProceedToMainActivity(false);
                    break;
                // Invalid: either show the three priced options, or, if any product is missing,
                // assume the store is unreachable and fall back to trial mode.
                case SubscriptionStatus.Invalid:
                    var products = result.Item2;
                    // Each product is matched by id, so the order of the returned list does not
                    // matter; a null list gives null for all three.
                    var monthlyProduct = products?.Where(p => p.ProductId == MonthlySubscriptionSKU)?.FirstOrDefault();
                    var annualProduct = products?.Where(p => p.ProductId == AnnualSubscriptionSKU)?.FirstOrDefault();
                    var lifetimeProduct = products?.Where(p => p.ProductId == LifetimeSubscriptionSKU)?.FirstOrDefault();
                    // All three products are needed to build the button captions; one missing
                    // (including a null list) takes the failure path instead.
                    if (monthlyProduct == null || annualProduct == null || lifetimeProduct == null)
                    {
                        var failedDialog = new AlertDialog.Builder(this)
                            .SetTitle("Unable to verify subscription")
                            .SetMessage("We're currently unable to contact the Google Play store to check your subscription status. Please check your internet connection and try again. You may continue for 10 minutes or 100 strokes without a subscription.")
                            .SetIcon(Resource.Drawable.crewnerdicon)
                            .SetCancelable(false)
                            .SetPositiveButton("Dismiss", (s, e) =>
                            {
                                MixpanelAPI?.Track("EvaluationModeDefaulted");

                                ProceedToMainActivity(true);
                            })
                            .Create();
                        // Replaces the checking dialog with the failure dialog and keeps it in
                        // startupDialog so ProceedToMainActivity dismisses it.
                        if (startupDialog.IsShowing)
                            startupDialog.Dismiss();
                        failedDialog.Show();
                        startupDialog = failedDialog;
                    }
                    else
                    {
                        // The options become the screen itself, so no dialog is kept.
                        if(startupDialog.IsShowing)
                            startupDialog.Dismiss();
                        startupDialog = null;

                        // Captions use the store's localized prices, for example a price string
                        // "$1.99" gives "Monthly Subscription\n$1.99/month".
                        rootView.Visibility = ViewStates.Visible;
                        btnSubscribeMonthly.Text = $"Monthly Subscription\n{monthlyProduct.LocalizedPrice}/month";
                        btnSubscribeAnnual.Text = $"Annual Subscription\n{annualProduct.LocalizedPrice}/year";
                        btnSubscribeLifetime.Text = $"Lifetime Subscription\n{lifetimeProduct.LocalizedPrice}";
                        MixpanelAPI?.Track("PresentSubscriptionOptions");
                    }
                    break;
                // PurchaseComplete: a pending purchase was just acknowledged; tell the user, then
                // enter with full access when they tap OK.
                case SubscriptionStatus.PurchaseComplete:
                    var productComplete = result.Item2?.FirstOrDefault();
                    if (productComplete?.ProductId == MonthlySubscriptionSKU || productComplete?.ProductId == AnnualSubscriptionSKU)
                    {
                        Model.Instance.RecurringSubscriptionSku = productComplete?.ProductId;
                    }
                    // The checking dialog is replaced by the result dialog, which is kept for
                    // ProceedToMainActivity to dismiss.
                    if (startupDialog.IsShowing)
                        startupDialog.Dismiss();
                    startupDialog = new AlertDialog.Builder(this)
                        .SetTitle("Purchase complete!")
                        .SetMessage("Your purchase is complete. You now have unrestricted access to the application.")
                        .SetIcon(Resource.Drawable.crewnerdicon)
                        .SetCancelable(false)
                        .SetPositiveButton("OK", (s, e) =>
                        {
                            ProceedToMainActivity(false);
                        })
                        .Create();
                    startupDialog.Show();
                    break;
                // PurchasePending: payment not yet complete, so after OK the user continues in
                // trial mode; a later check can acknowledge it once the store reports it as
                // Purchased.
                case SubscriptionStatus.PurchasePending:
                    if (startupDialog.IsShowing)
                        startupDialog.Dismiss();
                    startupDialog = new AlertDialog.Builder(this)
                        .SetTitle("Purchase pending")
                        .SetMessage("Your subscription purchase is still pending. CrewNerd will continue in evaluation mode until your purchase is complete.")
                        .SetIcon(Resource.Drawable.crewnerdicon)
                        .SetCancelable(false)
                        .SetPositiveButton("OK", (s, e) =>
                        {
                            ProceedToMainActivity(true);
                        })
                        .Create();
                    startupDialog.Show();
                    break;
            }
        }

        /// <summary>
        /// Static so it needs no activity instance; all state it reads or writes lives in
        /// Model.Instance.Settings. It never throws for billing failures: they are caught, tracked
        /// and leave the status at Invalid before the fallback rules below run.
        /// </summary>
        public static async Task<Tuple<SubscriptionStatus, IEnumerable<InAppBillingProduct>>> HaveValidSubscription()
        {
            // assume the worst until we find a valid subscription
            var status = SubscriptionStatus.Invalid;
            // Both product lists stay null unless the product lookups complete; the caller treats
            // a null result as store unreachable.
            IEnumerable<InAppBillingProduct> subscriptionProducts = null;
            IEnumerable<InAppBillingProduct> inAppProducts = null;
            // Becomes true only once both purchase queries have returned; the offline fallback
            // below applies only when it is still false.
            bool gotPurchaseInfo = false;

            try
            {
                Log.Info(TAG, "HaveValidSubscription - connecting");
                // Every exit from the try, normal or by exception, reaches the finally block,
                // which disconnects.
                var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                if (connected)
                {
                    Log.Info(TAG, "HaveValidSubscription - connected");

                    // Subscriptions and one-time products are queried separately, because the
                    // lifetime product is a one-time purchase.
                    var subPurchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription);
                    var onetimePurchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
                    // From here on the store has answered, so a stored expiration is no longer
                    // used as a fallback even if a later step throws.
                    gotPurchaseInfo = true;

                    // Sorted ascending by transaction time then reversed, so the first element is
                    // the newest one-time purchase.
                    var onetimePurchaseItems = onetimePurchases
                        ?.OrderBy(i => i.TransactionDateUtc)
                        ?.Reverse()
                        ?.ToArray();
                    var lifetimePurchase = onetimePurchaseItems?.FirstOrDefault();
                    if (lifetimePurchase != null)
                    {
                        Log.Info(TAG, $"HaveValidSubscription - lifetime sub purchase found - productId={lifetimePurchase.ProductId}, state={lifetimePurchase.State}, id={lifetimePurchase.Id}, json={lifetimePurchase.OriginalJson}");
                    }
                    // Same newest-first ordering for subscription purchases.
                    var subPurchaseItems = subPurchases
                        ?.OrderBy(i => i.TransactionDateUtc)
                        ?.Reverse()
                        ?.ToList();
                    var subscriptionPurchase = subPurchaseItems?.FirstOrDefault();
                    if (subscriptionPurchase != null)
                    {
                        Log.Info(TAG, $"HaveValidSubscription - other sub purchase found - productId={subscriptionPurchase.ProductId}, state={subscriptionPurchase.State}, id={subscriptionPurchase.Id}, json={subscriptionPurchase.OriginalJson}");
                    }

                    // A one-time (lifetime) purchase takes precedence over any subscription
                    // purchase; only one purchase is then judged.
                    var purchase = lifetimePurchase ?? subscriptionPurchase;

                    // Without any purchase the status stays Invalid and only the product lookup
                    // below runs.
                    if (purchase != null)
                    {
                        Log.Info(TAG, $"HaveValidSubscription - found a purchase, productId={purchase.ProductId}, state={purchase.State}, id={purchase.Id}, json={purchase.OriginalJson}");

                        // Is it a pending purchase that we need to acknowledge?
                        if (!string.IsNullOrEmpty(Model.Instance.Settings.PendingPurchaseToken) && purchase.State == Plugin.InAppBilling.PurchaseState.Purchased && purchase.PurchaseToken == Model.Instance.Settings.PendingPurchaseToken)
                        {
                            // Entered only when a token saved by PurchaseSubscription for a
                            // pending payment matches this purchase and it is now Purchased, so
                            // each pending purchase is acknowledged once.
                            Log.Info(TAG, "HaveValidSubscription - Acknowledging completed purchase");
                            try
                            {
                                // Clearing the saved token after acknowledging keeps the next
                                // check from acknowledging it again and lets it take the
                                // state-based path.
                                await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                                Model.Instance.Settings.PendingPurchaseToken = String.Empty;
                                status = SubscriptionStatus.PurchaseComplete;
                                MixpanelAPI?.TrackMap("PendingPurchaseCompleted", new Dictionary<string, Java.Lang.Object>
                                 {
                                     { "PurchaseId", purchase.Id },
                                     { "SKU", purchase.ProductId },
                                     { "PurchaseToken", purchase.PurchaseToken }
                                 });
                            }
                            catch (InAppBillingPurchaseException purchaseFailure)
                            {
                                // Only a billing-unavailable failure gets one reconnect-and-retry;
                                // any other code is rethrown to the outer catch.
                                Log.Info(TAG, $"HaveValidSubscription - Acknowledgement failed - considering a retry, code='{purchaseFailure.PurchaseError}', msg='{purchaseFailure.Message}'");
                                if (purchaseFailure.PurchaseError == PurchaseError.BillingUnavailable)
                                {
                                    Log.Info(TAG, "HaveValidSubscription - Acknowledgement failed - retrying");
                                    try
                                    {
                                        // Reconnects the billing client before the single retry.
                                        await CrossInAppBilling.Current.DisconnectAsync();
                                        await CrossInAppBilling.Current.ConnectAsync(true);
                                        await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                                        Log.Info(TAG, "HaveValidSubscription - Acknowledgement failed - retry succeeded");
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Log.Info(TAG, $"HaveValidSubscription - Acknowledgement failed - retry failed - '" + ex.Message + "'");
                                        // A failed retry is rethrown to the outer catch, which
                                        // tracks it and leaves the status Invalid.
                                        throw;
                                    }
                                } else
                                {
                                    Log.Info(TAG, $"HaveValidSubscription - Acknowledgement failed - unexpected code - not retrying");
                                    // Rethrown to the outer catch, where it is tracked and logged.
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            // Normal path: judge the purchase by its reported state.
                            Log.Info(TAG, $"HaveValidSubscription - checking purchase state ({purchase.State})");
                            // Any state not listed below falls to default and leaves the status
                            // Invalid, which then clears any stored expiration.
                            switch (purchase.State)
                            {
                                default:
                                    MixpanelAPI?.TrackMap("InvalidPurchaseState", new Dictionary<string, Java.Lang.Object>
                                    {
                                        { "PurchaseState", purchase.State.ToString() },
                                        { "SKU", purchase.ProductId }
                                    });
                                    Log.Info(TAG, $"HaveValidSubscription - state={purchase.State} => status=Invalid");
                                    break;
                                // Purchased, Purchasing, Restored and FreeTrial all count as valid
                                // access.
                                case Plugin.InAppBilling.PurchaseState.Purchased:
                                case Plugin.InAppBilling.PurchaseState.Purchasing:
                                case Plugin.InAppBilling.PurchaseState.Restored:
                                case Plugin.InAppBilling.PurchaseState.FreeTrial:
                                    status = SubscriptionStatus.Valid;
                                    MixpanelAPI?.TrackMap("SubscriptionVerified", new Dictionary<string, Java.Lang.Object>
                                    {
                                        { "PurchaseId", purchase.Id },
                                        { "SKU", purchase.ProductId },
                                        { "TransactionDate", purchase.TransactionDateUtc.ToShortDateString() }
                                    });
                                    Log.Info(TAG, $"HaveValidSubscription - state={purchase.State} => status=Valid");
                                    break;
                                // Pending payment is reported separately so the caller can explain
                                // it and continue in trial mode.
                                case Plugin.InAppBilling.PurchaseState.PaymentPending:
                                    status = SubscriptionStatus.PurchasePending;
                                    MixpanelAPI?.TrackMap("PaymentPending", new Dictionary<string, Java.Lang.Object>
                                     {
                                         { "PurchaseId", purchase.Id },
                                         { "SKU", purchase.ProductId },
                                         { "PurchaseToken", purchase.PurchaseToken }
                                     });
                                    Log.Info(TAG, $"HaveValidSubscription - state={purchase.State} => status=PaymentPending");
                                    break;
                            }
                        }

                        // Only a valid purchase refreshes the stored expiration used as the
                        // offline fallback.
                        if (status == SubscriptionStatus.Valid)
                        {
                            Log.Info(TAG, $"HaveValidSubscription - calculating scheduled expiration");
                            // Expiration is transaction time plus a period chosen by product id:
                            // monthly 31 days, annual 365, lifetime 30×365 = 10950 days, any other
                            // id 1 day. A monthly purchase made at time T gives T + 31 days.
                            var scheduledExpiration = purchase.TransactionDateUtc + purchase.ProductId switch
                            {
                                MonthlySubscriptionSKU => TimeSpan.FromDays(31.0),
                                AnnualSubscriptionSKU => TimeSpan.FromDays(365.0),
                                LifetimeSubscriptionSKU => TimeSpan.FromDays(30.0 * 365.0),
                                _ => TimeSpan.FromDays(1)
                            };
                            Log.Info(TAG, $"HaveValidSubscription - Valid app subscription found (state={purchase.State}) - setting expiration date");
                            // Stored as ticks; an offline check later rebuilds a DateTime from
                            // this value and compares it with the current UTC time.
                            Model.Instance.Settings.SubscriptionExpirationInTicks = scheduledExpiration.Ticks;
                        }
                    }
                    else
                    {
                        Log.Info(TAG, $"HaveValidSubscription - subscription NOT found (status = {status})");
                    }

                    // Product info is fetched whatever the status, so the caller can show prices
                    // when the status is Invalid.
                    subscriptionProducts = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, MonthlySubscriptionSKU, AnnualSubscriptionSKU);
                    inAppProducts = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, LifetimeSubscriptionSKU);

                    // When the store answered but nothing valid was found, a leftover expiration
                    // is cleared, so a later offline check cannot grant access from it.
                    if (status == SubscriptionStatus.Invalid && Model.Instance.Settings.SubscriptionExpirationInTicks > 0)
                    {
                        // Zero ticks rebuilds to DateTime.MinValue, which is never later than now,
                        // so the offline fallback stays off.
                        Model.Instance.Settings.SubscriptionExpirationInTicks = 0;
                        Log.Info(TAG, $"HaveValidSubscription - no valid subscription - clearing prior subscription expiration (state={purchase?.State})");
                        if (purchase != null)
                        {
                            MixpanelAPI?.TrackMap("SubscriptionNotVerified", new Dictionary<string, Java.Lang.Object>
                             {
                                 { "SKU", purchase.Id },
                                 { "PurchaseState", purchase.State.ToString() },
                                 { "TransactionDate", purchase.TransactionDateUtc.ToShortDateString() }
                             });
                        }
                    }
                }
                else
                {
                    // Connection failure leaves gotPurchaseInfo false, which enables the offline
                    // fallback below.
                    Log.Info(TAG, "HaveValidSubscription - can't connect");
                }
            }
            catch (InAppBillingPurchaseException errPurchase)
            {
                // Billing errors, including rethrown acknowledgement failures, are tracked with
                // their error code and swallowed here.
                MixpanelAPI?.TrackMap("SubscriptionCheckFailed", new Dictionary<string, Java.Lang.Object>
                {
                    { "ExceptionType", "InAppBillingPurchaseException" },
                    { "Message", errPurchase.Message },
                    { "PurchaseError", errPurchase.PurchaseError.ToString() },
                });
                Log.Info(TAG, $"HaveValidSubscription - InAppBillingPurchaseException ({errPurchase.PurchaseError}) - {errPurchase.Message}");
            }
            catch (System.Exception ex)
            {
                // Any other exception is tracked and swallowed as well, so the caller always gets
                // a result.
                MixpanelAPI?.TrackMap("SubscriptionCheckFailed", new Dictionary<string, Java.Lang.Object>
                {
                    { "ExceptionType", ex.GetType().Name },
                    { "Message", ex.Message }
                });
                Log.Info(TAG, "HaveValidSubscription - " + ex.GetType().Name + " - " + ex.Message);
            }
            finally
            {
                // Disconnects on every path so the billing connection is not left open between
                // checks.
                await CrossInAppBilling.Current.DisconnectAsync();
            }

            // Fallback rules apply only when no positive status was found above.
            if (status == SubscriptionStatus.Invalid)
            {
                // Used only if the store never answered the purchase queries: a stored expiration
                // still in the future keeps access. For example, an expiration stored at T + 31
                // days, checked offline at T + 10 days, gives Valid.
                if (!gotPurchaseInfo)
                {
                    // We died checking with the app store, but we have a scheduled expiration.
                    var scheduledExpiration = new System.DateTime(Model.Instance.Settings.SubscriptionExpirationInTicks);
                    // The rebuilt DateTime is compared with UtcNow by ticks, which matches the UTC
                    // transaction time used when the value was stored.
                    if (scheduledExpiration > System.DateTime.UtcNow)
                    {
                        status = SubscriptionStatus.Valid;
                        MixpanelAPI?.TrackMap("AcceptUnexpiredSubscription", new Dictionary<string, Java.Lang.Object>
                         {
                             { "ScheduledExpiration", scheduledExpiration.ToShortDateString() }
                         });
                        Log.Info(TAG, $"HaveValidSubscription: using an unexpired subscription");
                    }
                }
                // The free-app setting overrides everything and grants full access.
                if (Model.Instance.Settings.AppIsFree)
                {
                    status = SubscriptionStatus.Valid;
                    MixpanelAPI?.Track("AcceptFreeSubscription");
                    Log.Info(TAG, $"HaveValidSubscription: using developer subscription");
                }
            }

            // Products are returned only when both lookups succeeded; otherwise null goes back so
            // StartLicenseCheck shows the store-unreachable dialog for an Invalid status.
            IEnumerable<InAppBillingProduct> productsResult = default;
            if (subscriptionProducts != null && inAppProducts != null)
            {
                productsResult = subscriptionProducts.Concat(inAppProducts);
                Log.Info(TAG, $"HaveValidSubscription: returning status={status}, with {productsResult.Count()} available products");
            } else
            {
                Log.Info(TAG, $"HaveValidSubscription: returning status={status}, with no available products");
            }
            // The status and product list go back together in one tuple.
            return new Tuple<SubscriptionStatus, IEnumerable<InAppBillingProduct>>(status, productsResult);
        }

        /// <summary>
        /// Runs a store purchase for one product id; async void so button handlers can start it
        /// without awaiting. Every failure ends in a dialog rather than an exception.
        /// </summary>
        private async void PurchaseSubscription(string subscriptionSku)
        {
            try
            {
                // Records the attempt before connecting, so failed connections are also counted.
                MixpanelAPI?.TrackMap("PurchaseInitiated", new Dictionary<string, Java.Lang.Object>{{"SKU", subscriptionSku}});
                Log.Info(TAG, $"PurchaseSubscription: connecting");
                // Not connecting throws a general exception, which the second catch turns into a
                // dialog that continues in trial mode.
                var connected = await CrossInAppBilling.Current.ConnectAsync(true);
                if (connected)
                {
                    Log.Info(TAG, $"PurchaseSubscription: connected, purchasing sku=" + subscriptionSku);
                    // The lifetime product is bought as a one-time purchase; the monthly and
                    // annual ids are bought as subscriptions.
                    var purchase = await CrossInAppBilling.Current.PurchaseAsync(
                    subscriptionSku,
                    subscriptionSku == LifetimeSubscriptionSKU ? ItemType.InAppPurchase : ItemType.Subscription);
                    Log.Info(TAG, $"PurchaseSubscription: purchase complete - productId={purchase?.ProductId}, state={purchase?.State}, id={purchase?.Id}, json={purchase?.OriginalJson}");
                    if (purchase != null)
                    {
                        MixpanelAPI?.TrackMap("PurchaseAsyncCompleted", new Dictionary<string, Java.Lang.Object>{
                            { "SKU", subscriptionSku },
                            { "PurchaseState", purchase.State.ToString() }
                        });
                        // A pending payment cannot be acknowledged yet; its token is saved so a
                        // later HaveValidSubscription can recognize and acknowledge it once it
                        // becomes Purchased.
                        if (purchase.State == Plugin.InAppBilling.PurchaseState.PaymentPending)
                        {
                            Model.Instance.Settings.PendingPurchaseToken = purchase.PurchaseToken;
                            Log.Info(TAG, $"PurchaseSubscription: payment pending - notify user and continue in trial mode");
                            // Dialog code goes through RunOnUiThread, guarded so nothing is shown
                            // on an activity that is finishing or destroyed; display errors are
                            // swallowed.
                            RunOnUiThread(() =>
                            {
                                if (!IsDestroyed && !IsFinishing)
                                {
                                    try {
                                        new AlertDialog.Builder(this)
                                            .SetTitle("Payment pending")
                                            .SetMessage("Your payment is pending. When your payment is completed you will get full access to the application. CrewNerd will continue in evaluation mode.")
                                            .SetIcon(Resource.Drawable.crewnerdicon)
                                            .SetPositiveButton("OK", (s, e) => ProceedToMainActivity(true))
                                            .Create().Show();
                                    } catch (System.Exception) {}
                                }
                            });
                            // Returns without acknowledging; the finally block still disconnects.
                            return;
                        }
                        Log.Info(TAG, $"PurchaseSubscription: purchase complete! Acknowledging");
                        // The result is only logged; whether it succeeded or failed, the user
                        // proceeds with full access.
                        var acknowledged = await CrossInAppBilling.Current.AcknowledgePurchaseAsync(purchase.PurchaseToken);
                        Log.Info(TAG, $"PurchaseSubscription: Acknowlement " + (acknowledged ? "succeeded" : "failed"));
                        // Only recurring products are recorded; a lifetime purchase leaves
                        // RecurringSubscriptionSku unchanged.
                        if (purchase?.ProductId == MonthlySubscriptionSKU || purchase?.ProductId == AnnualSubscriptionSKU)
                        {
                            Model.Instance.RecurringSubscriptionSku = purchase?.ProductId;
                        }
                        // Leaves for the main screen with full access.
                        ProceedToMainActivity(false);
                    }
                    else
                    {
                        Log.Info(TAG, $"PurchaseSubscription: PurchaseAsync returned null");
                        // A null purchase result is turned into a general exception so the second
                        // catch reports it and continues in trial mode.
                        throw new System.Exception("The subscription purchase failed unexpectedly. Please try again later.");
                    }
                }
                else
                {
                    Log.Info(TAG, $"PurchaseSubscription: can't connect");
                    throw new System.Exception("Can't connect to the app store. Please try again later.");
                }
            }
            catch (InAppBillingPurchaseException pex)
            {
                // Store errors are tracked with the product id and error code before a message is
                // chosen.
                MixpanelAPI?.TrackMap("PurchaseException", new Dictionary<string, Java.Lang.Object>
                {
                    { "Exception", "InAppBillingPurchaseException" },
                    { "SKU", subscriptionSku },
                    { "PurchaseError", pex.PurchaseError.ToString() },
                    { "Message", pex.Message }
                });
                Log.Info(TAG, $"PurchaseSubscription: InAppBillingPurchaseException: PurchaseError={pex.PurchaseError}, Message='{pex.Message}'");
                // Starts from the store's own message, which the switch below always replaces.
                var message = pex.Message;
                // Decides whether OK enters trial mode or just closes the dialog so the user can
                // choose an option again.
                var shouldContinue = false;
                // Connectivity and unknown errors let the user continue in trial mode; declined,
                // invalid, not-allowed and cancelled payments keep them on the options screen to
                // try again.
                switch (pex.PurchaseError)
                {
                    // All store connectivity failures share one message and allow continuing.
                    case PurchaseError.BillingUnavailable:
                    case PurchaseError.AppStoreUnavailable:
                    case PurchaseError.ServiceUnavailable:
                    case PurchaseError.ServiceDisconnected:
                    case PurchaseError.ServiceTimeout:
                        message = $"Can't communicate with the app store. Please try again later. ({pex.PurchaseError})";
                        shouldContinue = true;
                        break;
                    // GeneralError is shown to the user as a declined payment.
                    case PurchaseError.GeneralError:
                        message = "Payment was declined. Please check and try again.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid. Please check and try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed. Please check and try again.";
                        break;
                    case PurchaseError.UserCancelled:
                        message = "Purchase cancelled. Please select one of the options shown below.";
                        break;
                    // Unlisted codes are reported with their code and also allow continuing.
                    default:
                        message = $"An unexpected error occurred. Please report this to CrewNerd customer support (code = '{pex.PurchaseError}').";
                        shouldContinue = true;
                        break;
                }

                // Shown on the UI thread and only while the activity is alive; the suffix about
                // evaluation mode appears only when shouldContinue is set.
                RunOnUiThread(() =>
                {
                    if (!IsDestroyed && !IsFinishing)
                    {
                        try {
                            new AlertDialog.Builder(this)
                                .SetTitle("Purchase not completed")
                                .SetMessage($"{message}{(shouldContinue ? " Continuing in evaluation mode." : "")}")
                                .SetIcon(Resource.Drawable.crewnerdicon)
                                .SetPositiveButton("OK", (s, e) => {
                                    // Without shouldContinue, OK only closes the dialog and the
                                    // purchase options stay on screen.
                                    if (shouldContinue)
                                    {
                                        ProceedToMainActivity(true);
                                    }
                                })
                                .Create().Show();
                        } catch (System.Exception) {}
                    }
                });
            }
            catch (System.Exception ex)
            {
                // Catches the general exceptions thrown above (no connection, null purchase) and
                // any other failure; always continues in trial mode after OK.
                MixpanelAPI?.TrackMap("PurchaseSystemException", new Dictionary<string, Java.Lang.Object>
                {
                    { "ExceptionType", ex.GetType().Name },
                    { "SKU", subscriptionSku },
                    { "Message", ex.Message },
                });
                Log.Info(TAG, $"PurchaseSubscription: Exception: Message='{ex.Message}'");
                // Same UI-thread and lifecycle guards as the other dialogs; the exception message
                // is shown to the user.
                RunOnUiThread(() =>
                {
                    if (!IsDestroyed && !IsFinishing)
                    {
                        try {
                            new AlertDialog.Builder(this)
                                .SetTitle("Purchase failed")
                                .SetMessage($"Please report this unexpected error to CrewNerd customer support: '{ex.Message}' Continuing in evaluation mode.")
                                .SetIcon(Resource.Drawable.crewnerdicon)
                                .SetPositiveButton("OK", (s, e) => ProceedToMainActivity(true))
                                .Create().Show();
                        } catch (System.Exception) {}
                    }
                });
            }
            finally
            {
                // Disconnects after every purchase attempt, including the pending-payment return
                // and both error paths.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }

        /// <summary>
        /// Static pass-through to the shared model, so the static HaveValidSubscription can track
        /// events too; until OnCreate assigns it, the value may be null and the null-conditional
        /// calls skip tracking.
        /// </summary>
        private static Xam.Plugin.Mixpanel.Android.MPMetrics.MixpanelAPI MixpanelAPI { get => Model.Instance.MixpanelAPI; set => Model.Instance.MixpanelAPI = value; }
    }
}
