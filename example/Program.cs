using System;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;

namespace NorriRel
{
	/// <summary>
	/// Does regasm's part (register, unregister) and Excel's part: connects the add-in and
	/// evaluates PSQ on a cell holding the first argument, with the optional info code.
	/// </summary>
	static class Program
	{
		static void Main(string[] args)
		{
			if (args[0] == "register")
				Functions.RegisterFunction(typeof(Functions));
			else if (args[0] == "unregister")
				Functions.UnregisterFunction(typeof(Functions));
			else
			{
				var functions = new Functions();
				Array custom = new object[0];
				functions.OnConnection(new Excel.Application(), Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref custom);
				var cell = new Excel.Range { Value2 = args[0] };
				try
				{
					// Excel passes Missing for an omitted argument and shows #VALUE! when the function throws.
					Console.WriteLine(functions.PSQ(cell, args.Length > 1 ? args[1] : (object)Missing.Value));
				}
				catch
				{
					Console.WriteLine("#VALUE!");
				}
			}
		}
	}
}
