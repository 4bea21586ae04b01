using System;
using Android.App;
using Xam.Plugin.Mixpanel.Android.MPMetrics;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// The app's state: settings, the running workout and the sensors that feed it.
	/// </summary>
	public partial class Model
	{
		static Model instance;
		static readonly object instanceLock = new object();

		public static Model Instance
		{
			get
			{
				lock (instanceLock)
				{
					if (instance == null)
					{
						instance = new Model();
						instance.Initialize();
					}
					return instance;
				}
			}
		}

		// Settings come first: much of what Model builds reads them through Instance.
		Model()
		{
			Settings = new Settings();
		}

		partial void Initialize();

		partial void StartEngine();

		/// <summary>
		/// Starts the sensors that feed the running workout. The main screen calls it when it starts.
		/// </summary>
		public void Start()
		{
			StartEngine();
		}

		public Settings Settings { get; }

		public MixpanelAPI MixpanelAPI { get; set; }

		public Activity Activity { get; set; }

		/// <summary>Evaluation mode, set by the subscription check.</summary>
		public bool IsTrial { get; set; }

		/// <summary>The monthly or annual product id, when one of those is the active subscription.</summary>
		public string RecurringSubscriptionSku { get; set; }
	}
}
