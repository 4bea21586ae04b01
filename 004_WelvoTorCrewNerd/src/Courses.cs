/*
 * Turns KML text into a list of GeographicProvider courses by streaming it through an
 * XmlTextReader and using flags to track which of Folder, Placemark, Polygon, coordinates, name
 * and description are open. Text under a Folder's own name and description builds the course name
 * and comment. A Placemark named start or finish, in any letter case, sends the polygon
 * coordinates that follow into the start or finish point list. Closing a Folder that still holds a
 * name string checks and emits the course, then resets the per-course state. GeoHelper takes those
 * two point lists and decides whether a location lies in the start or finish polygon, first by
 * bounding box and then by even-odd ray casting.
 */
using System;
using System.Collections.Generic;
using Android.Locations;
using System.IO;
using System.Xml;
using System.Globalization;

namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// Reads KML text into courses; each innermost Folder with a non-empty name becomes one course
	/// with one 'start' and one 'finish' polygon.
	/// </summary>
	public class CoursesParser
	{
		/// <summary>
		/// Reads the whole file into memory and parses it as GetCoursesFromString does; file errors
		/// come from File.ReadAllText rather than from the parser.
		/// </summary>
		public static List<GeographicProvider> GetCoursesFromPath(string path)
		{
			return GetCoursesFromString(System.IO.File.ReadAllText(path));
		}

		public static List<GeographicProvider> GetCoursesFromString(string kmlString)
		{
			var courses = new List<GeographicProvider>();
			// Depth of open Folder elements; name and description text counts toward a course only
			// while this is above zero.
			var folders = 0;
			bool foundName = false;
			bool foundDescription = false;
			bool foundPlacemark = false;
			bool foundPolygon = false;
			bool foundCoordinates = false;
			bool foundStart = false;
			bool foundFinish = false;
			// These span the whole course, unlike foundStart and foundFinish, which clear at each
			// Placemark end, so a second start or finish placemark in one course throws.
			bool foundAnyStarts = false;
			bool foundAnyFinishes = false;
			// Null means no course is being collected; opening a Folder sets it to empty, and
			// emitting a course sets it back to null.
			string courseName = null;
			string courseComment = null;
			List<Location> startLocations = null;
			List<Location> finishLocations = null;
			using (var reader = new System.Xml.XmlTextReader(new StringReader(kmlString)))
			{
				try
				{
					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
								if (reader.Name == "Folder")
								{
									// Each Folder start wipes the name and comment, so with nested
									// Folders any text written before the inner Folder opens is
									// discarded.
									++folders;
									courseName = string.Empty;
									courseComment = string.Empty;
								}
								else if (reader.Name == "Placemark")
								{
									foundPlacemark = true;
								}
								else if (reader.Name == "Polygon")
								{
									foundPolygon = true;
								}
								else if (reader.Name == "coordinates")
								{
									foundCoordinates = true;
								}
								else if (reader.Name == "name")
								{
									foundName = true;
								}
								else if (reader.Name == "description")
								{
									foundDescription = true;
								}
								break;

							case XmlNodeType.EndElement:
								if (reader.Name == "Folder")
								{
									--folders;
									// A Folder that held the courses as Folders of its own adds nothing.
									if (courseName == null)
									{
										break;
									}
									// The point checks run only for a non-empty name; the course
									// is added either way.
									if (courseName.Length > 0)
									{
										if (startLocations == null)
										{
											throw new InvalidDataException("No 'start' placemark/polygon found in course '" + courseName + "'");
										}
										if (finishLocations == null)
										{
											throw new InvalidDataException("No 'finish' placemark/polygon found in course '" + courseName + "'");
										}
										// Fewer than 5 tuples throws; a KML ring of four corners
										// closed by repeating the first point has exactly 5.
										if (startLocations.Count < 5)
										{
											throw new InvalidDataException("Not enough points in the 'start' polygon for course '" + courseName + "'");
										}
										if (finishLocations.Count < 5)
										{
											throw new InvalidDataException("Not enough points in the 'finish' polygon for course '" + courseName + "'");
										}
									}
									courses.Add(new GeographicProvider(courseName, courseComment, startLocations, finishLocations));
									// Resetting to null marks the course as emitted, so the
									// enclosing Folder's end takes the early break above instead
									// of adding it again.
									courseName = null;
									courseComment = null;
									startLocations = null;
									finishLocations = null;
									foundAnyStarts = false;
									foundAnyFinishes = false;
								}
								else if (reader.Name == "Placemark")
								{
									foundPlacemark = false;
									foundStart = false;
									foundFinish = false;
								}
								else if (reader.Name == "Polygon")
								{
									foundPolygon = false;
								}
								else if (reader.Name == "coordinates")
								{
									foundCoordinates = false;
								}
								else if (reader.Name == "name")
								{
									foundName = false;
								}
								else if (reader.Name == "description")
								{
									foundDescription = false;
								}
								break;

							case XmlNodeType.Text:
								// The Placemark and Polygon checks keep a placemark's own name out
								// of the course name, so that text falls through to the
								// start/finish test below.
								if ((folders > 0) && foundName && !foundPlacemark && !foundPolygon)
								{
									courseName += reader.Value;
								}
								else if ((folders > 0) && foundDescription && !foundPlacemark && !foundPolygon)
								{
									courseComment += reader.Value;
								}
								else
								{
									if (foundPlacemark && foundName)
									{
										// Names are compared after ToLower, so 'Start' or 'FINISH'
										// also match, but the whole text must match with no
										// trimming; any other placemark name leaves both flags
										// off, and its coordinates are skipped.
										if (reader.Value.ToLower() == "start")
										{
											if (foundAnyStarts)
											{
												throw new InvalidDataException(String.Format("Extra 'start' placemark found in course '{0}' on or near line {1}", courseName, reader.LineNumber));
											}
											foundStart = true;
											foundAnyStarts = true;
										}
										else if (reader.Value.ToLower() == "finish")
										{
											if (foundAnyFinishes)
											{
												throw new InvalidDataException(String.Format("Extra 'finish' placemark found in course '{0}' on or near line {1}", courseName, reader.LineNumber));
											}
											foundFinish = true;
											foundAnyFinishes = true;
										}
									}
									if (foundPolygon && foundCoordinates && (foundStart || foundFinish))
									{
										// KML coordinates are whitespace-separated 'lon,lat[,alt]'
										// tuples; for example, '-0.1,51.5,0' gives longitude -0.1
										// and latitude 51.5, and any altitude is ignored.
										var points = reader.Value.Trim().Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
										foreach (var ptStr in points)
										{
											// A tuple without a comma has no latitude.
											var coords = ptStr.Split(',');
											double lat;
											// The invariant culture makes the dot the decimal
											// separator whatever the device locale is.
											if (coords.Length < 2 || !double.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out lat))
											{
												throw new InvalidDataException(String.Format("Can't parse latitude value in course '{0}' on or near line {1}", courseName, reader.LineNumber));
											}
											double lon;
											if (!double.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out lon))
											{
												throw new InvalidDataException(String.Format("Can't parse longitude value in course '{0}' on or near line {1}", courseName, reader.LineNumber));
											}
											var loc = new Location("KML") { Latitude = lat, Longitude = lon };
											if (foundStart)
											{
												// Lists are created only on their first point, so a
												// start placemark without a usable polygon leaves
												// the list null, and the check at Folder end throws.
												if (startLocations == null)
												{
													startLocations = new List<Location>(5);
												}
												startLocations.Add(loc);
											}
											if (foundFinish)
											{
												if (finishLocations == null)
												{
													finishLocations = new List<Location>(5);
												}
												finishLocations.Add(loc);
											}
										}
									}
								}
								break;
						}
					}
				}
				catch (XmlException xe)
				{
					// Malformed XML is rethrown as InvalidDataException carrying only the message,
					// the same type as the content errors above.
					throw new InvalidDataException("Invalid XML: " + xe.Message);
				}
			}

			return courses;
		}
	}

	/// <summary>
	/// Holds one course's start and finish polygons together with their bounding boxes, which the
	/// constructor computes once so that each lookup can reject far-off points cheaply.
	/// </summary>
	public class GeoHelper
	{

		private List<Location> startPoints, finishPoints;
		private double minStartLat, maxStartLat,
					   minStartLon, maxStartLon,
					   minFinishLat, maxFinishLat,
					   minFinishLon, maxFinishLon;

		/// <summary>
		/// Both lists must be non-null. The 200/-200 seeds lie outside every valid latitude and
		/// longitude, so the first point replaces them; an empty list leaves min above max, and
		/// every test against that box returns false.
		/// </summary>
		internal GeoHelper(List<Location> startPoints, List<Location> finishPoints)
		{

			this.startPoints = startPoints;
			this.finishPoints = finishPoints;

			minStartLat = minStartLon = minFinishLat = minFinishLon = 200;
			maxStartLat = maxStartLon = maxFinishLat = maxFinishLon = -200;

			foreach (Location loc in this.startPoints)
			{
				if (loc.Latitude < minStartLat)
				{
					minStartLat = loc.Latitude;
				}
				if (loc.Latitude > maxStartLat)
				{
					maxStartLat = loc.Latitude;
				}
				if (loc.Longitude < minStartLon)
				{
					minStartLon = loc.Longitude;
				}
				if (loc.Longitude > maxStartLon)
				{
					maxStartLon = loc.Longitude;
				}
			}

			foreach (Location loc in this.finishPoints)
			{
				if (loc.Latitude < minFinishLat)
				{
					minFinishLat = loc.Latitude;
				}
				if (loc.Latitude > maxFinishLat)
				{
					maxFinishLat = loc.Latitude;
				}
				if (loc.Longitude < minFinishLon)
				{
					minFinishLon = loc.Longitude;
				}
				if (loc.Longitude > maxFinishLon)
				{
					maxFinishLon = loc.Longitude;
				}
			}

		}

		public bool IsInStart(Location location)
		{
			if (location == null)
				return false;

			// The comparisons are strict, so a point exactly on the box edge still goes on to the
			// full polygon test.
			if ((location.Longitude < minStartLon) || (location.Longitude > maxStartLon) ||
				(location.Latitude < minStartLat) || (location.Latitude > maxStartLat))
			{
				return false;
			}

			return InPolygon(location, startPoints);
		}

		public bool IsInFinish(Location location)
		{
			if (location == null)
				return false;

			if ((location.Longitude < minFinishLon) || (location.Longitude > maxFinishLon) ||
				(location.Latitude < minFinishLat) || (location.Latitude > maxFinishLat))
			{
				return false;
			}

			return InPolygon(location, finishPoints);
		}

        /// <summary>
        /// Determina se o ponto está dentro do poligono
        /// </summary>
		private bool InPolygon(Location loc, List<Location> polygon)
		{
			// Even-odd ray casting: each edge crossed by a ray from the point toward larger
			// longitude toggles inside; an odd count leaves it true.
			int i, j;
			bool inside = false;
			var nvert = polygon.Count;
			// j trails i, so each pass tests the edge from polygon[j] to polygon[i], starting with
			// the closing edge from the last point to the first.
			for (i = 0, j = nvert-1; i < nvert; j = i++)
			{
				var pi = polygon[i];
				var pj = polygon[j];
				// Requiring the edge to straddle the point's latitude keeps the divisor non-zero
				// and skips the zero-length edge made by KML's repeated closing point; latitude
				// and longitude are treated as flat y/x. For example, with an edge from (lat 0,
				// lon 0) to (lat 10, lon 10) and a point at (lat 5, lon 2), the crossing longitude
				// is 10*5/10+0 = 5, and 2 < 5 toggles inside.
				if (((pi.Latitude > loc.Latitude) != (pj.Latitude > loc.Latitude)) &&
				 (loc.Longitude < (pj.Longitude - pi.Longitude) * (loc.Latitude - pi.Latitude) / (pj.Latitude - pi.Latitude) + pi.Longitude))
					inside = !inside;
			}

			return inside;
		}
	}
}
