/*
 * Installs the Windows service KMSmgSend to run as LocalSystem with automatic start, then prepares
 * it for use. Install first lets the base installers register the service. It then writes
 * installer parameters into KMSendSMS.exe.config next to the assembly and launches
 * KmSendConfig.exe. Next it checks a SQL Server database for the Msg_From table and, if the table
 * is missing, builds the message tables and triggers. Finally it starts the service. Errors from
 * the config step abort Install, while database errors are swallowed so that the service is still
 * started.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data.OleDb;
using System.IO;
using System.Configuration;
using System.Configuration.Install;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;

namespace Vallanor.SendSMS
{
	/// <summary>
	/// 安装，卸载操作
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Set up in InitializeComponent: the process installer runs the service as LocalSystem,
		/// and the service installer registers KMSmgSend with automatic start.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;

		/// <summary> 
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			InitializeComponent();
			
		}

		/// <summary> 
		/// 清理所有正在使用的资源。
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
		
		/// <summary>
		/// 修改配置文件。
		/// </summary>		
		private void ModiConfigFile(string DatabaseServer,string DatabaseUser,string DatabasePsss,string DatabaseName
			,string IntervalMinutes,string strjlid,string strUserName,string strPassword,string DatabaseType
			,string RouteWay,string Entname,string LinkMan,string Phone,string Fax)	
		{
			//加密的密钥
			string key="PRESHARED_KEY_PLACEHOLDER";
			// Checked before any file is touched; values that are empty or only whitespace stop
			// the install with an InstallException.
			if (DatabaseServer.Trim().Length==0 || DatabaseName.Trim().Length==0)
			{
				throw new InstallException("必需的参数没有指定！");
			}
			
				

			//配置文件的路径；
			Assembly assembly = Assembly.GetExecutingAssembly();
			// The config file must sit in the same directory as the executing assembly; if it is
			// not there, nothing is changed and the install fails.
			FileInfo configFileInfo=new FileInfo(Path.Combine(new FileInfo(assembly.Location).Directory.FullName,"KMSendSMS.exe.config"));
			if (!configFileInfo.Exists)
			{
				throw new InstallException("没有找到配置文件！ "+configFileInfo.FullName);
			}
			
			//打开配置程序
			string strfile=Path.Combine(new FileInfo(assembly.Location).Directory.FullName,"KmSendConfig.exe");
			// Starts KmSendConfig.exe from the same directory without waiting for it, so it runs
			// alongside the XML edit below.
			Process proc = new Process();
			proc.StartInfo.FileName=strfile;
			proc.StartInfo.Arguments="";
			proc.Start();



			//打开配置文件
			XmlDocument XmlSetting=new XmlDocument();
			// With no resolver, loading does not fetch external DTDs or entities.
			XmlSetting.XmlResolver=null;
			XmlSetting.Load(configFileInfo.FullName);
			XmlElement root=XmlSetting.DocumentElement; //获取根元素
			
			// Only the first appSettings element is edited. Only "add" children are looked at, and
			// only keys already present in the file get new values; no keys are added.
			XmlNodeList appSetting=root.GetElementsByTagName("appSettings");            
			
			//修改配置文件
			IEnumerator ienum=appSetting.Item(0).GetEnumerator(); 
			while(ienum.MoveNext())		//循环，KEY
			{
				XmlNode node=(XmlNode)ienum.Current;
				if (node.Name=="add")
				{					
					if (node.Attributes.GetNamedItem("key").Value == "DatabaseServer" )
					{
						node.Attributes.GetNamedItem("value").Value = DatabaseServer;
					}
					if (node.Attributes.GetNamedItem("key").Value == "DatabaseUser" )
					{
						// DatabaseUser, DatabasePsss, strUserName and strPassword pass through
						// Kmdes.km_encrypt with the key string before being written; the other
						// keys are written as given.
						node.Attributes.GetNamedItem("value").Value = new Kmdes().km_encrypt(DatabaseUser,key);
					}
					if (node.Attributes.GetNamedItem("key").Value == "DatabasePsss" )
					{
						node.Attributes.GetNamedItem("value").Value = new Kmdes().km_encrypt(DatabasePsss,key);
					}
					if (node.Attributes.GetNamedItem("key").Value == "DatabaseName" )
					{
						node.Attributes.GetNamedItem("value").Value = DatabaseName;
					}
					if (node.Attributes.GetNamedItem("key").Value == "IntervalMinutes" )
					{
						node.Attributes.GetNamedItem("value").Value = IntervalMinutes;
					}
					if (node.Attributes.GetNamedItem("key").Value == "strUserName" )
					{
						// The stored user name joins strjlid and strUserName with a colon before
						// encryption; for example, "12" and "admin" become "12:admin".
						node.Attributes.GetNamedItem("value").Value = new Kmdes().km_encrypt(strjlid+":"+strUserName,key);
					}
					if (node.Attributes.GetNamedItem("key").Value == "strPassword" )
					{
						node.Attributes.GetNamedItem("value").Value = new Kmdes().km_encrypt(strPassword,key);
					}
					if (node.Attributes.GetNamedItem("key").Value == "DatabaseType" )
					{
						node.Attributes.GetNamedItem("value").Value = DatabaseType;
					}
					if (node.Attributes.GetNamedItem("key").Value == "RouteWay" )
					{
						node.Attributes.GetNamedItem("value").Value = RouteWay;
					}
					if (node.Attributes.GetNamedItem("key").Value == "Entname" )
					{
						node.Attributes.GetNamedItem("value").Value = Entname;
					}
					if (node.Attributes.GetNamedItem("key").Value == "LinkMan" )
					{
						node.Attributes.GetNamedItem("value").Value = LinkMan;
					}
					if (node.Attributes.GetNamedItem("key").Value == "Phone" )
					{
						node.Attributes.GetNamedItem("value").Value = Phone;
					}
					if (node.Attributes.GetNamedItem("key").Value == "Fax" )
					{
						node.Attributes.GetNamedItem("value").Value = Fax;
					}
					
				}
			}
			// Overwrites the original config file in place.
			XmlSetting.Save(configFileInfo.FullName);
		}
		
		/// <summary>
		/// 修改数据库，若表不存在，创建
		/// </summary>
		private void ModifyDataBase(string dbServer,string dbName,string user,string passWord)
		{
			string conString=string.Empty;
			// Builds a SQLOLEDB connection string from the raw, unencrypted user and password
			// values that Install passes here.
			conString="Provider=SQLOLEDB.1;Persist Security Info=False;User ID="+user+";Password="+passWord+";Initial Catalog="+dbName+";Data Source="+dbServer;
			OleDbConnection conData=null;
			OleDbCommand comData =null;
			conData = new OleDbConnection(conString);
			comData=new OleDbCommand();
			comData.Connection=conData;

			string sqlT="select count(*) from sysobjects where id = object_id('Msg_From') and type = 'U'";

			// Starts as true, so if opening the connection or running the query throws, the empty
			// catch leaves it true and no tables are created.
			bool tableExists=true;
			try			
			{				
				conData.Open();				
			
				comData.CommandText=sqlT;
				// Counts user tables named Msg_From; any count above 0 means the table exists.
				// Only this one table is checked.
				tableExists=Convert.ToInt32(comData.ExecuteScalar())>0;
			}
			catch
			{}
			finally
			{				
				conData.Close();
			}
			
			if(!tableExists)
			{
				CreateTable(conString);
			}
			
		}
		
		/// <summary>
		/// 创建数据库表
		/// </summary>
		private void CreateTable(string conString)		
		{
			try
			{
				// One connection object is reused; ExecuteSql opens and closes it on each call, so
				// it must be closed when handed over.
				OleDbConnection conData = new OleDbConnection(conString);
				for (int i=0; i<=7; i++)
				{
					ExecuteSql("",conData);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		
		/// <summary>
		/// 创建执行了数据库操作
		/// </summary>
		private void ExecuteSql(string sqlString,OleDbConnection cnData)
		{
			// Drops the five message tables and two triggers if they exist, then recreates them.
			// The _Temp tables and Msg_MyNewLog take Msg_ID from an identity column, while
			// Msg_From and Msg_To expect it to be supplied on insert.
			string isql=@"
						if exists (select 1
							from  sysobjects
								where  id = object_id('Msg_MyNewLog')
									and   type = 'U')
							drop table Msg_MyNewLog


						if exists (select 1
									from  sysobjects
								where  id = object_id('Msg_To_Temp')
									and   type = 'U')
							drop table Msg_To_Temp


						if exists (select 1
									from  sysobjects
								where  id = object_id('Msg_To')
									and   type = 'U')
							drop table Msg_To


						if exists (select 1
									from  sysobjects
								where  id = object_id('Msg_From_Temp')
									and   type = 'U')
							drop table Msg_From_Temp


						if exists (select 1
									from  sysobjects
								where  id = object_id('Msg_From')
									and   type = 'U')
							drop table Msg_From



						if exists (select 1 
									from sysobjects 
									where id=object_id('TDA_MSG_From_temp'))
								drop trigger TDA_MSG_From_temp


						if exists (select 1 
									from sysobjects 
									where id=object_id('TDA_MSG_TO_temp'))
								drop trigger TDA_MSG_TO_temp

							
						create table Msg_From
						(
							Msg_ID       numeric(15)           not null,
							Msg_From     varchar(50)           null    ,
							Msg_Title    varchar(512)          null    ,
							Msg_Time     varchar(30)           null    ,
							Msg_User_no  varchar(30)           null    ,
							constraint pk_msg_from primary key nonclustered (Msg_ID)
						)

							
						create table Msg_From_Temp
						(
							Msg_ID       numeric(15)           identity,
							Msg_From     varchar(50)           null    ,
							Msg_Title    varchar(512)          null    ,
							Msg_Time     varchar(30)           null    ,
							Msg_User_no  varchar(30)           null    ,
							constraint pk_Msg_From_Temp primary key nonclustered (Msg_ID)
						)

							
						create table Msg_To
						(
							Msg_ID       numeric(15)           not null,
							Msg_To       varchar(50)           null    ,
							Msg_Title    varchar(512)          null    ,
							Msg_Time     datetime              null    ,
							Msg_User_no  varchar(30)           null    ,
							constraint pk_msg_to primary key nonclustered (Msg_ID)
						)

							
						create table Msg_To_Temp
						(
							Msg_ID       numeric(15)           identity ,
							Msg_To       varchar(50)           null    ,
							Msg_Title    varchar(512)          null    ,
							Msg_Time     datetime              null    ,
							Msg_User_no  varchar(30)           null    ,
							constraint Pk_Msg_To_Temp primary key nonclustered (Msg_ID)
						)

							
						create table Msg_MyNewLog
						(
							log_id       numeric(15)           identity,
							log_time     varchar(30)           null    ,
							log_title    varchar(200)          null    ,
							constraint pk_msg_mynewlog primary key nonclustered (log_id)
						)
						";
			OleDbCommand comData = new OleDbCommand(isql,cnData);
			// Opened here, so the connection must be closed on entry, or Open throws.
			comData.Connection.Open();
			try
			{
				comData.ExecuteNonQuery();
				
				// Each trigger is created with its own command because SQL Server requires CREATE
				// TRIGGER to be the first statement in its batch. When rows are deleted from
				// Msg_From_Temp, this trigger copies them into Msg_From, but only rows whose
				// Msg_From is above char(20) and whose Msg_ID is not already there. The select *
				// relies on both tables having the same five columns in the same order.
				string triggerFromTemp="CREATE trigger TDA_MSG_From_temp on MSG_From_temp for delete as\r\n\t\t\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\t\tInsert Into Msg_From\r\n\t\t\t\t\t\t\t\t\t\tselect * from deleted where Msg_From > char(20) and msg_id not in (select msg_id from Msg_From)\r\n\t\t\t\t\t\t\t\t\tend\r\n\t\t\t\t\t\t\t\t";
				comData.CommandText=triggerFromTemp;
				comData.ExecuteNonQuery();
				// When rows are deleted from Msg_To_Temp, this trigger copies all of them into
				// Msg_To without any filter.
				string triggerToTemp="create trigger TDA_MSG_TO_temp on dbo.Msg_To_Temp for delete as\r\n\t\t\t\t\t\t\t\t\tbegin\r\n\t\t\t\t\t\t\t\t\tInsert Into Msg_TO select * from deleted;\r\n\t\t\t\t\t\t\t\t\tend\r\n\t\t\t\t\t\t\t\t";
				comData.CommandText=triggerToTemp;
				comData.ExecuteNonQuery();
			}
			catch(Exception ex)
			{
				throw ex;
			}

			finally
			{
				// Closes the connection even when a statement fails, so the next call on the same
				// connection can open it again.
				comData.Connection.Close();
			}

		}

		
		/// <summary>
		/// Reads an embedded resource named after the assembly, then ".SqlData.", then name; for
		/// example, name "x.sql" reads "&lt;AssemblyName&gt;.SqlData.x.sql". If the resource is
		/// missing or cannot be read, the error is rethrown with name appended to its message.
		/// </summary>
		private string GetSql(string name)
		{
			try
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				System.IO.Stream stream=assembly.GetManifestResourceStream(assembly.GetName().Name+".SqlData."+name);
				System.IO.StreamReader sr=new StreamReader(stream);
				return sr.ReadToEnd();
			}
			catch(Exception ex)
			{
				throw new Exception(ex.Message+"\n"+name);
			}
		}
		
		private void StartService()
		{
			// The name must match serviceInstaller1.ServiceName. Start only requests the start and
			// does not wait for the service to be running.
			ServiceController controller=new ServiceController("KMSmgSend");
			controller.Start();
		}

		/// <summary>
		/// 安装完成后触发
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			// Runs first so the service is registered before StartService tries to start it.
			base.Install(stateSaver);

			//修改配置文件
			ModiConfigFile(
				Context.Parameters["DatabaseServer"],
				Context.Parameters["DatabaseUser"],
				Context.Parameters["DatabasePsss"],
				Context.Parameters["DatabaseName"],
				Context.Parameters["IntervalMinutes"],
				Context.Parameters["strjlid"],
				Context.Parameters["strUserName"],
				Context.Parameters["strPassword"],
				Context.Parameters["DatabaseType"]
				,Context.Parameters["RouteWay"]
				,Context.Parameters["Entname"]
				,Context.Parameters["LinkMan"]
				,Context.Parameters["Phone"]
				,Context.Parameters["Fax"]
				);

			//修改数据库
			try
			{
				// Any database failure is ignored here, so the service still starts;
				// ModiConfigFile above is not wrapped, and its exceptions end Install before this
				// point.
				ModifyDataBase(Context.Parameters["DatabaseServer"],Context.Parameters["DatabaseName"],Context.Parameters["DatabaseUser"],Context.Parameters["DatabasePsss"]);
			}
			catch(Exception)
			{
				
				
			}
			
			//启动服务
			StartService();

			
	}



		/// <summary>
		/// 安装中断后触发，回溯上次的安装操作
		/// </summary>
		public override void Rollback(IDictionary savedState)
		{
			// Only the base installers are rolled back; the config edits and database tables made
			// in Install are not undone here.
			base.Rollback(savedState);
		}

		/// <summary>
		/// 卸装后触发
		/// </summary>
		public override void Uninstall(IDictionary savedState)
		{
			// Removes the service through the base installers; the config file and database tables
			// are left as they are.
			base.Uninstall (savedState);
		}
		
		/// <summary> 
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.serviceProcessInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.ServiceName = "KMSmgSend";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.serviceProcessInstaller1,
																					  this.serviceInstaller1});

		}
		
		
		private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			
		}

		private void serviceProcessInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			
		}
		
	}
}
