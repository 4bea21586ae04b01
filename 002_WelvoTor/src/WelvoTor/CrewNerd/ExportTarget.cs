/*
 * Export destinations, with fixed numeric values for email and USB.
 */
namespace WelvoTor.CrewNerd
{
    internal enum ExportTarget
    {
        Email = 2,
        USB = 3,
    }
}
