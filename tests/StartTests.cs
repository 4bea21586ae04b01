/*
 * Tests of launch on a fresh device folder: the subscription screen with store prices, entry into
 * evaluation mode, declined purchases that stay on the subscription screen, and the video-sync
 * notice that comes before everything else.
 */
using System;
using Android.Widget;
using Device;
using WelvoTor.CrewNerd;
using Xunit;

namespace WelvoTor.Tests
{
	public class StartTests
	{
		public StartTests()
		{
			EngineTest.UseFreshDeviceFolder();
		}

		[Fact]
		public void UnpaidLicenceCheckLeadsToEvaluationMode()
		{
			Phone.Start();

			// The store knows no purchase, so the options show with the store's prices.
			Assert.IsType<SubscriptionActivity>(Phone.Foreground);
			Assert.Null(Phone.Dialog);
			// The button text is the option's name, a newline, and the price the store reports.
			Assert.Equal("Monthly Subscription\n$0.99/month", Phone.View<Button>(Resource.Id.btnSubscribeMonthly).Text);
			Assert.Equal("Lifetime Subscription\n$0.99", Phone.View<Button>(Resource.Id.btnSubscribeLifetime).Text);

			Phone.Tap("btnEvaluate");
			Assert.Equal("Evaluation Mode Selected", Phone.Dialog.Title);
			Phone.PressDialogButton("Let's Go!");

			Assert.IsType<MainActivity>(Phone.Foreground);
			Assert.True(Model.Instance.IsTrial);
			// The model keeps the screen now in front as its current activity.
			Assert.Same(Phone.Foreground, Model.Instance.Activity);
		}

		[Fact]
		public void UnpaidPurchaseEndsInPurchaseNotCompleted()
		{
			Phone.Start();

			// Each of the three purchase options is declined in turn and must end on the same
			// dialog.
			foreach (var option in new[] { "btnSubscribeMonthly", "btnSubscribeAnnual", "btnSubscribeLifetime" })
			{
				Phone.Tap(option);
				Assert.Equal("Purchase not completed", Phone.Dialog.Title);
				Phone.PressDialogButton("OK");
				// A declined payment does not go on into the app.
				Assert.IsType<SubscriptionActivity>(Phone.Foreground);
			}
		}

		[Fact]
		public void VideoSyncNoticeComesFirst()
		{
			// The setting lives on the shared model, so finally turns it off again for the tests
			// that follow.
			Model.Instance.Settings.VideoSyncEnabled = true;
			try
			{
				Phone.Start();
				Assert.IsType<SplashActivity>(Phone.Foreground);
				Assert.Equal("Video Sync", Phone.Dialog.Title);

				// Pressing it is the practice's official start.
				var pressed = DateTimeOffset.UtcNow;
				Phone.PressDialogButton("Start Practice");
				Assert.IsType<SubscriptionActivity>(Phone.Foreground);
				Assert.True(Model.Instance.PracticeStartTime >= pressed);
			}
			finally
			{
				Model.Instance.Settings.VideoSyncEnabled = false;
			}
		}
	}
}
