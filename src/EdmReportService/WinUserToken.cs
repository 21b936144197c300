/*
 * Holds one handle in a static field for the whole process, starting at IntPtr.Zero.
 */
using System;
using System.Security.Principal;

namespace EdmReportService
{
	public  class WinUserToken
	{
		public static IntPtr hToken=IntPtr.Zero;
		public WinUserToken()
		{
        }
	}
}
