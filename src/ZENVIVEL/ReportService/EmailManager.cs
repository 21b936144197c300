/*
 * Opens the default mail program with a file attached. It reads the registry command for mailto,
 * splits it into a program path and its arguments, puts the mailto text in place of %1, and starts
 * that program.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace ZENVIVEL.ReportService
{
	public class EmailManager
    {
		public EmailManager() {}
		
		public bool SendWithAttachment(string strAddress,string strSubject,string strBody,string strFile)
		{
			string szClient = GetDefaultEmailClient();

			if(szClient != null)
			{
				string szArgs= "mailto:" + strAddress + "?attachment=\"" + strFile + "\"&subject=" + strSubject + "&body=" + strBody;
				int index = szClient.ToLower().IndexOf(".exe", 0, szClient.Length);
				if(index != -1)
				{
					// The program ends after ".exe" and its closing quote, if any. For "C:\m.exe" -a %1
					// (path quoted), ".exe" is at 5, so the program is the quoted path up to 10, and the
					// parameters start at 11 after the space.
					index+=4;
					if(index < szClient.Length && szClient[index] == '"')
						index++;
					string szProgram = szClient.Substring(0,index);
					string szParams = "\"" + szClient.Substring(Math.Min(index+1,szClient.Length)) + "\"";

					//is this the case with outlook express?
					if( szParams.IndexOf("-c IPM.Note /m", 0,  szParams.Length) != -1)
					{
						// For this command line, the program gets only the quoted attachment path.
						szParams = "/a %1";
						szArgs = "\"" + strFile + "\"";
					}
					
					Process p = new Process();
					p.StartInfo.FileName = szProgram.Trim('"');
					p.StartInfo.Arguments = szParams.Replace("%1", szArgs);
					try
					{
						p.Start();
						p.Dispose();
						return true;
					}
					catch(Exception)
					{
					}
				}
			}
			return false;
		}

		private string GetDefaultEmailClient()
		{
			string szResult = null;
			RegistryKey key = Registry.LocalMachine;
			key = key.OpenSubKey(@"SOFTWARE\Clients\Mail");
			if(key != null)
			{
				string szClient = (string) key.GetValue("");
				key.Close();
				// Clients\Mail's default value names the default client, and that client's mailto
				// open command is read next.
				key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail\" + szClient + @"\Protocols\mailto\shell\open\command\");
				if(key != null)
				{
					szResult = (string) key.GetValue("");
					key.Close();
				}
			}

			return szResult;
		}
	}
}
