// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), which no registry serves here:
// only what the add-in uses, so that a host program can make the Excel object and a cell.
namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// The host object that Excel hands to OnConnection.
	/// </summary>
	public class Application
	{
	}

	/// <summary>
	/// A worksheet cell; Value2 holds its value.
	/// </summary>
	public class Range
	{
		public object Value2 { get; set; }
	}
}
