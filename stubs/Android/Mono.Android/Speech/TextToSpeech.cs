// Stand-in for Android.Speech.Tts.TextToSpeech: instead of speaking, it prints "tts: <text>" and
// keeps what it said for the screen print and tests.
using System.Collections.Generic;

namespace Android.Speech.Tts
{
	public enum OperationResult
	{
		Error = -1,
		Success = 0,
	}

	public enum QueueMode
	{
		Flush = 0,
		Add = 1,
	}

	public class TextToSpeech : Java.Lang.Object
	{
		static readonly List<string> said = new List<string>();

		/// <summary>Everything spoken since the app started, oldest first.</summary>
		public static IReadOnlyList<string> Said { get { lock (said) return said.ToArray(); } }

		readonly IOnInitListener listener;

		public TextToSpeech(Android.Content.Context context, IOnInitListener listener)
		{
			this.listener = listener;
			// The engine is ready at once; a phone reports this a moment later, off the caller's stack.
			System.Threading.Tasks.Task.Run(() => listener?.OnInit(OperationResult.Success));
		}

		public OperationResult Speak(string text, QueueMode queueMode, Android.OS.Bundle @params, string utteranceId)
		{
			lock (said)
				said.Add(text);
			System.Console.WriteLine("tts: " + text);
			return OperationResult.Success;
		}

		public interface IOnInitListener : Android.Runtime.IJavaObject
		{
			void OnInit(OperationResult status);
		}
	}
}
