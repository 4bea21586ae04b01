/*
 * Export formats and services, explicitly numbered 1 to 9, including an all-files option.
 */
namespace WelvoTor.CrewNerd
{
    internal enum ExportType
    {
        Sportlyzer = 1,
        TrainingPeaks = 2,
        TCX = 3,
        KML = 4,
        GPX = 5,
        CSV = 6,
        Concept2 = 7,
        Strava = 8,
        AllFiles = 9,
    }
}
