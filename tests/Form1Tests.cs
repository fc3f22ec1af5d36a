/*
 * Runs Form1 against an in-process Server started once with the program's sa password, resetting
 * its logins before each test and asserting which remain afterwards. Run invokes the program's own
 * Main and returns the error box's title if a timer had to close it, otherwise null.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SQL_Del_Win_authentication;
using SqlServer;
using Xunit;

public class Form1Tests
{
	const string Key = @"SOFTWARE\Microsoft\Microsoft SQL Server\MD8DATA";
	static readonly string Account = Environment.MachineName + "\\" + Environment.UserName;
	static readonly Server Instance = new Server(Form1.PasswardSQLServer, new string[0]);

	static void Logins(params string[] logins)
	{
		Instance.Logins.Clear();
		Instance.Logins.AddRange(logins);
	}

	// Runs the program's own start, closing the error box from a timer when it shows.
	static string Run()
	{
		string box = null;
		// The timer ticks on the UI thread inside Main's message loop, so it can close the box
		// that blocks the program.
		Timer timer = new Timer { Interval = 100, Enabled = true };
		timer.Tick += delegate
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Text == "SQLデータベース確認").ToList())
			{
				box = form.Text;
				form.Close();
			}
		};
		typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
		timer.Dispose();
		return box;
	}

	[Fact]
	public void MissingInstanceShowsTheErrorBoxAndDropsNothing()
	{
		Logins(Account, "BUILTIN\\Users");
		// Deleting the instance key sends the program down its missing-instance path; finally
		// restores the key for later tests.
		Registry.LocalMachine.DeleteSubKey(Key);
		try
		{
			Assert.Equal("SQLデータベース確認", Run());
		}
		finally
		{
			Registry.LocalMachine.CreateSubKey(Key).Close();
		}
		Assert.Equal(new[] { Account, "BUILTIN\\Users" }, Instance.Logins);
	}

	// Without the install account's login the first drop fails, and BUILTIN\Users is dropped all the same.
	[Theory, InlineData(true), InlineData(false)]
	public void InstancePresentDropsBothLoginsAndCloses(bool withAccount)
	{
		Logins(withAccount ? new[] { Account, "BUILTIN\\Users" } : new[] { "BUILTIN\\Users" });
		Assert.Null(Run());
		Assert.Empty(Instance.Logins);
	}

	[Fact]
	public void PublicCallsTellWhetherTheLoginWasDropped()
	{
		Logins(Account, "BUILTIN\\Users");
		Form1 form = new Form1();
		Assert.True(form.SqlDeleteInstallAcount());
		Assert.False(form.SqlDeleteInstallAcount());
		Instance.Password = "other";
		// Pooled connections skip a fresh login, so pools are cleared for the changed password to
		// take effect, and again after restoring it.
		SqlConnection.ClearAllPools();
		try
		{
			Assert.False(form.SqlDeleteUsers());
		}
		finally
		{
			Instance.Password = Form1.PasswardSQLServer;
			SqlConnection.ClearAllPools();
		}
		Assert.Equal(new[] { "BUILTIN\\Users" }, Instance.Logins);
		Assert.True(form.SqlDeleteUsers());
	}
}
