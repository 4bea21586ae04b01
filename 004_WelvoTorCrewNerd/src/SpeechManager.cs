using System;
using System.Globalization;
using Android.App;
using Android.Speech.Tts;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// Voice output: the countdown at the end of a rest and an announcement for every whole
	/// minute of a running segment (elapsed time, stroke rate and velocity).
	/// </summary>
	public class SpeechManager : Java.Lang.Object, TextToSpeech.IOnInitListener
	{
		readonly TextToSpeech textToSpeech;
		bool isReady;
		int lastAnnouncedMinute;

		public SpeechManager()
		{
			textToSpeech = new TextToSpeech(Application.Context, this);
		}

		public void OnInit(OperationResult status)
		{
			isReady = status == OperationResult.Success;
		}

		/// <summary>
		/// Called at every segment change, so the announcements of the next segment start from its
		/// first minute.
		/// </summary>
		public void Reset()
		{
			lastAnnouncedMinute = 0;
		}

		public void SayReady()
		{
			Say("Ready");
		}

		public void SayAttention()
		{
			Say("Attention");
		}

		public void SayGo()
		{
			Say("Go");
		}

		/// <summary>
		/// Called on every timer tick; speaks once each time the elapsed time passes a whole minute.
		/// </summary>
		public void SpeakAnnouncement(double elapsedSeconds)
		{
			int minute = (int)(elapsedSeconds / 60);
			if (minute <= lastAnnouncedMinute)
				return;
			lastAnnouncedMinute = minute;

			if (!Model.Instance.Settings.SpeechEnabled)
				return;

			var model = Model.Instance;
			Say(string.Format(CultureInfo.CurrentCulture, "{0} minute{1}, rate {2}, {3} {4}",
				minute, minute > 1 ? "s" : string.Empty,
				(int)Math.Round(model.StrokeRate),
				model.Settings.VelocityAsSpeed ? "speed" : "split",
				UIHelpers.VelocityStringFromSpeed(model.Speed, true)));
		}

		void Say(string text)
		{
			if (isReady)
				textToSpeech.Speak(text, QueueMode.Flush, null, text);
		}
	}
}
