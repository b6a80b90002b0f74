/*
 * Registers a managed class as a COM in-process server and Excel add-in, and exposes PSQ, a
 * worksheet function that fetches a stock quote over HTTP. The COM registration hooks edit the
 * class key, the machine add-in key and the per-user OPEN entries. Excel passes its Application in
 * through OnConnection. Worksheets call PSQ through IFunctions, which downloads one CSV line and
 * returns the field chosen by the info code.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Extensibility;
using Microsoft.Win32;

namespace NorriRel
{
	[Guid(Functions.TypeGuid), ProgId(Functions.TypeProgId)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public sealed class Functions : IFunctions, IDTExtensibility2
	{
		public const string TypeGuid = "AED302B6-6185-426A-BF07-62A86A795522";
		public const string TypeProgId = "NorriRel.Functions";
		public const string ClsIdKeyName = @"CLSID\{" + TypeGuid + @"}\";
		public const string ExcelAddInKeyName = @"Software\Microsoft\Office\Excel\Addins\" + TypeProgId;


		private Excel.Application _excel = null;

		public Functions()
		{
		}

		#region COM registration

		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			// Set Programmable key to signify -- this is a programmable CLSID
			RegistryKey rk =
				Registry.ClassesRoot.CreateSubKey(ClsIdKeyName + "Programmable");
			rk.Close();

			// Set the "InprocServer32" key to tell clsidName class is a
			// in-process server
			rk = Registry.ClassesRoot.CreateSubKey(ClsIdKeyName + "InprocServer32");
			// The default value points COM at the .NET runtime shim, which loads the managed class
			// in process.
			rk.SetValue(string.Empty, Environment.SystemDirectory + @"\mscoree.dll");
			rk.Close();

			// register the class as an Excel Add-In so it will be loaded automatically
			rk = Registry.LocalMachine.CreateSubKey(ExcelAddInKeyName);
			rk.SetValue("Description", "Selsalor.de Stock Quotes Function Add-In for Excel 2007", RegistryValueKind.String);
			rk.SetValue("FriendlyName", "Selsalor.de Stock Quotes Function Add-In", RegistryValueKind.String);
			// LoadBehavior 3 asks Office to load the add-in at startup.
			rk.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
			rk.SetValue("CommandLineSafe", 0, RegistryValueKind.DWord);
			rk.Close();

			// ensure type is an Add-In in Excel Add-In Manager
			UpdateAddInManager(TypeProgId);
		}

		[ComUnregisterFunction]
		public static void UnregisterFunction(Type t)
		{
			Registry.ClassesRoot.DeleteSubKey(ClsIdKeyName + "Programmable");
			Registry.ClassesRoot.DeleteSubKeyTree(ClsIdKeyName + "InprocServer32");
			Registry.LocalMachine.DeleteSubKey(ExcelAddInKeyName);

			// Removes the add-in's OPEN entry; the last one fills its slot, as Excel stops at a gap.
			using (var options = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\12.0\Excel\Options", true))
			{
				string ours = null, last = null;
				// The loop is skipped when the Options key is absent, leaving ours null so nothing
				// is changed.
				for (int valueNum = 0; options != null; valueNum++)
				{
					// Names run OPEN, OPEN1, OPEN2 and so on; the first missing name ends the
					// scan.
					var valueName = "OPEN" + ((valueNum > 0) ? valueNum.ToString() : "");
					var value = options.GetValue(valueName) as string;
					if (value == null)
						break;
					if (value.Contains(TypeProgId))
						ours = valueName;
					last = valueName;
				}
				if (ours != null)
				{
					// With OPEN=A, OPEN1=ours and OPEN2=B, OPEN1 becomes B and OPEN2 is deleted;
					// if ours is last, it overwrites itself and is then deleted.
					options.SetValue(ours, options.GetValue(last));
					options.DeleteValue(last);
				}
			}
		}

		/// <summary>
		/// Any exception while reading or writing the OPEN values is caught and ignored, so
		/// RegisterFunction completes even if this step fails.
		/// </summary>
		private static void UpdateAddInManager(string typeProgId)
		{
			// force load of add in at startup by inserting /A ProgId on in next available slot
			// http://support.microsoft.com/kb/291423

			try
			{
				var userRegistryKey = @"HKEY_CURRENT_USER\Software\Microsoft\Office\12.0\Excel\Options\";
				int valueNum = 0;
				bool found = false;
				string valueName;
				while (true)
				{
					valueName = "OPEN" + ((valueNum > 0) ? valueNum.ToString() : "");
					// Registry.GetValue takes the full hive path and returns the null default for
					// a missing value, which marks the first free slot.
					var value = (string)Registry.GetValue(userRegistryKey, valueName, null);
					if (value == null)
						break;
					if (value.Contains(typeProgId))
					{
						found = true;
						break;
					}
					valueNum++;
				}
				if (!found)
				{
					// Only reached with valueName on the first free OPEN slot, so an existing
					// entry is never duplicated or overwritten.
					Registry.SetValue(userRegistryKey, valueName, "/A \"" + typeProgId + "\"");
				}
			}
			catch { }
		}

		#endregion

		/// <summary>
		/// Excluded from COM so the AutoDual class interface does not expose these Object
		/// overrides.
		/// </summary>
		[ComVisible(false)]
		public override bool Equals(object obj)
		{
			return base.Equals(obj);
		}

		[ComVisible(false)]
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		[ComVisible(false)]
		public override string ToString()
		{
			return base.ToString();
		}

		#region IDTExtensibility2

		public void OnAddInsUpdate(ref Array custom)
		{
		}

		public void OnBeginShutdown(ref Array custom)
		{
		}

		public void OnConnection(object host, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			// The host is cast to the Excel Application; a different host would throw
			// InvalidCastException here.
			_excel = (Excel.Application)host;
		}

		public void OnDisconnection(Extensibility.ext_DisconnectMode removeMode, ref Array custom)
		{
		}

		public void OnStartupComplete(ref Array custom)
		{
		}

		#endregion

		#region IFunctions members

		public object PSQ(Excel.Range Cell, [Optional]object InfoCode)
		{
			// Value2 yields a string only for text cells, so a numeric or empty cell leaves ticker
			// null and fails the check below.
			var ticker = Cell.Value2 as string;
			// An omitted InfoCode arrives as Missing and defaults to PRICE; a non-string argument
			// becomes null and throws.
			var ic = (InfoCode is System.Reflection.Missing) ? "PRICE" : InfoCode as string;
			if (string.IsNullOrEmpty(ticker) || string.IsNullOrEmpty(ic))
				throw new Exception();

			string str;
			using (var wc = new System.Net.WebClient())
			using (var stream = wc.OpenRead("http://download.finance.yahoo.com/d/quotes.csv?s=" + Uri.EscapeDataString(ticker.Trim()) + "&f=sl1d1t1n"))
			using (var reader = new System.IO.StreamReader(stream))
				str = reader.ReadToEnd();

			// Expected fields: 0 symbol, 1 price, 2 date, 3 time, 4 name. The name comes last, so
			// splitting into five parts keeps a comma in it.
			var parts = str.Split(",".ToCharArray(), 5);
			switch (ic.Trim().ToUpper())
			{
				case "PRICE":
					return Convert.ToDouble(parts[1], System.Globalization.CultureInfo.InvariantCulture);
				case "NAME":
					return parts[4].Replace("\"", "").Replace("\r", "").Replace("\n", "");
				case "DATE":
					return Convert.ToDateTime(parts[2].Trim(@"""".ToCharArray()), System.Globalization.CultureInfo.InvariantCulture).ToShortDateString();
				case "TIME":
					return Convert.ToDateTime(parts[3].Trim(@"""".ToCharArray()), System.Globalization.CultureInfo.InvariantCulture).ToShortTimeString();
			}
			// Unrecognized info codes fall back to the price field.
			return Convert.ToDouble(parts[1], System.Globalization.CultureInfo.InvariantCulture);
		}

		#endregion
	}
}
