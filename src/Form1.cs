/*
 * Removes two Windows logins from the local SQL Server instance MD8DATA when the form loads,
 * without showing any interface. The load handler first checks for the instance's registry key
 * and, if the key is absent, warns and closes. Otherwise it drops the current machine user's login
 * and then the BUILTIN\Users login. Each drop opens its own connection, authenticated as sa with a
 * string built by ConnectionInstance.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace SQL_Del_Win_authentication
{
	public class Form1 : System.Windows.Forms.Form
	{
		//SQLServerへの接続文字列
		private const string SQLSERVERSOURCE = "Persist Security Info=False;" + "Connection Timeout=";
		private const string SQLSERVERLOGIN = "User ID=sa;" + "Password=";
		private const string SQLSERVERINSTANCE = ";Data Source=.\\MD8DATA";
		private string m_DataBaseName = String.Empty;
		private const string SQLSERVERDATABASE = "MD8";

		//SQL Server Expressをインストールした際に設定したsaのパスワードで変更してください
		public const string  PasswardSQLServer="<SA_PASSWORD>";

		#region Windows フォーム デザイナ生成コード
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components;

		public Form1()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.Text = "SQL_MD8インスタンスWin認証削除";
			this.WindowState = FormWindowState.Minimized;
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		private void Form1_Load(object sender, System.EventArgs e)
		{
			//レジストリキーが存在するか確認する
            String registryKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\MD8DATA";
			try
			{
				//読み取り専用としてサブキーを開く
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKey);
				// OpenSubKey returns null when the key does not exist, so this Close throws
				// NullReferenceException, and that exception is the "instance missing" branch
				// below.
				rk.Close();
			}
			catch (NullReferenceException)
			{	
				MessageBox.Show(
					"MD8用のSQLデータベースが確認できません！\r\nSQL serverのインストールが失敗している可能性があります。\r\n" +
					"インストール時のユーザー権限を確認してください。",
					"SQLデータベース確認", 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Hand);
				this.Close();

				return;
			}
			// Both return values are ignored, so the Users drop runs even if this one fails, and
			// the form closes either way.
			this.SqlDeleteInstallAcount();
			this.SqlDeleteUsers();
			this.Close();
		}

		/// <summary>
		/// インストール用のログインユーザーを削除
		/// </summary>
		public bool SqlDeleteInstallAcount()
		{
			//接続
			SqlConnection cn = new SqlConnection();
			cn.ConnectionString = this.ConnectionInstance();
			try
			{
				string hostName = System.Environment.MachineName;
				string userName = System.Environment.UserName;
				cn.Open();
				//COMMAND発行
				string dropLoginSQL = 
					"DROP LOGIN [" + (hostName + "\\" + userName).Replace("]", "]]") + "]";
				SqlCommand cmd = new SqlCommand(dropLoginSQL, cn);
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}
			catch (Exception)
			{
				// Any failure, such as being unable to connect or the login not existing, gives
				// false; the finally block still runs.
				return false;
			}
			//クローズ処理
			finally
			{
				// If Open threw, the connection is not open, so Close is called only after a
				// successful Open.
				if(cn.State == ConnectionState.Open)
					cn.Close();
			}
			//正常終了
			return true;	
		}

		/// <summary>
		/// Usersを削除
		/// </summary>
		public bool SqlDeleteUsers()
		{
			//接続
			SqlConnection cn = new SqlConnection();
			cn.ConnectionString = this.ConnectionInstance();
			try
			{
				cn.Open();
				//COMMAND発行
				string dropLoginSQL = 
					 "DROP LOGIN [BUILTIN\\Users]";
				SqlCommand cmd = new SqlCommand(dropLoginSQL, cn);
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}
			catch (Exception)
			{
				return false;
			}
			//クローズ処理
			finally
			{
				if(cn.State == ConnectionState.Open)
					cn.Close();
			}
			//正常終了
			return true;	
		}

		/// <summary>
		/// コネクション文字列を返す
		/// </summary>
		String ConnectionInstance()
		{
			//名前つきインスタンスを使う場合は[MachineName]\\[InstanceName]になる。注意！
			return ConnectionInstance(30);
		}

		String ConnectionInstance(int timeout)
		{
			string connection =string.Empty;		//接続文字列
			string userIdPasswordConnection=string.Empty;
			string mdserverInstance =string.Empty;

			userIdPasswordConnection = SQLSERVERLOGIN + PasswardSQLServer;
			m_DataBaseName = SQLSERVERDATABASE;
			mdserverInstance = SQLSERVERINSTANCE;

			// With timeout 30 this gives "Persist Security Info=False;Connection Timeout=30;User
			// ID=sa;Password=" followed by the password constant and ";Data Source=.\MD8DATA".
			connection=SQLSERVERSOURCE+timeout.ToString()+";"+userIdPasswordConnection+mdserverInstance;
			return connection;
		}
	}
}
