/*
 * Declares bindings to functions in EUCPComm.dll for sending, scheduling and receiving SMS,
 * registration, balance and proxy settings, and adds a few instance methods that pass their
 * arguments through to them. Received messages come back through the getSMSContent callback, which
 * appends them to three static parallel arrays of 10000 slots using the shared static counter
 * index. All instances share these arrays and the counter, and nothing in this class resets them.
 * Message turns the int status returned by these calls into Chinese text.
 */
using System;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Text;

namespace Vallanor.SendSMS
{
	public class YM
	{
		/// <summary>
		/// Every EUCPComm.dll entry point returns an int status that Message can translate; Message
		/// maps 1 to success.
		/// </summary>
		[DllImport("EUCPComm.dll")]
		public static extern int SendSMS(string sn,string mn,string ct,string priority);

		[DllImport("EUCPComm.dll")]
		public static extern int SendSMSEx(string sn,string mn,string ct,string addi,string priority);	

		[DllImport("EUCPComm.dll")]
		public static extern int SendScheSMS(string sn,string mn,string ct,string ti,string priority);

		[DllImport("EUCPComm.dll")]
		public static extern int SendScheSMSEx(string sn,string mn,string ct,string ti,string addi,string priority);

		/// <summary>
		/// The native receive calls get a deleSQF callback; getSMSContent shows that a call with
		/// flag equal to 1 carries one message to store.
		/// </summary>
		[DllImport("EUCPComm.dll")]
		public static extern int ReceiveSMS(
			string sn,
			deleSQF mySmsContent);

		[DllImport("EUCPComm.dll")]
		public static extern int ReceiveSMSEx(
			string sn,
			deleSQF mySmsContent);			


		[DllImport("EUCPComm.dll")]
		public static extern int ReceiveStatusReport(
			string sn,
			delegSMSReport mySmsReport);

		[DllImport("EUCPComm.dll")]
		public static extern int ReceiveStatusReportEx(
			string sn,
			delegSMSReportEx mySmsReportEx);
                     

		[DllImport("EUCPComm.dll")]
		public static extern int Register(string sn,string pwd,string EntName,string LinkMan,string Phone,string Mobile,string Email,string Fax,string sAddress,string Postcode);			

		

		/// <summary>
		/// The StringBuilder is marshaled as a writable buffer, so its capacity limits how much
		/// text can come back.
		/// </summary>
		[DllImport("EUCPComm.dll")]
		public static extern int GetBalance(string m,StringBuilder balance);
		
		[DllImport("EUCPComm.dll")]
		public static extern int ChargeUp(string sn,string acco,string pass);
		
		[DllImport("EUCPComm.dll")]
		public static extern int GetPrice(string m,StringBuilder balance);

		[DllImport("EUCPComm.dll")]
		public static extern int RegistryTransfer(string sn,string mn);
		
		[DllImport("EUCPComm.dll")]
		public static extern int CancelTransfer(string sn);
		
		
		[DllImport("EUCPComm.dll")]
		public static extern int UnRegister(string sn);
		
		[DllImport("EUCPComm.dll")]
		public static extern int SetProxy(string IP,string Port,string UserName,string PWD);
		
		[DllImport("EUCPComm.dll")]
		public static extern int RegistryPwdUpd(string sn,string oldPWD,string newPWD);
		

		[DllImport("User32.dll")]
		private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

		[DllImport("User32.dll")]
		private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

		private static string strmob=string.Empty;				//短信发送号码或手机号码	
		private static string strcontent=string.Empty;			//短信内容
		private static string strcreatetime=string.Empty;		//短信发送日期

		//委托
		public delegate void deleSQF(string mobile, string senderaddi,string recvaddi, string ct, string sd, ref int flag);
		public delegate void delegSMSReport(string mobile, string errorCode,string serviceCodeAdd,string reportType,ref int flag);
		public delegate void delegSMSReportEx(ref long seq,string mobile, string errorCode,string serviceCodeAdd,string reportType,ref int flag);
		
		private OleDbConnection conData = new OleDbConnection();
		/// <summary>
		/// Mobiles, Contents and Createdatetimes are parallel: slot i of each holds the sender,
		/// text and send date of the same message.
		/// </summary>
		public static string[] Mobiles = new string[10000];
		public static string[] Contents = new string[10000];
		public static string[] Createdatetimes = new string[10000];
		/// <summary>
		/// -1 means nothing has been stored yet; after the first stored message it equals the
		/// number of filled slots.
		/// </summary>
		public static int index = -1;

		/// <summary>
		/// Binds the report and content callbacks to static methods, so native code can call them
		/// without an instance.
		/// </summary>
		delegSMSReport		mySmsReport		 = new delegSMSReport(getSMSReport);
		delegSMSReportEx	mySmsReportEx	 = new delegSMSReportEx(getSMSReportEx);
		deleSQF				mySmsContent	 = new deleSQF(getSMSContent);

		public YM()
		{
		}

		public int YM_register(string strSN,string strPassWord,string strEntname, string strLinkMan,string strPhone,string strFax)
		{
			// Mobile, Email, sAddress and Postcode are always sent as "1"; only SN, password,
			// company name, contact, phone and fax come from the caller.
			return Register(strSN,strPassWord,strEntname,strLinkMan,strPhone,"1","1",strFax,"1","1");
		}

		public int YM_UnRegister(string strSN)
		{
			return UnRegister(strSN);
		}

		public int YM_SendSMS(string strSN,string strTel,string strMsg,string priority)
		{
			return SendSMS(strSN,strTel,strMsg,priority);
		}
	
		/// <summary>
		/// Retries while the call returns 2, which Message reports as too many connections, and
		/// returns the first other code. For example, 2, 2, 1 gives 1 after three calls. There is
		/// no retry limit or delay.
		/// </summary>
		public int YM_ReceiveSMS(string strSN)
		{
			deleSQF mySmsContent1=new deleSQF(getSMSContent);
			int bRtn = 2;
			while(bRtn == 2)
			{
				bRtn = ReceiveSMS(strSN,mySmsContent1);
			}
			return bRtn;
		}

		/// <summary>
		/// Codes without their own case, like the listed 5, 6, 10 to 16 and 71, produce the code
		/// followed by an unknown-error text, so Message(13) returns "13:未知错误.".
		/// </summary>
		public string Message(int bRtn)
		{
			switch (bRtn)
			{
				case -1:
					return "未知故障";
				
				case  0:
					return "失败";

				case  1:
					return "成功";

				case  2:
					return "连接过多";

				case  3:
					return "发送超时";

				case  4:
					return "参数格式错";

				case  5:		
				case  6:
				case 10:
				case 11:
				case 12:
				case 13:
				case 14:
				case 15:
				case 16:
				case 71:	
					return  bRtn.ToString() + ":未知错误.";

				case  7:                   
					return "消息ID错";

				case  8:                   
					return "信息长度错";

				case  9:                   
					return "指令操作失败错";

				case 17:
					return "发送信息失败";

				case 70:
					return "服务器端队列满，数据未进入业务队列（不扣费）";

				case 72:
					return "服务器数据格式校验失败";

				case 73:
					return "服务器数据完整性校验失败";

				case 78:
					return "余额不足";

				case 98:
					return "重复登录";

				case 99:
					return "非法登录";

				case 100:
					return "序列号码为空或无效";

				case 101:
					return "网络故障";

				case 102:
					return "其它故障";

				case 103:
					return "注册企业基本信息失败，当软件注册号码注册成功,但整体还是失败，要重新注册";

				case 104:
					return "注册信息填写不完整";

				case 105:
					return "参数balance指针为空 ";
				
				case 106:
					return "卡号或密码为空或无效 ";

				case 107:
					return "手机号码为空或者超过1000个";

				case 108:
					return "手机号码分割符号不正确";

				case 109:
					return "部分手机号码不正确，已删除，其余手机号码被发送";

				case 110:
					return "短信内容为空或超长";

				case 111:
					return "附加号码过长（8位）";

				case 112:
					return "定时时间为空或格式不正确";

				case 113:
					return "旧密码或新密码为空,接口调用异常";

				case 114:
					return "得到标识错误";

				// 115 has the same network-failure text as 101.
				case 115:
					return "网络故障";

				case 122:
					return "接口调用异常";

				case 201:
					return "计费失败";

				default:
					return  bRtn.ToString() + ":未知错误.";

			}
		}

		/// <summary>
		/// Only calls with flag equal to 1 are stored. Other flag values are ignored, and flag
		/// itself is never changed.
		/// </summary>
		private static void getSMSContent(string mobile, string senderaddi,string recvaddi, string ct, string sd, ref int flag)
		{			
			if (flag == 1)
			{
				if(index < 0)
				{
					index = 0;
				}
				// Once index reaches 10000, later messages are dropped without notice. For
				// example, with index at 9999 one message is stored and index becomes 10000.
				if (index < Mobiles.Length && index < Contents.Length && index < Createdatetimes.Length)
				{
					Mobiles[index] = mobile;				//短信发送号码或手机号码；
					Contents[index] = ct;					//短信内容—已经是GBK，不需要转换了；
					Createdatetimes[index] = sd;			//短信发送日期
					index++;
				}
			}
	
			
			return ;
		}

		private static void getSMSReportEx(ref long seq,string mobile, string errorCode,string serviceCodeAdd,string reportType,ref int flag)
		{
		}
		private static void getSMSReport(string mobile, string errorCode,string serviceCodeAdd,string reportType,ref int flag)
		{		}
	}
}
