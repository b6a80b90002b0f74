/*
 * Checks against the live registry that registering twice writes the COM class keys, the Excel
 * add-in key and a single OPEN value under Excel's options. It then checks that unregistering
 * removes the class and add-in keys and frees that slot. Cleanup in finally removes the OPEN value
 * and only those key paths that were absent before the test.
 */
using Microsoft.Win32;
using Xunit;

namespace NorriRel.Tests
{
	public class RegistrationTests
	{
		const string OptionsKeyName = @"Software\Microsoft\Office\12.0\Excel\Options";

		[Fact]
		public void RegisterWritesTheKeysExcelLoadsByOnce_UnregisterRemovesThem()
		{
			var roots = new[] { Registry.ClassesRoot, Registry.LocalMachine, Registry.CurrentUser };
			// These are found before registering so cleanup deletes only what the test created;
			// ClsIdKeyName ends in a backslash, which is trimmed here and relied on when subkey
			// names are appended.
			var created = new[]
			{
				FirstMissing(roots[0], Functions.ClsIdKeyName.TrimEnd('\\')),
				FirstMissing(roots[1], Functions.ExcelAddInKeyName),
				FirstMissing(roots[2], OptionsKeyName),
			};
			// This is the first free slot, which registration is expected to fill.
			var slot = FreeSlot();
			try
			{
				Functions.RegisterFunction(typeof(Functions));
				Functions.RegisterFunction(typeof(Functions));
				using (var k = roots[0].OpenSubKey(Functions.ClsIdKeyName + "Programmable"))
					Assert.NotNull(k);
				using (var k = roots[0].OpenSubKey(Functions.ClsIdKeyName + "InprocServer32"))
					Assert.EndsWith("mscoree.dll", (string)k.GetValue(""));
				using (var k = roots[1].OpenSubKey(Functions.ExcelAddInKeyName))
				{
					Assert.NotEmpty((string)k.GetValue("Description"));
					Assert.NotEmpty((string)k.GetValue("FriendlyName"));
					Assert.Equal(3, k.GetValue("LoadBehavior"));
					Assert.Equal(0, k.GetValue("CommandLineSafe"));
				}
				using (var k = roots[2].OpenSubKey(OptionsKeyName))
					Assert.Equal("/A \"NorriRel.Functions\"", k.GetValue(SlotName(slot)));
				// the second registration found its slot and took no other
				Assert.Equal(slot + 1, FreeSlot());

				Functions.UnregisterFunction(typeof(Functions));
				Assert.Null(roots[0].OpenSubKey(Functions.ClsIdKeyName + "Programmable"));
				Assert.Null(roots[0].OpenSubKey(Functions.ClsIdKeyName + "InprocServer32"));
				Assert.Null(roots[1].OpenSubKey(Functions.ExcelAddInKeyName));
				Assert.Equal(slot, FreeSlot());
			}
			finally
			{
				using (var k = roots[2].OpenSubKey(OptionsKeyName, true))
					k?.DeleteValue(SlotName(slot), false);
				for (var i = 0; i < roots.Length; i++)
					if (created[i] != null)
						roots[i].DeleteSubKeyTree(created[i], false);
			}
		}

		/// <summary>
		/// Slot 0 is named OPEN and slot 2 is named OPEN2.
		/// </summary>
		static string SlotName(int n)
		{
			return "OPEN" + (n > 0 ? n.ToString() : "");
		}

		/// <summary>
		/// Counts up until a value is missing, so with OPEN and OPEN1 set it returns 2.
		/// </summary>
		static int FreeSlot()
		{
			var n = 0;
			while (Registry.GetValue(@"HKEY_CURRENT_USER\" + OptionsKeyName, SlotName(n), null) != null)
				n++;
			return n;
		}

		// The outermost key of the path that doesn't exist yet, so the test can remove what it made.
		static string FirstMissing(RegistryKey root, string path)
		{
			var parts = path.Split('\\');
			// Tries prefixes from shortest to longest, so for A\B\C where only A exists it returns
			// A\B; null means the whole path already exists.
			for (var i = 1; i <= parts.Length; i++)
			{
				var p = string.Join(@"\", parts, 0, i);
				using (var k = root.OpenSubKey(p))
					if (k == null)
						return p;
			}
			return null;
		}
	}
}
