using System;
using System.IO;
using Android.Widget;
using Device;
using WelvoTor.CrewNerd;
using Xunit;

namespace WelvoTor.Tests
{
	public class StartTests
	{
		[Fact]
		public void UnpaidLicenceCheckLeadsToEvaluationMode()
		{
			Environment.SetEnvironmentVariable("DEVICE_DATA", Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N")));
			Phone.Start();

			// The store knows no purchase, so the options show with the store's prices.
			Assert.IsType<SubscriptionActivity>(Phone.Foreground);
			Assert.Null(Phone.Dialog);
			Assert.Equal("Monthly Subscription\n$0.99/month", Phone.View<Button>(Resource.Id.btnSubscribeMonthly).Text);
			Assert.Equal("Lifetime Subscription\n$0.99", Phone.View<Button>(Resource.Id.btnSubscribeLifetime).Text);

			Phone.Tap("btnEvaluate");
			Assert.Equal("Evaluation Mode Selected", Phone.Dialog.Title);
			Phone.PressDialogButton("Let's Go!");

			Assert.IsType<MainActivity>(Phone.Foreground);
			Assert.True(Model.Instance.IsTrial);
			Assert.Same(Phone.Foreground, Model.Instance.Activity);
		}
	}
}
