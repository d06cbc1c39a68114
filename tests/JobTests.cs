/*
 * Runs RegUnRegAddin's private Main through reflection against Mono's registry and a working
 * folder taken from HOME, then checks which registry keys and RegisterAddin.ini it leaves behind.
 * The constructor runs before each test and resets both hives to a bare Office key and removes the
 * ini, so every test starts from the same state. Run answers each message box Main shows and
 * counts the boxes. State snapshots both SOFTWARE trees plus the ini, so a refused job can be
 * compared before and after.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RegisterAddin.Tests
{
	public class JobTests
	{
		const string EXCEL = @"SOFTWARE\Microsoft\Office\Excel";
		const string ADDINS = EXCEL + @"\Addins\";
		// test.runsettings points HOME (so HKCU) and MONO_REGISTRY_PATH (HKLM) at a folder of the tests' own.
		static readonly string strTemp = Environment.GetEnvironmentVariable("HOME");

		public JobTests()
		{
			// The ini name is relative, so the working folder must be set before the delete and
			// before Main runs.
			Directory.SetCurrentDirectory(strTemp);
			File.Delete(RegUnRegAddin.ADDIN_REG_FILE_NAME);
			foreach(RegistryKey hive in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
			{
				// With false, a missing key is not an error; deleting all of Microsoft also clears
				// any Excel add-in keys a previous test left behind.
				hive.DeleteSubKeyTree(@"SOFTWARE\Microsoft", false);
				hive.CreateSubKey(@"SOFTWARE\Microsoft\Office").Close();
			}
		}

		static RegistryKey Hive(string strLocation)
		{
			// Any location other than the HKLM constant, including "HKCR", maps to HKCU.
			return strLocation == RegUnRegAddin.HKLM ? Registry.LocalMachine : Registry.CurrentUser;
		}

		static void Add(string strLocation, string strName)
		{
			Hive(strLocation).CreateSubKey(ADDINS + strName).Close();
		}

		static bool Has(string strLocation, string strPath)
		{
			return Hive(strLocation).OpenSubKey(strPath) != null;
		}

		// Both hives and RegisterAddin.ini as text, to see that nothing changed.
		static string State()
		{
			string strIni = File.Exists(RegUnRegAddin.ADDIN_REG_FILE_NAME) ? File.ReadAllText(RegUnRegAddin.ADDIN_REG_FILE_NAME) : "no ini";
			return Dump(Registry.LocalMachine.OpenSubKey("SOFTWARE")) + Dump(Registry.CurrentUser.OpenSubKey("SOFTWARE")) + strIni;
		}

		static string Dump(RegistryKey key)
		{
			// Writes the key name, then one name=value line per value, then recurses into each
			// subkey depth-first, closing each key once it has been read.
			string strText = key.Name + "\n";
			foreach(string strValue in key.GetValueNames())
				strText += strValue + "=" + key.GetValue(strValue) + "\n";
			foreach(string strSub in key.GetSubKeyNames())
				strText += Dump(key.OpenSubKey(strSub));
			key.Close();
			return strText;
		}

		// Starts the program as Main; the first box gets the answer, any later one OK. Returns how many boxes showed.
		static int Run(DialogResult answer, params string[] args)
		{
			int nBoxes = 0;
			Timer timer = new Timer();
			timer.Interval = 100;
			// The tick fires every 100 ms while Main is running; setting DialogResult closes the
			// open form, and nBoxes counts each form closed this way.
			timer.Tick += delegate
			{
				if(Application.OpenForms.Count > 0)
					Application.OpenForms[0].DialogResult = nBoxes++ == 0 ? answer : DialogResult.OK;
			};
			timer.Start();
			// Main is static and not public, hence these binding flags; args is wrapped in an
			// object array so the whole string array is passed as Main's single parameter.
			typeof(RegUnRegAddin).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			timer.Stop();
			return nBoxes;
		}

		[Fact]
		public void UsageChangesNothing()
		{
			string strBefore = State();
			// With no argument, or with an unknown switch, one box shows and nothing is written.
			Assert.Equal(1, Run(DialogResult.Yes));
			Assert.Equal(1, Run(DialogResult.Yes, "/x"));
			Assert.Equal(strBefore, State());
		}

		[Theory]
		[InlineData("HKLM", "HKCU")]
		[InlineData("HKCU", "HKLM")]
		public void RegisterWritesTheIniHive(string strLocation, string strOther)
		{
			File.WriteAllText(RegUnRegAddin.ADDIN_REG_FILE_NAME, strLocation + "\n");
			// Two boxes show: the confirmation, answered Yes, and a second box, answered OK.
			Assert.Equal(2, Run(DialogResult.Yes, "/R"));
			RegistryKey key = Hive(strLocation).OpenSubKey(ADDINS + RegUnRegAddin.SHIM_NAME);
			Assert.Equal("BririRa OnDemand Web Services for Excel", key.GetValue("Description"));
			Assert.Equal("SIWSOnDemand", key.GetValue("FriendlyName"));
			Assert.Equal(3, key.GetValue("LoadBehavior"));
			Assert.False(Has(strOther, EXCEL));
		}

		[Fact]
		public void UnregisterRemovesAndPrunesAndWritesIni()
		{
			Add("HKCU", RegUnRegAddin.SHIM_NAME);
			Assert.Equal(2, Run(DialogResult.Yes, "/u"));
			// Removing the add-in also removes the Excel keys it leaves empty, but the Office key
			// stays.
			Assert.False(Has("HKCU", EXCEL));
			Assert.True(Has("HKCU", @"SOFTWARE\Microsoft\Office"));
			Assert.Equal("HKCU", File.ReadAllText(RegUnRegAddin.ADDIN_REG_FILE_NAME).Trim());
		}

		[Fact]
		public void UnregisterKeepsOtherAddins()
		{
			Add("HKCU", RegUnRegAddin.SHIM_NAME);
			Add("HKCU", "Other.Connect");
			Assert.Equal(2, Run(DialogResult.Yes, "/u"));
			Assert.False(Has("HKCU", ADDINS + RegUnRegAddin.SHIM_NAME));
			Assert.True(Has("HKCU", ADDINS + "Other.Connect"));
		}

		[Fact]
		public void UnregisterTakesHklmBeforeHkcu()
		{
			Add("HKLM", RegUnRegAddin.SHIM_NAME);
			Add("HKCU", RegUnRegAddin.SHIM_NAME);
			Run(DialogResult.Yes, "/u");
			Assert.False(Has("HKLM", EXCEL));
			Assert.True(Has("HKCU", ADDINS + RegUnRegAddin.SHIM_NAME));
			// The ini records the hive the add-in was removed from.
			Assert.Equal("HKLM", File.ReadAllText(RegUnRegAddin.ADDIN_REG_FILE_NAME).Trim());
		}

		// Each case: RegisterAddin.ini's content (null: missing), the key HKCU already holds under Addins (null: none),
		// the argument. A subkey under the add-in makes its delete fail.
		[Theory]
		[InlineData("HKCU", null, "/r", DialogResult.No, 1)]
		[InlineData(null, RegUnRegAddin.SHIM_NAME, "/u", DialogResult.No, 1)]
		[InlineData("HKLM", RegUnRegAddin.SHIM_NAME, "/r", DialogResult.Yes, 2)]
		[InlineData(null, null, "/r", DialogResult.Yes, 2)]
		[InlineData("HKCR", null, "/r", DialogResult.Yes, 2)]
		[InlineData(null, null, "/u", DialogResult.Yes, 2)]
		[InlineData("HKLM", RegUnRegAddin.SHIM_NAME + @"\Options", "/u", DialogResult.Yes, 2)]
		public void RefusedJobChangesNothing(string strIni, string strAddin, string strArg, DialogResult answer, int nBoxes)
		{
			if(strIni != null)
				File.WriteAllText(RegUnRegAddin.ADDIN_REG_FILE_NAME, strIni + "\n");
			if(strAddin != null)
				Add("HKCU", strAddin);
			string strBefore = State();
			// The box count shows where the job stopped: 1 means it was declined at the first box,
			// 2 means the first box got Yes.
			Assert.Equal(nBoxes, Run(answer, strArg));
			Assert.Equal(strBefore, State());
		}

		[Fact]
		public void RegisterWritesNothingWithoutOffice()
		{
			// Without the Office key in HKCU, registering into the hive the ini names must leave
			// the registry and the ini unchanged.
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office");
			File.WriteAllText(RegUnRegAddin.ADDIN_REG_FILE_NAME, "HKCU\n");
			string strBefore = State();
			Run(DialogResult.Yes, "/r");
			Assert.Equal(strBefore, State());
		}
	}
}
