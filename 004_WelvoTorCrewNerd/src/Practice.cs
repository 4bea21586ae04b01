using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelvoTor.CrewNerd.Common;
using WelvoTor.CrewNerd.Converters;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// One outing: the workouts rowed since the app started, with the boat, athletes and notes.
	/// Each practice is one file in Model.PracticeDirectoryPath, named by its start time. The
	/// start time has offset zero, so that its Ticks (History's matching) and UtcTicks (the
	/// workout file names) agree.
	/// </summary>
	[DataContract]
	public class Practice : IComparable<Practice>, IComparable
	{
		// The fields are the data members, so that reloading does not run the saving setters.
		[DataMember] DateTimeOffset practiceStartTime;
		[DataMember] DateTimeOffset practiceEndTime;
		[DataMember] List<long> workoutTimes;
		[DataMember] float totalDistance;
		[DataMember] string boatName;
		[DataMember] string athleteNames;
		[DataMember] string description;

		WorkoutList workouts;

		public Practice(DateTimeOffset start)
		{
			practiceStartTime = start;
			practiceEndTime = start;
		}

		public DateTimeOffset PracticeStartTime => practiceStartTime;

		public DateTimeOffset PracticeEndTime
		{
			get { return practiceEndTime; }
			set { practiceEndTime = value; }
		}

		/// <summary>
		/// Workout start ticks, the second number of each workout file name, oldest first.
		/// </summary>
		public IList<long> WorkoutTimes => workoutTimes ??= new List<long>();

		public WorkoutList Workouts => workouts ??= new WorkoutList(this);

		/// <summary>
		/// Metres rowed in the whole practice; 0 means no GPS data.
		/// </summary>
		public float TotalDistance
		{
			get { return totalDistance; }
			set { totalDistance = value; }
		}

		// PracticeActivity sets these on every keystroke and has no save step, so each change is saved.
		public string BoatName
		{
			get { return boatName ?? string.Empty; }
			set { boatName = value; Save(); }
		}

		public string AthleteNames
		{
			get { return athleteNames ?? string.Empty; }
			set { athleteNames = value; Save(); }
		}

		public string Description
		{
			get { return description ?? string.Empty; }
			set { description = value; Save(); }
		}

		string FilePath => Path.Combine(Model.Instance.PracticeDirectoryPath,
			string.Format(CultureInfo.InvariantCulture, "{0:X}.xml", practiceStartTime.UtcTicks));

		/// <summary>
		/// Adds a workout by its start time. History adds every workout file it finds, also those
		/// already listed, so a time already present is ignored.
		/// </summary>
		public void AddWorkout(DateTimeOffset workoutTime)
		{
			if (WorkoutTimes.Contains(workoutTime.Ticks))
				return;
			int i = 0;
			while (i < WorkoutTimes.Count && WorkoutTimes[i] < workoutTime.Ticks)
				i++;
			WorkoutTimes.Insert(i, workoutTime.Ticks);
		}

		public void Save()
		{
			using (FileStream stream = File.Open(FilePath, FileMode.Create, FileAccess.Write))
			{
				new DataContractSerializer(typeof(Practice)).WriteObject(stream, this);
			}
		}

		/// <summary>
		/// Deletes the practice file and every workout file of this practice.
		/// </summary>
		public void RemovePractice()
		{
			Workouts.RemoveAllWorkouts();
			if (File.Exists(FilePath))
				File.Delete(FilePath);
		}

		/// <summary>
		/// Newest first, as the history lists them.
		/// </summary>
		public int CompareTo(Practice other)
		{
			return other == null ? -1 : other.practiceStartTime.CompareTo(practiceStartTime);
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as Practice);
		}

		/// <summary>
		/// Base name of the exported files, from the local start time, e.g. CrewNerd_2024-05-01_093012.
		/// </summary>
		public string ExportedFileName => string.Format(CultureInfo.InvariantCulture, "CrewNerd_{0:yyyy-MM-dd_HHmmss}", practiceStartTime.LocalDateTime);

		List<bool> AllWorkouts => Enumerable.Repeat(true, Workouts.Count).ToList();

		/// <summary>
		/// The selected workouts that hold segments, with their 1-based numbers (the W{n} of the
		/// interval files). A selection shorter than the list leaves the rest out.
		/// </summary>
		IEnumerable<(int Number, Workout Workout)> Selected(List<bool> selectedWorkouts)
		{
			for (int i = 0; i < Workouts.Count && i < selectedWorkouts.Count; i++)
			{
				if (selectedWorkouts[i] && Workouts[i].Segments.Count > 0)
					yield return (i + 1, Workouts[i]);
			}
		}

		DateTimeOffset StartOf(Segment segment) => practiceStartTime + TimeSpan.FromMilliseconds(segment.Timer.StartTime);

		static string Escape(string text) => SecurityElement.Escape(text);

		public string ExportGpx() => ExportGpx(AllWorkouts);

		/// <summary>
		/// One track per workout; each running stretch of a segment is a track segment.
		/// </summary>
		public string ExportGpx(List<bool> selectedWorkouts)
		{
			var gpx = new StringBuilder();
			gpx.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			gpx.AppendLine("<gpx version=\"1.1\" creator=\"CrewNerd\" xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:gpxdata=\"http://www.cluetrust.com/XML/GPXDATA/1/0\">");
			gpx.AppendFormat("  <metadata><name>{0}</name><desc>{1}</desc><time>{2}</time></metadata>", ExportedFileName, Escape(Description), FormatXmlTime(practiceStartTime, false, false));
			gpx.AppendLine();
			foreach (var (_, workout) in Selected(selectedWorkouts))
			{
				gpx.AppendFormat("  <trk><name>{0}</name>", Escape(workout.Provider.Name));
				gpx.AppendLine();
				foreach (var segment in workout.Segments)
					segment.ExportGpxTrackpoints(gpx);
				gpx.AppendLine("  </trk>");
			}
			gpx.AppendLine("</gpx>");
			return gpx.ToString();
		}

		public string ExportKml() => ExportKml(AllWorkouts);

		/// <summary>
		/// One placemark per workout, a line per running stretch; the view opens on the first
		/// segment's point.
		/// </summary>
		public string ExportKml(List<bool> selectedWorkouts)
		{
			var placemarks = new StringBuilder();
			double lookAtLat = 0, lookAtLong = 0;
			foreach (var (_, workout) in Selected(selectedWorkouts))
			{
				placemarks.AppendFormat("<Placemark><name>{0}</name><MultiGeometry>", Escape(workout.Provider.Name));
				placemarks.AppendLine();
				foreach (var segment in workout.Segments)
				{
					segment.ExportKmlPoints(placemarks, out double lat, out double lon);
					if (lookAtLat == 0 && lookAtLong == 0)
					{
						lookAtLat = lat;
						lookAtLong = lon;
					}
				}
				placemarks.AppendLine("</MultiGeometry></Placemark>");
			}

			var kml = new StringBuilder();
			kml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			kml.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>");
			kml.AppendFormat("<name>{0}</name>", ExportedFileName);
			kml.AppendLine();
			if (lookAtLat != 0 || lookAtLong != 0)
			{
				kml.AppendFormat(CultureInfo.InvariantCulture, "<LookAt><longitude>{0}</longitude><latitude>{1}</latitude><range>1000</range></LookAt>", lookAtLong, lookAtLat);
				kml.AppendLine();
			}
			kml.Append(placemarks);
			kml.AppendLine("</Document></kml>");
			return kml.ToString();
		}

		public string ExportTcx() => ExportTcx(AllWorkouts);

		public string ExportTcx(List<bool> selectedWorkouts) => ExportTcx(selectedWorkouts, false);

		/// <summary>
		/// One activity, with a lap per work segment of the selected workouts; rests are left out.
		/// Strava's variant has trackpoints without the extensions.
		/// </summary>
		public string ExportTcx(List<bool> selectedWorkouts, bool isForStrava)
		{
			var culture = CultureInfo.InvariantCulture;
			var first = Workouts.GetFirstSegment(selectedWorkouts);
			var tcx = new StringBuilder();
			tcx.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			tcx.AppendLine("<TrainingCenterDatabase xmlns=\"http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2\" xmlns:ax=\"http://www.garmin.com/xmlschemas/ActivityExtension/v2\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
			tcx.AppendLine("  <Activities>");
			tcx.AppendLine("    <Activity Sport=\"Other\">");
			tcx.AppendFormat("      <Id>{0}</Id>", FormatXmlTime(first == null ? practiceStartTime : StartOf(first), false, true));
			tcx.AppendLine();
			foreach (var (_, workout) in Selected(selectedWorkouts))
			{
				foreach (var segment in workout.WorkSegments)
				{
					tcx.AppendFormat("      <Lap StartTime=\"{0}\">", FormatXmlTime(StartOf(segment), false, true));
					tcx.AppendLine();
					tcx.AppendFormat(culture, "        <TotalTimeSeconds>{0:F1}</TotalTimeSeconds>", segment.Timer.ElapsedTime.TotalSeconds);
					tcx.AppendLine();
					tcx.AppendFormat(culture, "        <DistanceMeters>{0:F1}</DistanceMeters>", segment.Distance);
					tcx.AppendLine();
					tcx.AppendLine("        <Calories>0</Calories>");
					if (segment.AvgHR > 0)
					{
						tcx.AppendFormat("        <AverageHeartRateBpm><Value>{0}</Value></AverageHeartRateBpm>", segment.AvgHR);
						tcx.AppendLine();
						tcx.AppendFormat("        <MaximumHeartRateBpm><Value>{0}</Value></MaximumHeartRateBpm>", segment.MaxHR);
						tcx.AppendLine();
					}
					tcx.AppendLine("        <Intensity>Active</Intensity>");
					tcx.AppendFormat("        <Cadence>{0}</Cadence>", Math.Min(254, (int)Math.Round(segment.AvgStrokeRate)));
					tcx.AppendLine();
					tcx.AppendLine("        <TriggerMethod>Manual</TriggerMethod>");
					tcx.AppendLine("        <Track>");
					segment.ExportTcxTrackpoints(tcx, isForStrava);
					tcx.AppendLine("        </Track>");
					tcx.AppendLine("      </Lap>");
				}
			}
			tcx.AppendLine("    </Activity>");
			tcx.AppendLine("  </Activities>");
			tcx.AppendLine("</TrainingCenterDatabase>");
			return tcx.ToString();
		}

		public string ExportCsv() => ExportCsv(AllWorkouts);

		/// <summary>
		/// The summary: one row per interval (work segment) of the selected workouts, separated
		/// by semicolons as the interval files are.
		/// </summary>
		public string ExportCsv(List<bool> selectedWorkouts)
		{
			var csv = new StringBuilder();
			csv.AppendFormat("Workout;Name;Interval;Type;Start;Distance ({0});Time;Strokes;Avg Speed ({1});Avg Pace ({2});Avg Stroke Rate (SPM);Max Stroke Rate (SPM);Avg HR ({3});Max HR ({3})",
				Settings.DistanceUnits, Settings.SpeedUnits, Settings.PaceUnits, Settings.HeartRateUnits);
			csv.AppendLine();
			foreach (var (number, workout) in Selected(selectedWorkouts))
			{
				foreach (var segment in workout.WorkSegments)
				{
					var hasHr = segment.AvgHR > 0;
					csv.AppendFormat(CultureInfo.CurrentCulture, "{0};{1};{2};{3};{4:T};{5};{6};{7};{8};{9};{10:F1};{11:F0};{12};{13}",
						number, workout.Provider.Name, segment.IntervalNumber, segment.TypeString, StartOf(segment).LocalDateTime,
						DistanceToString.Convert(segment.Distance), ElapsedTimeToString.Convert(segment.Timer.ElapsedTime), segment.StrokeCount,
						UIHelpers.SpeedStringFromSpeed(segment.AverageSpeed), UIHelpers.PaceStringFromSpeed(segment.AverageSpeed, true, false, false),
						segment.AvgStrokeRate, segment.MaxStrokeRate, hasHr ? segment.AvgHR.ToString(CultureInfo.CurrentCulture) : string.Empty,
						hasHr ? segment.MaxHR.ToString(CultureInfo.CurrentCulture) : string.Empty);
					csv.AppendLine();
				}
			}
			return csv.ToString();
		}

		/// <summary>
		/// The body for the logbook's results/bulk: one result per selected workout, with the work
		/// totals (time in tenths of a second) and the stroke data of each work segment, which
		/// starts again from zero at each interval.
		/// </summary>
		public JArray ExportConcept2(List<bool> selectedWorkouts)
		{
			var results = new JArray();
			foreach (var (_, workout) in Selected(selectedWorkouts))
			{
				var work = workout.WorkSegments.ToList();
				var time = TimeSpan.FromTicks(work.Sum(s => s.Timer.ElapsedTime.Ticks));
				var strokeData = new JArray();
				var intervals = new JArray();
				foreach (var segment in workout.Segments)
				{
					if (!segment.IsRest)
					{
						foreach (var point in segment.GetConcept2StrokeData())
							strokeData.Add(point);
						intervals.Add(new JObject
						{
							["type"] = segment.DurationType == DurationType.Distance ? "distance" : "time",
							["distance"] = (int)Math.Round(segment.Distance),
							["time"] = (int)Math.Round(segment.Timer.ElapsedTime.TotalSeconds * 10),
							["stroke_rate"] = (int)Math.Round(segment.AvgStrokeRate),
							["rest_time"] = 0
						});
					}
					else if (intervals.Count > 0)
					{
						intervals.Last["rest_time"] = (int)Math.Round(segment.Timer.ElapsedTime.TotalSeconds * 10);
					}
				}

				var single = work.Count == 1 ? work[0].DurationType : (DurationType?)null;
				var result = new JObject
				{
					["type"] = "water",
					// The logbook dates a result by its end, in local time.
					["date"] = workout.Segments.Last().SegmentEvents.Last().Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
					["timezone"] = TimeZoneInfo.Local.Id,
					["distance"] = (int)Math.Round(work.Sum(s => s.Distance)),
					["time"] = (int)Math.Round(time.TotalSeconds * 10),
					["weight_class"] = "H",
					["workout_type"] = single == null ? "VariableInterval" : single == DurationType.Distance ? "FixedDistanceSplits" : single == DurationType.Time ? "FixedTimeSplits" : "JustRow",
					["stroke_rate"] = time.TotalMinutes > 0 ? (int)Math.Round(work.Sum(s => s.StrokeCount) / time.TotalMinutes) : 0,
					["comments"] = Description,
					["stroke_data"] = strokeData
				};
				if (work.Any(s => s.AvgHR > 0))
				{
					result["heart_rate"] = new JObject
					{
						["average"] = (int)work.Where(s => s.AvgHR > 0).Average(s => s.AvgHR),
						["min"] = work.Where(s => s.MinHR > 0).Min(s => s.MinHR),
						["max"] = work.Max(s => s.MaxHR)
					};
				}
				if (single == null)
					result["workout"] = new JObject { ["intervals"] = intervals };
				results.Add(result);
			}
			return results;
		}

		/// <summary>
		/// One PWX workout holding every segment of the selected workouts, timed from the first
		/// segment's start.
		/// </summary>
		public string ExportPwx(List<bool> selectedWorkouts)
		{
			var culture = CultureInfo.InvariantCulture;
			var first = Workouts.GetFirstSegment(selectedWorkouts);
			var start = first == null ? practiceStartTime : StartOf(first);
			var selected = Selected(selectedWorkouts).ToList();
			var segments = selected.SelectMany(w => w.Workout.Segments).ToList();
			var pwx = new StringBuilder();
			pwx.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			pwx.AppendLine("<pwx xmlns=\"http://www.peaksware.com/PWX/1/0\" version=\"1.0\" creator=\"CrewNerd\">");
			pwx.AppendLine("<workout>");
			pwx.AppendFormat("<athlete><name>{0}</name></athlete>\n", Escape(AthleteNames));
			pwx.AppendLine("<sportType>Rowing</sportType>");
			pwx.AppendFormat("<title>{0}</title>\n", Escape(BoatName));
			pwx.AppendFormat("<cmt>{0}</cmt>\n", Escape(Description));
			pwx.AppendFormat("<time>{0}</time>\n", FormatXmlTime(start.ToLocalTime(), true, false));
			pwx.AppendLine("<summarydata>");
			pwx.AppendLine("<beginning>0</beginning>");
			pwx.AppendFormat(culture, "<duration>{0:F1}</duration>\n", segments.Sum(s => s.Timer.ElapsedTime.TotalSeconds));
			pwx.AppendFormat(culture, "<dist>{0:F1}</dist>\n", segments.Sum(s => s.Distance));
			pwx.AppendLine("</summarydata>");
			foreach (var (_, workout) in selected)
			{
				foreach (var segment in workout.Segments)
					segment.ExportPwxSegmentForWorkout(pwx, workout.Provider.Name, first.Timer.StartTime, segments.Count == 1);
			}
			foreach (var segment in segments)
				segment.ExportPwxSamples(pwx, start);
			pwx.AppendLine("</workout>");
			pwx.AppendLine("</pwx>");
			return pwx.ToString();
		}

		/// <summary>
		/// One JSON workout per selected workout, its track as [time, lat, lon, 0, hr, spm] points.
		/// </summary>
		public IEnumerable<string> ExportSportlyzer(List<bool> selectedWorkouts)
		{
			foreach (var (_, workout) in Selected(selectedWorkouts))
			{
				var waypoints = new StringBuilder("[");
				// "First" means nothing written yet, so a first segment without fixes leaves no
				// leading comma.
				foreach (var segment in workout.Segments)
					segment.ExportSportlyzerWaypoints(waypoints, waypoints.Length == 1);
				waypoints.Append(']');
				yield return new JObject
				{
					["sport"] = "rowing",
					["start"] = workout.WorkoutStartTime.ToUnixTimeSeconds(),
					["duration"] = (int)Math.Round(workout.Segments.Sum(s => s.Timer.ElapsedTime.TotalSeconds)),
					["distance"] = (int)Math.Round(workout.Segments.Sum(s => s.Distance)),
					["name"] = workout.Provider.Name,
					["comment"] = Description,
					["waypoints"] = JArray.Parse(waypoints.ToString())
				}.ToString(Formatting.None);
			}
		}

		/// <summary>
		/// ISO 8601 time for the XML exports: with the time's own offset, or as UTC with a "Z".
		/// A DateTime passed here keeps its clock time (it is read as local time, which the "Z"
		/// form does not change).
		/// </summary>
		public static string FormatXmlTime(DateTimeOffset time, bool includeOffset, bool includeMilliseconds)
		{
			string format = includeMilliseconds ? "yyyy-MM-ddTHH:mm:ss.fff" : "yyyy-MM-ddTHH:mm:ss";
			if (includeOffset)
				return time.ToString(format + "zzz", CultureInfo.InvariantCulture);
			return time.DateTime.ToString(format, CultureInfo.InvariantCulture) + "Z";
		}
	}
}
