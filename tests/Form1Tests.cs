using System.Linq;
using System.Windows.Forms;
using SQL_Del_Win_authentication;
using Xunit;

public class Form1Tests
{
	// Runs the program's own start, closing the error box from a timer when it shows.
	static string Run()
	{
		string box = null;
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
	public void MissingInstanceShowsTheErrorBoxAndCloses()
	{
		Assert.Equal("SQLデータベース確認", Run());
	}
}
