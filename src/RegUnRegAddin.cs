/*
 * Registers or unregisters an Excel add-in entry under SOFTWARE\Microsoft\Office\Excel\Addins. A
 * /r or /u switch picks the action and a Yes/No dialog confirms it. Main calls RegisterAddin,
 * which first looks for an existing entry in the local-machine hive and then in the current-user
 * hive. Registering reads the target hive from the first line of an ini file, and a successful
 * removal writes the hive it cleared back to that file, so the file carries the location from one
 * run to the next. Registry and file errors caught inside the methods are shown in message boxes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RegisterAddin
{
	public class RegUnRegAddin
	{
		/// <summary>
		/// This is a relative path, so the file is resolved against the current working directory,
		/// not the program's folder.
		/// </summary>
		public const string ADDIN_REG_FILE_NAME = "RegisterAddin.ini";
		/// <summary>
		/// These two values are both the ini file's content and LocateRegistry's result naming the
		/// hive.
		/// </summary>
		public const string HKLM = "HKLM";
		public const string HKCU = "HKCU";
		/// <summary>
		/// The presence of this subkey under Addins is what counts as being registered.
		/// </summary>
		public const string SHIM_NAME = "SIWSOnDemandAPI.Connect";
		public RegUnRegAddin()
		{
		}
	
		[STAThread]
		static void Main(string[] args)
		{
			RegUnRegAddin regUnReg = new RegUnRegAddin();
			bool bRegister = false;
			string strMessage ="";
			if (args.Length == 0)
			{
				strMessage = "Parameter for this program:\r\n/r: register Addin\r\n/u: unregister Addin";
				MessageBox.Show(strMessage,"BririRa",MessageBoxButtons.OK);
				return;
			}
			// ToLower makes the switch case-insensitive, so /R and /U work too; only the first
			// argument is read.
			if(args[0].ToLower() == "/r")
			{
				bRegister = true;
			}
			else if(args[0].ToLower() == "/u")
			{
				bRegister = false;
			}
			else 
			{
				strMessage = "Parameter for this program:\r\n/r: register Addin\r\n/u: unregister Addin";
				MessageBox.Show(strMessage,"BririRa",MessageBoxButtons.OK);
				return;
			}


			strMessage = "Do you really want to register BririRa OnDemand Web Services for Excel?";
			
			if(!bRegister)
				strMessage = "Do you really want to unregister BririRa OnDemand Web Services for Excel?";

			DialogResult messageResult = MessageBox.Show(
				strMessage,
				"BririRa",
				MessageBoxButtons.YesNo);

			if(messageResult == DialogResult.Yes)
			{
				strMessage = "";
				// Rejected cases show their own message inside RegisterAddin (none when Office is
				// absent), so only success is reported here.
				if(regUnReg.RegisterAddin(bRegister))
				{
					if(bRegister)
						strMessage = "BririRa OnDemand Web Services for Excel registered successfully.";
					else
						strMessage = "BririRa OnDemand Web Services for Excel unregistered successfully.";

					MessageBox.Show(strMessage,"BririRa",MessageBoxButtons.OK);
				}
			}
		}
		/// <summary>
		/// Returns true only when createRegistry or RemoveRegistry reports success. For example, /r
		/// with an entry already in HKCU gets "HKCU" from LocateRegistry, shows the
		/// already-registered message and returns false.
		/// </summary>
		public bool RegisterAddin(bool bRegister)
		{
			bool bStatus = false;
			string strLocation  = LocateRegistry();

			if(bRegister)
			{
				if(strLocation == string.Empty)
				{

					// A missing file yields "", so no branch below runs and the only message is
					// the one from readLocationFromFile. An empty file yields null from ReadLine,
					// which differs from string.Empty and leads to the invalid-content message.
					strLocation = readLocationFromFile();

					if(strLocation == HKLM)
					{
						// The key is opened read-only here; createRegistry reopens Office itself
						// with write access.
						RegistryKey currkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft");
						bStatus = createRegistry(currkey);
						currkey.Close();
					}
					else if(strLocation == HKCU)
					{
						RegistryKey currkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft");
						bStatus = createRegistry(currkey);
						currkey.Close();
					}
					else if(strLocation != string.Empty)
					{
						MessageBox.Show("Invalid content in file RegisterAddin.ini", "BririRa", MessageBoxButtons.OK);
					}
				}
				else
					MessageBox.Show("Addin already registered.", "BririRa", MessageBoxButtons.OK);
			}
			else
			{
				if(strLocation == string.Empty)
					MessageBox.Show("Addin is not registered.", "BririRa", MessageBoxButtons.OK);
				else if(strLocation == HKLM)
				{
					RegistryKey currkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft");
					bStatus = RemoveRegistry(currkey);
					currkey.Close();
					// The hive is recorded only after a successful removal, so a later /r restores
					// the entry to the same hive.
					if(bStatus)
						writeLocationToFile(strLocation);
				}
				else if(strLocation == HKCU)
				{
					RegistryKey currkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft");
					bStatus = RemoveRegistry(currkey);
					currkey.Close();
					if(bStatus)
						writeLocationToFile(strLocation);
				}
			}
			return bStatus;
		}
		/// <summary>
		/// HKLM is checked first, so when both hives hold the entry "HKLM" is returned and
		/// unregistering clears only that one. The result is "" when neither hive holds it.
		/// </summary>
		public string LocateRegistry()
		{
			string strLocation = "";

			RegistryKey msKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft");
			
			if(LocateRegistry(msKey))
				strLocation = HKLM;
			else
			{
				// The HKLM key is closed before the variable is reused, and the Close below
				// releases whichever key is open last.
				msKey.Close();
				msKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft");
				if(LocateRegistry(msKey))
					strLocation = HKCU;
			}
			msKey.Close();
			return strLocation;
		}

		/// <summary>
		/// Walks Office, Excel, Addins and then the shim key one level at a time, stopping at the
		/// first missing level and closing every key it opened.
		/// </summary>
		public bool LocateRegistry(RegistryKey msKey)
		{
			bool bStatus = false;
			RegistryKey msOfficeKey = msKey.OpenSubKey("Office");
			if( msOfficeKey != null)
			{
				RegistryKey excelKey = msOfficeKey.OpenSubKey("Excel");
				if(excelKey != null)
				{
					RegistryKey addins = excelKey.OpenSubKey("Addins");
					if(addins != null)
					{
						RegistryKey SOnDemand = addins.OpenSubKey(SHIM_NAME);
						if(SOnDemand != null)
						{
							bStatus = true;
							SOnDemand.Close();
						}
						addins.Close();
					}
					excelKey.Close();
				}
				msOfficeKey.Close();
			}
			return bStatus;
		}

		/// <summary>
		/// Deletes the shim key, then prunes Addins and Excel when they are left without subkeys;
		/// Office is never deleted. Returns true even when Office or lower keys are absent.
		/// </summary>
		public bool RemoveRegistry(RegistryKey msKey)
		{
			try
			{
				RegistryKey msOfficeKey = msKey.OpenSubKey("Office", true);
				if(msOfficeKey != null)
				{
					bool bExcelKeyEmpty = false;
					RegistryKey excelKey = msOfficeKey.OpenSubKey("Excel", true);
					if(excelKey != null)
					{
						bool bAddinKeyEmpty = false;
						RegistryKey addins = excelKey.OpenSubKey("Addins",true);
						if(addins != null)
						{
							// Passing false means no exception is thrown when the subkey is
							// already gone.
							addins.DeleteSubKey(SHIM_NAME,false);
							if(addins.SubKeyCount == 0)
								bAddinKeyEmpty = true;
							addins.Close();
						}
						if(bAddinKeyEmpty)
							excelKey.DeleteSubKey("Addins",false);
						// This count is taken after Addins may have been deleted, so an Excel key
						// holding only an emptied Addins key is pruned too. Values under Excel are
						// not considered.
						if(excelKey.SubKeyCount == 0)
							bExcelKeyEmpty = true;
						excelKey.Close();
					}
					if(bExcelKeyEmpty)
						msOfficeKey.DeleteSubKey("Excel",false);
					msOfficeKey.Close();
				}
				return true;
			}
			catch (Exception e)
			{
				MessageBox.Show("Error: " + e.Message, "BririRa", MessageBoxButtons.OK);
			}
			return false;
		}

		public bool createRegistry(RegistryKey msKey)
		{
			// Nothing is written and false is returned when Office is absent or the key can not be
			// written. Excel and Addins are created if missing.
			try
			{
				RegistryKey msOfficeKey = msKey.OpenSubKey("Office",true);
				if(msOfficeKey != null)
				{
					// CreateSubKey opens Excel and Addins if they exist or creates them if they
					// don't.
					RegistryKey excelKey = msOfficeKey.CreateSubKey("Excel");
					RegistryKey addinKey = excelKey.CreateSubKey("Addins");
					RegistryKey regEntry = addinKey.CreateSubKey(SHIM_NAME);
					regEntry.SetValue("Description", "BririRa OnDemand Web Services for Excel");
					regEntry.SetValue("FriendlyName", "SIWSOnDemand");
					// Passing an int stores LoadBehavior as a DWORD.
					regEntry.SetValue("LoadBehavior", 3);
					regEntry.Close();
					addinKey.Close();
					excelKey.Close();
					msOfficeKey.Close();
					return true;
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Error: " + e.Message, "BririRa", MessageBoxButtons.OK);
			}
			return false;
		}
		public string readLocationFromFile()
		{
			string strLocation = "";
			try
			{
				// Only the first line is used and it is not trimmed, so "HKLM " with a trailing
				// space is reported as invalid.
				StreamReader inFile = new StreamReader(ADDIN_REG_FILE_NAME);
				strLocation = inFile.ReadLine();
				inFile.Close();
			}
			catch(Exception)
			{
				MessageBox.Show("RegisterAddin.ini is missing.", "BririRa",MessageBoxButtons.OK);
			}
			return strLocation;
		}
		public void writeLocationToFile(string location)
		{
			try
			{
				// The false argument overwrites the file, so it ends up holding just this one
				// line.
				StreamWriter outFile = new StreamWriter(ADDIN_REG_FILE_NAME,false);
				outFile.WriteLine(location);
				outFile.Close();
			}
			catch(Exception)
			{
				MessageBox.Show("Can not write to file " + ADDIN_REG_FILE_NAME, "BririRa",MessageBoxButtons.OK);
			}
		}
	}
}
