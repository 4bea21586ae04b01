// Stand-in for Android.Locations.Location: one GPS fix, with the distance between two fixes
// measured on the WGS84 ellipsoid (Vincenty's inverse formula, as Android's own DistanceTo does).
using System;

namespace Android.Locations
{
	public partial class Location : Java.Lang.Object
	{
		public Location(string provider)
		{
			Provider = provider;
		}

		public Location(Location l)
		{
			Provider = l.Provider;
			Latitude = l.Latitude;
			Longitude = l.Longitude;
			Accuracy = l.Accuracy;
			Speed = l.Speed;
			Time = l.Time;
		}

		public string Provider { get; set; }
		public virtual double Latitude { get; set; }
		public virtual double Longitude { get; set; }
		public virtual float Accuracy { get; set; }
		public virtual float Speed { get; set; }
		public virtual long Time { get; set; }

		public virtual float DistanceTo(Location dest) => (float)Distance(Latitude, Longitude, dest.Latitude, dest.Longitude);

		/// <summary>
		/// Metres between two points on the WGS84 ellipsoid. Nearly antipodal points, where the
		/// iteration does not settle, keep the last estimate.
		/// </summary>
		static double Distance(double lat1, double lon1, double lat2, double lon2)
		{
			const double a = 6378137.0, f = 1 / 298.257223563, b = a * (1 - f);
			double toRad = Math.PI / 180;
			double L = (lon2 - lon1) * toRad;
			double U1 = Math.Atan((1 - f) * Math.Tan(lat1 * toRad));
			double U2 = Math.Atan((1 - f) * Math.Tan(lat2 * toRad));
			double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1), sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);

			double lambda = L, sinSigma = 0, cosSigma = 0, sigma = 0, cosSqAlpha = 0, cos2SigmaM = 0;
			for (int i = 0; i < 100; i++)
			{
				double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
				sinSigma = Math.Sqrt((cosU2 * sinLambda) * (cosU2 * sinLambda) +
					(cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) * (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));
				if (sinSigma == 0)
					return 0;
				cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
				sigma = Math.Atan2(sinSigma, cosSigma);
				double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
				cosSqAlpha = 1 - sinAlpha * sinAlpha;
				// On the equator cosSqAlpha is 0 and the term drops out.
				cos2SigmaM = cosSqAlpha == 0 ? 0 : cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha;
				double C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
				double lambdaPrev = lambda;
				lambda = L + (1 - C) * f * sinAlpha *
					(sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
				if (Math.Abs(lambda - lambdaPrev) < 1e-12)
					break;
			}

			double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
			double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
			double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
			double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
				B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
			return b * A * (sigma - deltaSigma);
		}
	}
}
