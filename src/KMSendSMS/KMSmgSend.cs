/*
 * Runs as a Windows service whose single worker thread polls a database on a fixed interval to
 * send queued text messages and to store received ones; OnStart starts the thread. Settings are
 * read from appSettings once, when the thread starts, and credentials pass through km_decrypt. The
 * RouteWay value picks one of two channels: 通道一 uses jl with the shared pHandle, and 通道二 uses ym.
 * The worker loops forever between a login phase, repeated until the chosen channel reports
 * success, and a work loop. Each work cycle sends due rows from msg_to_temp, then pulls incoming
 * messages into Msg_From_Temp, and returns to login on a connection failure. Events go to log.txt
 * through WriteLog, and database-side events also go to Msg_MyNewLog.
 */
using System;
using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using System.Threading;

// 定时得到要发短信的内容和号码调用短信平台提供的方法发送信息
// 定时查找短信提供商处接收到的短信调用短信平台提供的方法接收信息
namespace Vallanor.SendSMS
{
	/// <summary>
	/// OnPause and OnContinue suspend and resume the same worker thread that OnStart starts, and a
	/// Thread object can be started only once.
	/// </summary>
	public class KMSmgSend:System.ServiceProcess.ServiceBase
	{

        private  System.ComponentModel.Container components;

		private Thread smsThread;
		public System.Diagnostics.EventLog eventLog1;
        /// <summary>
        /// Session handle that HTTPLogin fills through ref. Every later channel-one call (SendMsg,
        /// ReceiveSM, GetOneSM, Logout) receives it.
        /// </summary>
        private IntPtr pHandle;
        public string SaveSysLog;
        public string strUserName;
        public string strDBType;
        /// <summary>
        /// Receives the id of each message that GetOneSM reads; after a batch drains, it becomes
        /// the starting id for the next ReceiveSM call.
        /// </summary>
        public int pnMsgID;
		/// <summary>
		/// Built once in smsThreadFunc from DatabaseType. It stays null when the type is neither
		/// SQL_SERVER nor ORACLE, or when reading settings throws before it is set, and each cycle
		/// then logs that.
		/// </summary>
		public string connectionString; 
		private string strEntname;
		private string strLinkMan;
		private string strPhone;
		private string strFax;

// The main entry point for the process
private static void Main()
{
	System.ServiceProcess.ServiceBase[] ServicesToRun;
	
	// ServiceBase.Run blocks while the service control manager drives OnStart, OnStop, OnPause and
	// OnContinue on this instance.
	ServicesToRun = new System.ServiceProcess.ServiceBase[]{new KMSmgSend()};
	System.ServiceProcess.ServiceBase.Run(ServicesToRun);
}

public KMSmgSend()
{
	InitializeComponent();
	// Without this flag, pause and continue requests are not routed to OnPause and OnContinue.
	CanPauseAndContinue = true;
	// The thread is only created here; OnStart starts it.
	smsThread = new Thread(new ThreadStart(smsThreadFunc));
}


/// <summary> 
/// Required method for Designer support - do not modify 
/// the contents of this method with the code editor.
/// </summary>
private void InitializeComponent()
{ 
    eventLog1 = new System.Diagnostics.EventLog();
    ((System.ComponentModel.ISupportInitialize)(eventLog1)).BeginInit();
    eventLog1.EntryWritten += new System.Diagnostics.EntryWrittenEventHandler(this.eventLog1_EntryWritten);
    // 
    // KMSmgSend
    // 
    this.ServiceName = "KMSmgSend";
    ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

}

/// <summary>
/// Clean up any resources being used.
/// </summary>
protected override void Dispose( bool disposing )
{
	if( disposing )
	{
		if (components != null) 
		{
		    components.Dispose();
		}
	}
	base.Dispose(disposing);
}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			smsThread.Start();
		}
 
		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
			// Abort raises ThreadAbortException in the worker. Its catch blocks may log it, but
			// the runtime rethrows it at the end of each one, so the thread still ends.
			smsThread.Abort();
		}
		/// <summary> 
		/// Pause this service.
		/// </summary>
		protected override void OnPause()
		{
			// Suspend halts the worker wherever it is, possibly with a database connection open,
			// until OnContinue resumes it.
			smsThread.Suspend();
		}
		/// <summary> 
		/// Resume a paused service.
		/// </summary>
		protected override void OnContinue()
		{
			smsThread.Resume();
		}
		
		// The main service method.  We do the actual work in this method by spinning
		// and putting ourselves to sleep  when we don't need to do any work.
		private void smsThreadFunc() 
        {
			WriteLog("短信服务启动");
			// These defaults stay in effect for any setting that is not reached because an earlier
			// read threw.
			int IntervalMinutes = 1;
			string strPassword = "";
			string strRegedit = "88888888";
			string strHost = "";
			int nPort = 0;
			string sql1 = String.Empty;
			string strPreSharedKey = "PRESHARED_KEY_PLACEHOLDER";//预置密钥
			int lngFixID=0;
			int ret=0;
			int iMsg=0;
			string strRoute="";
		
			OleDbConnection conData = new OleDbConnection();
			JL jl=new JL();
			YM ym = new YM();
		

			try 
			{
				// A missing key makes Trim throw on null, which jumps to the catch below and skips
				// every setting after it.
				IntervalMinutes = System.Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["IntervalMinutes"].Trim());
				strRoute=System.Configuration.ConfigurationSettings.AppSettings["RouteWay"].Trim();
				strDBType=System.Configuration.ConfigurationSettings.AppSettings["DatabaseType"].Trim();
				if(strDBType=="SQL_SERVER")
                {
					// The user and password settings are stored encrypted and pass through
					// km_decrypt with strPreSharedKey before going into the connection string.
					connectionString="Provider=SQLOLEDB.1;Persist Security Info=False;Data Source="+System.Configuration.ConfigurationSettings.AppSettings["DatabaseServer"].Trim()+";User Id="+new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["DatabaseUser"],strPreSharedKey).Trim()+";Password="+new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["DatabasePsss"],strPreSharedKey).Trim()+";Initial Catalog="+System.Configuration.ConfigurationSettings.AppSettings["DatabaseName"].Trim();
				}
				else if(strDBType=="ORACLE")
				{
					connectionString="Provider=MSDAORA.1;User ID="+new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["DatabaseUser"],strPreSharedKey).Trim()+";Data Source="+System.Configuration.ConfigurationSettings.AppSettings["DatabaseServer"].Trim()+";Persist Security Info=False;Password="+new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["DatabasePsss"],strPreSharedKey).Trim();
				}
               
				strUserName=new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["strUserName"],strPreSharedKey).Trim();
				strPassword=new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["strPassword"],strPreSharedKey).Trim();
				strHost=new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["strHost"],strPreSharedKey).Trim();
				nPort=System.Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["nPort"].Trim());
				strRegedit=new Kmdes().km_decrypt(System.Configuration.ConfigurationSettings.AppSettings["strRegedit"],strPreSharedKey).Trim();
				SaveSysLog=System.Configuration.ConfigurationSettings.AppSettings["SaveSysLog"].Trim();
				strEntname=System.Configuration.ConfigurationSettings.AppSettings["Entname"].Trim();
				strLinkMan=System.Configuration.ConfigurationSettings.AppSettings["LinkMan"].Trim();
				strPhone=System.Configuration.ConfigurationSettings.AppSettings["Phone"].Trim();
				strFax=System.Configuration.ConfigurationSettings.AppSettings["Fax"].Trim();
            }
			catch (Exception ee)
			{
				WriteLog("配置文件读取失败Exception： " + ee.Message);
			}
			// Each pass of this outer loop is one login phase followed by the work loop; goto L1
			// from the work loop lands at the end of this body and starts a fresh login.
			while(true)//第一层连接循环,网站短信平台登陆
			{
				bool isNotContinue = true;
				while(isNotContinue)
				{
					// Waits 30 seconds per IntervalMinutes unit before each attempt; for example,
					// IntervalMinutes = 4 gives 120000 ms.
					Thread.Sleep(30000*IntervalMinutes);
					if (strRoute== "通道一")
					{

                        // Clears the previous session handle so that HTTPLogin starts from zero.
                        pHandle = System.IntPtr.Zero;
					}
					if(connectionString == null || connectionString.Length == 0 ) 
					{
						WriteLog("连接字符串为NULL或长度等于零!");
					}
					// If Open fails, the code goes straight to the next sleep and retry without
					// attempting a login.
					conData=new OleDbConnection(connectionString);
					try 
					{
						conData.Open();		
					}
					catch(System.Exception sqlex)
					{
						WriteLog("数据库连接失败 conData.Open " + sqlex.Message);
						conData.Close();
						continue;	
					}
			
					// sql1 stays empty; cmdData only carries statements whose CommandText is set
					// before each use.
					OleDbCommand cmdData = new OleDbCommand(sql1,conData);
			
			
					try
					{
						if (strRoute =="通道一")
						{
							ret=jl.HTTPLogin(strHost,nPort,strUserName,strPassword,strRegedit,ref pHandle);
							
						}
						else if (strRoute == "通道二")
						{
							// ret carries over from earlier passes, so registration is skipped
							// once a previous call has returned 1.
							if(ret != 1)
							{
								ret = ym.YM_register(strUserName,strPassword,strEntname ,strLinkMan,strPhone,strFax);
							}
						}

					}
					catch (System.Exception es)
					{
						WriteLog("登录网站服务器出现异常 HTTPLogin " + es.Message);
						// After a login exception the channel is logged out, but ret keeps its
						// last value, and that value decides below whether this pass counts as a
						// success.
						cmdData.CommandText = "insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','登入短信服务器时出现异常')";
						cmdData.ExecuteNonQuery();
						if (strRoute =="通道一")
						{
							jl.Logout(pHandle);
						}
						else if (strRoute =="通道二")
						{
							ym.YM_UnRegister(strUserName);
						}
					}
					if (strRoute =="通道一")
					{
						// Channel one treats any non-negative login result as success; channel two
						// needs exactly 1.
						if (ret < 0)
						{
							WriteLog("登录网站服务器不成功! HTTPLogin err:" + ret);
							cmdData.CommandText ="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','"+jl.Message(ret)+"')";
							cmdData.ExecuteNonQuery();
						
							jl.Logout(pHandle);
						}
						else
							isNotContinue = false;
					}
					else if (strRoute =="通道二")
					{
						if (ret!= 1)
						{
							WriteLog("登录网站服务器不成功! HTTPLogin err:" + ret);
							cmdData.CommandText ="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','"+ym.Message(ret)+"')";
							cmdData.ExecuteNonQuery();
							ym.YM_UnRegister(strUserName);
						}
						else 
						{
						    isNotContinue = false;

						}
					}							
					conData.Close();
				}
				// This work loop runs until a channel call reports a connection failure and jumps
				// to L1.
				while(true)
				{
					Thread.Sleep(30000*IntervalMinutes);
					if(connectionString == null || connectionString.Length == 0 ) 
					{
						WriteLog("连接字符串为NULL或长度等于零!");
					}
					conData=new OleDbConnection(connectionString);
					try 
					{
						conData.Open();		
					}
					catch(System.Exception sqlex)
					{
						WriteLog("数据库连接失败 conData.Open " + sqlex.Message);
						conData.Close();
						continue;	
					}
					OleDbCommand cmdData = new OleDbCommand(sql1,conData);
					string strSQL="";
					// Only the null-to-zero functions differ between SQL Server and Oracle; an
					// empty table yields 0.
					if(strDBType=="SQL_SERVER")
					{
						strSQL="select Isnull(Max(msg_id),0) msg_id from msg_from";
					}
					else if(strDBType=="ORACLE")
					{
						strSQL="select NVL(Max(msg_id),0) msg_id from msg_from";
					}
					OleDbCommand cmdData3 = new OleDbCommand(strSQL,conData);
					OleDbDataReader orrData3; 
					orrData3 =cmdData3.ExecuteReader();
					while (orrData3.Read())
					{
						try
						{
							// lngFixID starts at the highest msg_id already in msg_from. A value
							// that fails conversion resets it to 0.
							lngFixID=System.Convert.ToInt32(orrData3[0]);
						}
						catch (System.Exception se)
						{
							WriteLog(" Convert.ToInt32 Error " + se.Message);
							lngFixID=0;
						}
					}
					orrData3.Close();
					if(strDBType=="SQL_SERVER")
					{
						cmdData3.CommandText="select Isnull(Max(msg_id),0) msg_id from msg_from";
					}
					else if(strDBType=="ORACLE")
					{
						cmdData3.CommandText="select NVL(Max(msg_id),0) msg_id from msg_from";
					}
					orrData3 =cmdData3.ExecuteReader();
					while (orrData3.Read())
					{
						try
						{
							if (System.Convert.ToInt32(orrData3[0])>lngFixID)
							{
								lngFixID=System.Convert.ToInt32(orrData3[0]);
							}
						}
						catch (System.Exception sqlex)
						{
							WriteLog("Convert Error " + sqlex.Message);
							lngFixID=0;
						}
					}
					orrData3.Close();
					string sqlQuery="select msg_id,Msg_to,msg_title,msg_time from msg_to_temp";
					try 
					{
					
						// iMsg counts the rows sent and removed in this cycle, for the summary log
						// line.
						iMsg = 0;
						OleDbDataAdapter dataAdapter=new OleDbDataAdapter(sqlQuery,conData);
						DataSet dataSet=new DataSet();					
						dataAdapter.Fill(dataSet,"msg_to_temp");
				
						foreach(DataRow _row in dataSet.Tables["msg_to_temp"].Rows)
						{
							bool sendMsg;
							try 
							{
								// A row is due when msg_time is empty or not in the future. If
								// msg_time cannot be parsed, the catch below sends it anyway.
								if ((_row[3].ToString() == "") || Convert.ToDateTime(_row[3]) <= System.DateTime.Now)
								{
									sendMsg = true;
								}
								else
									sendMsg = false;
							}
							catch (System.Exception e)
							{
								WriteLog(e.Message);
								sendMsg = true;
							}
							if (sendMsg)
							{
								if (strRoute== "通道一")
								{	
									ret = jl.SendMsg(pHandle,"1333333333",_row[1].ToString(),_row[2].ToString(),"");
									if (ret >= 0)
									{
										try
										{
											// The row is stamped with the send time and then
											// deleted. If either statement fails, the row can
											// remain and be sent again next cycle.
											cmdData.CommandText="update Msg_to_temp set msg_time = "+(strDBType=="ORACLE" ? "sysdate" : "getdate()")+" where msg_id = " + _row[0].ToString();
											cmdData.ExecuteNonQuery();
											cmdData.CommandText="delete from Msg_to_temp where msg_id = " + _row[0].ToString();
											cmdData.ExecuteNonQuery();
											iMsg ++;
										}
										catch (System.Exception freer) 
										{
											WriteLog("删除Msg_to_temp表出错：" + freer.Message);
											cmdData.CommandText="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','删除资料不成功')";
											cmdData.ExecuteNonQuery();
										}	
									}
									else
									{
										WriteLog(strRoute+"发送短信失败！");
										cmdData.CommandText="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','信息Id为"+_row[0].ToString()+"没有发送成功')";
										cmdData.ExecuteNonQuery();
										// A result of -11 logs out, closes this cycle's connection
										// and returns to the login loop, skipping the remaining
										// rows.
										if (ret == -11)
										{
											WriteLog(strRoute+"连接网站服务器失败！");
											jl.Logout(pHandle);
											conData.Close();
											goto L1;
										}
									}
								}
								else if (strRoute == "通道二")
								{
									// Goes on only if the row still exists in Msg_to_temp at this
									// moment.
									cmdData.CommandText="select count(msg_id) from Msg_to_temp where msg_id = " + _row[0].ToString();
									if (Convert.ToInt32(cmdData.ExecuteScalar()) >0)
									{
										
										if(strDBType=="SQL_SERVER")
										{
											// Counts earlier sends of the same text to the same
											// recipient, from the start of the day two days back
											// until now. ParamCommand fills the two ? in order.
											cmdData.CommandText="select count(*)  from msg_to\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\twhere msg_to = ? \r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tand msg_title = ? \r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tand msg_time between convert(char(10),dateadd(day,-2,getdate() ),120) and getdate()";
										}
										else if (strDBType=="ORACLE")
										{
											cmdData.CommandText="select count(*)  from msg_to\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\twhere msg_to = ? \r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tand msg_title = ? \r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tand msg_time between to_char(trunc(sysdate -2),'yyyy-mm-dd HH24:MI:SS') and to_char(sysdate,'yyyy-mm-dd HH24:MI:SS') ";
										}
										int iSendCount = Convert.ToInt32(ParamCommand(conData, cmdData.CommandText, _row[1].ToString(), _row[2].ToString()).ExecuteScalar());
										// With three or more such sends the row is deleted unsent;
										// with 0 to 2 it goes on to the number check.
										if (iSendCount >= 3)
										{
											cmdData.CommandText="delete from Msg_to_temp where msg_id = " + _row[0].ToString();
											cmdData.ExecuteNonQuery();
										}
										else
										{
											// Accepts one or more comma-separated 11-digit numbers
											// starting with 13, 14, 15 or 18, with an optional
											// trailing comma. For example,
											// 13800000000,15900000000, matches, while 12800000000
											// does not. Rows that fail the check are deleted
											// unsent.
											string PatternMobile="^((13[0-9]|14[0-9]|15[0-9]|18[0-9])\\d{8})(,((13[0-9]|14[0-9]|15[0-9]|18[0-9])\\d{8}))*,?$";
											Regex regexPhoneNo=new Regex(PatternMobile);
											if (!regexPhoneNo.IsMatch(_row[1].ToString()))
											{
												cmdData.CommandText="delete from Msg_to_temp where msg_id = " + _row[0].ToString();
												cmdData.ExecuteNonQuery();
											}
											else
											{
												// Only a return of 1 counts as sent. Anything else
												// logs the id to Msg_MyNewLog and leaves the row for
												// the next cycle.
												if (ym.YM_SendSMS(strUserName,_row[1].ToString(),_row[2].ToString(),"5") == 1)
												{
													try
													{
														cmdData.CommandText="update Msg_to_temp set msg_time = "+(strDBType=="ORACLE" ? "sysdate" : "getdate()")+" where msg_id = " + _row[0].ToString();
														cmdData.ExecuteNonQuery();
														cmdData.CommandText="delete from Msg_to_temp where msg_id = " + _row[0].ToString();
														cmdData.ExecuteNonQuery();
														iMsg ++;
													}
													catch (System.Exception freer) 
													{
														WriteLog("删除Msg_to_temp表中信息出错：" + freer.Message);
														cmdData.CommandText="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','删除资料不成功')";
														cmdData.ExecuteNonQuery();
													}	
												}
												else
												{
													cmdData.CommandText="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','信息Id为"+_row[0].ToString()+"没有发送成功')";
													cmdData.ExecuteNonQuery();									
												}									
											}							
										}									
									}							
								}
							}
						}
						if (iMsg > 0)
						{
							WriteLog("共发送信息：" + iMsg + "条");
						}	
					}
					catch (System.Exception es)
					{
						// An exception here abandons the rest of this cycle's rows, but the cycle
						// still goes on to receiving.
						WriteLog(es.Message);
						cmdData.CommandText="insert into Msg_MyNewLog(log_time,log_title) values('" +System.DateTime.Now.ToString()+ "','发送信息时出现异常')";
						cmdData.ExecuteNonQuery();
					}
					//以下为得到网站短信平台的响应消息
					try
					{
						int iReceive = 0;
						if(strDBType=="SQL_SERVER")
						{
							cmdData.CommandText="select isnull(max(msg_id),0) from Msg_From_Temp";
						}
						else if(strDBType=="ORACLE")
						{
							cmdData.CommandText="select nvl(max(msg_id),0) from Msg_From_Temp";	
						}
						// The receive starting point is the larger of the highest ids in msg_from
						// and Msg_From_Temp; for example, 120 and 135 give 135.
						lngFixID= Math.Max(lngFixID, System.Convert.ToInt32(cmdData.ExecuteScalar().ToString()));
						if (strRoute=="通道一")
						{
							
							// ReceiveSM returning a positive value starts a batch. The inner loop
							// then reads messages one by one with GetOneSM until it stops
							// returning a positive value.
							ret = jl.ReceiveSM(pHandle, lngFixID);
							int retget = -1;
							
							
							StringBuilder strMobile =new StringBuilder(21);
							StringBuilder strCreateTime =new StringBuilder(20);
							StringBuilder strContent =new StringBuilder(225);
							// Setting Length fills each builder with that many '\0' characters, so
							// GetOneSM is handed buffers of these sizes.
							strMobile.Length =21;
							strCreateTime.Length =20;
							strContent.Length =225;
							while (ret > 0)
							{
								
								retget = jl.GetOneSM(pHandle, ref pnMsgID, strMobile, strCreateTime, strContent);
								while (retget > 0)
								{
									if(pnMsgID!=10000)
									{
										if (strDBType=="SQL_SERVER")
										{
											// With identity_insert on, the row keeps pnMsgID as
											// its key, and the not-exists guard skips ids already
											// stored. The parameter order must match the four ?
											// placeholders.
											cmdData.CommandText="set identity_insert Msg_From_Temp on if not exists(select 1 from Msg_From_Temp where msg_id="+pnMsgID+" ) insert into Msg_From_Temp(Msg_Id,Msg_From,Msg_Title,Msg_time,Msg_User_no) values("+pnMsgID+",?,?,?,?)";
											ParamCommand(conData, cmdData.CommandText, strMobile.ToString(), strContent.ToString(), strCreateTime.ToString(), strUserName).ExecuteNonQuery();
										}
										else if (strDBType=="ORACLE")
										{
											// On Oracle, a count check runs first in place of the
											// single-statement guard.
											cmdData.CommandText="select count(msg_id) from Msg_From_Temp where msg_id="+pnMsgID;
											if (Convert.ToInt32(cmdData.ExecuteScalar())==0)
											{
												cmdData.CommandText="insert into Msg_From_Temp(Msg_Id,Msg_From,Msg_Title,Msg_time,Msg_User_no) values("+pnMsgID+",?,?,?,?)";
												ParamCommand(conData, cmdData.CommandText, strMobile.ToString(), strContent.ToString(), strCreateTime.ToString(), strUserName).ExecuteNonQuery();
											}
										}
									}
									retget = jl.GetOneSM(pHandle, ref pnMsgID, strMobile, strCreateTime, strContent);
								}
								if (retget == -11)
								{
									WriteLog(strRoute+"接收短信失败：连接网站服务器失败！");
									jl.Logout(pHandle);
									conData.Close();
									goto L1;
								}
								else
								{
									// The next batch request starts after the last id read.
									lngFixID = pnMsgID;
									ret = jl.ReceiveSM(pHandle, lngFixID);	
								}							
							}
							// Any final ret other than -11, including 0, skips to L2 for the
							// cleanup delete.
							if(ret!=-11)
							{
								goto L2;
							}
							WriteLog(strRoute+"接收短信失败：连接网站服务器失败！");
							jl.Logout(pHandle);
							conData.Close();
							goto L1;	
						}
						else if (strRoute=="通道二")
						{
							// Registers again before receiving if the last register call did not
							// return 1; the result is only logged.
							if (ret!=1)
							{
								ret=ym.YM_register(strUserName,strPassword,strEntname ,strLinkMan,strPhone,strFax);	
								WriteLog("未登录接收前重新登录状态:"+ret);
							}
							// The received messages come back through YM's static Mobiles,
							// Contents, Createdatetimes and index, not through retym.
							int retym=new YM().YM_ReceiveSMS(strUserName);
							
							if(YM.index>-1)
							{
								int it=0;
								string mobile="";
								string content="";
								string createdatetime="";
								// A message is stored in Msg_From_Temp only if Msg_From does not
								// already hold the same sender, text and time.
								for(it=0;it<YM.index;it++)
								{
									mobile=YM.Mobiles[it];
									content=YM.Contents[it];
									createdatetime=YM.Createdatetimes[it];
									WriteLog(it+"|"+pnMsgID+"|"+mobile+"|"+content+"|"+createdatetime+"|"+strUserName);
									if (strDBType=="SQL_SERVER")
									{
										cmdData.CommandText="if not exists(select 1 from Msg_From where Msg_From=? and  Msg_Title=? and Msg_time= ? ) \r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tinsert into Msg_From_Temp(Msg_From,Msg_Title,Msg_time,Msg_User_no) values(?,?,?,?)\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t";
										// The SQL Server statement has seven ? placeholders, so
										// the three match values are passed again for the insert,
										// followed by strUserName.
										ParamCommand(conData, cmdData.CommandText, mobile, content, createdatetime, mobile, content, createdatetime, strUserName).ExecuteNonQuery();
									}
									else if (strDBType=="ORACLE")
									{
										cmdData.CommandText="select count(*) from Msg_From where Msg_From=? and Msg_Title=? and Msg_time=?";
										if (Convert.ToInt32(ParamCommand(conData, cmdData.CommandText, mobile, content, createdatetime).ExecuteScalar())==0)
										{
											// Oracle rows get ids counting up from lngFixID; for
											// example, lngFixID 135 gives 136 and 137 for it = 0
											// and 1.
											cmdData.CommandText="insert into Msg_From_Temp(Msg_Id,Msg_From,Msg_Title,Msg_time,Msg_User_no) values("+(lngFixID+it+1)+",?,?,?,?)";
											ParamCommand(conData, cmdData.CommandText, YM.Mobiles[it], YM.Contents[it], YM.Createdatetimes[it], strUserName).ExecuteNonQuery();
										}
									}
								}
								// Resets the shared count so the same entries are not stored again
								// next cycle.
								YM.index=-1;
							}
							// A result of 101 is handled like channel one's -11: unregister, close
							// the connection and go back to login.
							if (retym ==101)
							{
								WriteLog(strRoute+"接收短信失败：连接网站服务器失败！");
								ym.YM_UnRegister(strUserName);
								conData.Close();
								goto L1;	
							}
						}
						
						L2:
							cmdData.CommandText="delete from Msg_From_Temp where Msg_From > ''";
							cmdData.ExecuteNonQuery();
							if (iReceive > 0)
							{
								WriteLog(strRoute+"共收条数：" + iReceive);
							}
			
					}	
					catch (System.Exception er)
					{
						WriteLog("接收短信出现异常,详细信息是: " + cmdData.CommandText + "\n" + er.Message);
					}
					// Each work cycle opens and closes its own connection.
					conData.Close();
				}
			L1:
				;
			
			}
		}

		public void WriteLog(string data)
		{
			string strFile;
			
			// The log file sits beside the running assembly.
			strFile = new DirectoryInfo(Assembly.GetExecutingAssembly().Location).Parent.FullName;
			strFile = Path.Combine(strFile, "log.txt");

			FileInfo finforma = new FileInfo(strFile);
			// Once the file exceeds 100000 bytes it is deleted, and a new file begins with this
			// entry.
			if (finforma.Exists && finforma.Length > 100000)
			{
				finforma.Delete();
			}
			StreamWriter sw;
			sw = File.AppendText(strFile);
			// Each entry starts with the current culture's long date and long time strings, with
			// nothing between them.
			sw.WriteLine(System.DateTime.Now.ToLongDateString() + System.DateTime.Now.ToLongTimeString() + " " +data );
			sw.Flush();
			sw.Close();
		}

		/// <summary>
		/// Creates a command on con with one positional ? parameter per value, in the order given.
		/// OleDb binds by position, so the order must match the SQL text. Null values become empty
		/// strings.
		/// </summary>
		private static OleDbCommand ParamCommand(OleDbConnection con, string sql, params object[] values)
		{
			OleDbCommand cmd = new OleDbCommand(sql, con);
			foreach (object value in values)
			{
				cmd.Parameters.AddWithValue("?", value ?? "");
			}
			return cmd;
		}

		private void eventLog1_EntryWritten(object sender, System.Diagnostics.EntryWrittenEventArgs e)
		{

		}
		}
}
