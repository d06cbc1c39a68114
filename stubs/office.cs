// Stand-in for the installed Office (the host that loads the add-in): creates SOFTWARE\Microsoft\Office in HKLM and HKCU of Mono's registry, as Office's setup leaves them. Run: csharp stubs/office.cs
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office").Close();
Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Office").Close();
