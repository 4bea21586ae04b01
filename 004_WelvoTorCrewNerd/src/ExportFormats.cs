/*
 * Flags enum of export file types; each value is a separate bit, so formats combine.
 */
using System;
using System.Xml.Serialization;
using Android.Locations;
using Java.Lang;
using Math = System.Math;
using Newtonsoft.Json;

namespace WelvoTor.CrewNerd
{
    [Flags]
    public enum ExportFormats { None = 0, GPX = 1, KML = 2, TCX = 4, SummaryCSV = 8, DetailCSV = 16 }
}
