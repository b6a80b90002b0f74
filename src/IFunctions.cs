/*
 * Declares the COM interface Excel uses to call the PSQ quote function.
 */
using System;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace NorriRel
{
	[Guid("121C4556-130A-4060-8AD2-2827CB1D6969")]
	public interface IFunctions
	{
		object PSQ(Excel.Range Cell, [Optional]object InfoCode);
	}
}
