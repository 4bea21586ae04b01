// Stand-in for Plugin.StoreReview: asking for an in-app review prints one log line and does
// nothing else.
namespace Plugin.StoreReview
{
	public interface IStoreReview
	{
		void RequestReview(bool testMode);
	}

	public static class CrossStoreReview
	{
		public static IStoreReview Current { get; } = new StoreReview();

		sealed class StoreReview : IStoreReview
		{
			public void RequestReview(bool testMode) => Android.Util.Log.Info("StoreReview", $"RequestReview testMode={testMode}");
		}
	}
}
