using System;
using System.Windows.Forms;

namespace SQL_Del_Win_authentication
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			try
			{
				Application.Run(new Form1());
			}
			catch (ObjectDisposedException)
			{
				// Mono reaches for the handle of the minimized form after Form1_Load has closed it;
				// DoEvents takes the quit message that the broken-off run left in the queue.
				Application.DoEvents();
			}
		}
	}
}
