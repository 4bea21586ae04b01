// Stand-in for Android.Hardware.SensorManager and its listener: the phone's accelerometer. The
// device (or a test) hands it samples with Deliver; registered listeners get them on the sensor
// thread, not the UI thread, as on a phone.
using System.Collections.Generic;
using Android.Runtime;

namespace Android.Hardware
{
	public enum SensorType
	{
		Accelerometer = 1,
	}

	public enum SensorDelay
	{
		Fastest = 0,
		Game = 1,
		Ui = 2,
		Normal = 3,
	}

	public enum SensorStatus
	{
		Unreliable = 0,
		AccuracyLow = 1,
		AccuracyMedium = 2,
		AccuracyHigh = 3,
	}

	public sealed class Sensor : Java.Lang.Object
	{
		internal Sensor(SensorType type) { Type = type; }
		public SensorType Type { get; }
	}

	public class SensorEvent : Java.Lang.Object
	{
		internal SensorEvent(Sensor sensor, float[] values)
		{
			Sensor = sensor;
			Values = values;
		}

		public Sensor Sensor { get; }

		/// <summary>Accelerometer: x, y, z in m/s², gravity included.</summary>
		public IList<float> Values { get; }
	}

	public interface ISensorEventListener : IJavaObject
	{
		void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
		void OnSensorChanged(SensorEvent e);
	}

	public partial class SensorManager : Java.Lang.Object
	{
		public static readonly SensorManager Default = new SensorManager();

		readonly Sensor accelerometer = new Sensor(SensorType.Accelerometer);
		readonly List<ISensorEventListener> listeners = new List<ISensorEventListener>();
		readonly SensorThread thread = new SensorThread("Sensors");

		public virtual Sensor GetDefaultSensor(SensorType type) => type == SensorType.Accelerometer ? accelerometer : null;

		public virtual bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriodUs)
		{
			if (sensor == null)
				return false;
			lock (listeners)
				if (!listeners.Contains(listener))
					listeners.Add(listener);
			return true;
		}

		public virtual void UnregisterListener(ISensorEventListener listener)
		{
			lock (listeners)
				listeners.Remove(listener);
		}

		/// <summary>
		/// The device's side: one accelerometer sample in m/s² (a phone lying flat reads 0, 0,
		/// 9.81), handed to each listener on the sensor thread. Returns once the listeners have had it.
		/// </summary>
		public void Deliver(float x, float y, float z)
		{
			ISensorEventListener[] targets;
			lock (listeners)
				targets = listeners.ToArray();
			thread.Run(() =>
			{
				foreach (var listener in targets)
					listener.OnSensorChanged(new SensorEvent(accelerometer, new[] { x, y, z }));
			});
		}
	}
}
