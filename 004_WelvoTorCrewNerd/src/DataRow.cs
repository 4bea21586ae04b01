namespace WelvoTor.CrewNerd
{
	/// <summary>
	/// One row of data cells on the Row tab.
	/// </summary>
	public class DataRow
	{
	}
}
