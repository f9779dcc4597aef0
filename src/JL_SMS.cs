/*
 * Wraps a native SMS client library in instance methods, each of which passes its arguments
 * unchanged to one exported function and returns that function's integer status code. A login call
 * receives an IntPtr handle through its ref parameter. That handle is then passed to the sending,
 * receiving, account query, password change and logout calls. Message turns any of these status
 * codes into fixed Chinese text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Web;

namespace Vallanor.SendSMS
{
    public class JL
    {
        /// <summary>
        /// No CharSet is given on these imports, so strings use the default ANSI marshalling. Text
        /// outside the system code page may not reach the library intact.
        /// </summary>
        [DllImport("JL_ISP.dll", EntryPoint = "JL_HTTPLogin")]
        private static extern int JL_HTTPLogin(string strHost, int nPort, string strUserId, string strPassword, string strRegCode, ref IntPtr pHandle);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_TCPLogin")]
        private static extern int JL_TCPLogin(string strHost, int nPort, string strUserId, string strPassword, int nType, ref IntPtr pHandle);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_SendMsg")]
        private static extern int JL_SendMsg(IntPtr pHandle, string strFromPhone, string strToPhone, string strContent, string strSendTime);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_Logout")]
        private static extern int JL_Logout(IntPtr pHandle);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_ReceiveSM")]
        private static extern int JL_ReceiveSM(IntPtr pHandle, int nLastMsgId);

        /// <summary>
        /// The three StringBuilder arguments are marshalled as writable buffers sized by their
        /// capacity, so the caller must allocate enough room before calling.
        /// </summary>
        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetOneSM")]
        private static extern int JL_GetOneSM(IntPtr pHandle, ref int pnMsgID, StringBuilder strFrom, StringBuilder strCreateTime, StringBuilder strContent);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetAccountBalance")]
        private static extern int JL_GetAccountBalance(IntPtr pHandle, ref float fBalance);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetAccountPrice")]
        private static extern int JL_GetAccountPrice(IntPtr pHandle, ref float fPrice);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetAccountType")]
        private static extern int JL_GetAccountType(IntPtr pHandle, ref int nType);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetAccountRegTime")]
        private static extern int JL_GetAccountRegTime(IntPtr pHandle, StringBuilder strDate);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetAccountDenyTime")]
        private static extern int JL_GetAccountDenyTime(IntPtr pHandle, StringBuilder strDate);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_GetSendCount")]
        private static extern int JL_GetSendCount(IntPtr pHandle, string strStartDate, string strEndDate, ref int nCountWaitSend, ref int nCountTestSend);

        [DllImport("JL_ISP.dll", EntryPoint = "JL_ModifyPassword")]
        private static extern int JL_ModifyPassword(IntPtr pHandle, string strNewPassword);

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        static extern IntPtr FindWindowEx(IntPtr hwndParent, // handle to parent window  
                                  IntPtr hwndChildAfter, // handle to child window  
                                  string lpszClass, // class name   
                                  string lpszWindow // window name   
                                  );

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        static extern int SendMessage(
                                IntPtr hWnd, // 信息发往的窗口的句柄
                                int Msg, // 消息ID
                                IntPtr wParam, // 参数1
                                string lParam // 参数2
                               );

        /// <summary>
        /// pHandle is passed by reference so the library can write the session handle into the
        /// caller's variable, which the other wrappers then take by value.
        /// </summary>
        public int HTTPLogin(string strHost, int nPort, string strUserId, string strPassword, string strRegCode, ref IntPtr pHandle)
        {
            return JL.JL_HTTPLogin(
                strHost,
                nPort,
                strUserId,
                strPassword,
                strRegCode,
                ref pHandle
                );
        }

        /// <summary>
        /// Differs from HTTPLogin only in taking an int nType in place of a registration code.
        /// Message maps -15 to a report that the account is already logged in over TCP.
        /// </summary>
        public int TCPLogin(string strHost, int nPort, string strUserId, string strPassword, int nType, ref IntPtr pHandle)
        {
            return JL.JL_TCPLogin(
                    strHost,
                    nPort,
                    strUserId,
                    strPassword,
                    nType,
                    ref pHandle
                    );
        }

        /// <summary>
        /// The handle is passed by value, so the caller's variable still holds the same IntPtr
        /// after this returns.
        /// </summary>
        public int Logout(IntPtr pHandle)
        {
            return JL.JL_Logout(pHandle);
        }

        /// <summary>
        /// nLastMsgId is forwarded as a plain int, and nothing in this class records which messages
        /// were already read, so the caller must keep that value itself.
        /// </summary>
        public int ReceiveSM(IntPtr pHandle, int nLastMsgId)
        {
            return JL.JL_ReceiveSM(pHandle, nLastMsgId);
        }

        /// <summary>
        /// The balance is written into the caller's float through the ref parameter. The int
        /// returned is the status code, not the balance.
        /// </summary>
        public int GetAccountBalance(IntPtr pHandle, ref float fBalance)
        {
            return JL.JL_GetAccountBalance(pHandle, ref fBalance);
        }

        public int GetAccountPrice(IntPtr pHandle, ref float fPrice)
        {
            return JL.JL_GetAccountPrice(pHandle, ref fPrice);
        }

        public int GetAccountType(IntPtr pHandle, ref int nType)
        {
            return JL.JL_GetAccountType(pHandle, ref nType);
        }

        /// <summary>
        /// strDate must be created with enough capacity beforehand, because the native side writes
        /// the date into that buffer in place.
        /// </summary>
        public int GetAccountRegTime(IntPtr pHandle, StringBuilder strDate)
        {
            return JL.JL_GetAccountRegTime(pHandle, strDate);
        }

        public int GetAccountDenyTime(IntPtr pHandle, StringBuilder strDate)
        {
            return JL.JL_GetAccountDenyTime(pHandle, strDate);
        }
        /// <summary>
        /// Arguments go in the order sender, recipient, content, send time. Nothing is validated
        /// here, so a bad phone number or bad content shows up only as a negative code such as -8,
        /// -9 or -10.
        /// </summary>
        public int SendMsg(IntPtr pHandle, string fPhone, string tphone, string content, string stime)
        {
            return JL.JL_SendMsg(pHandle, fPhone, tphone, content, stime);
        }

        /// <summary>
        /// The date strings are forwarded with no format check. Both counts come back through the
        /// ref ints, and the return value is only the status.
        /// </summary>
        public int GetSendCount(IntPtr pHandle, string strStartDate, string strEndDate, ref int nCountWaitSend, ref int nCountTestSend)
        {
            return JL.JL_GetSendCount(pHandle, strStartDate, strEndDate, ref nCountWaitSend, ref nCountTestSend);
        }

        public int ModifyPassword(IntPtr pHandle, string strNewPassword)
        {
            return JL.JL_ModifyPassword(pHandle, strNewPassword);
        }

        //返回接受短信内容
        public int GetOneSM(IntPtr pHandle, ref int pnMsgID, System.Text.StringBuilder strFrom, StringBuilder strCreateTime, StringBuilder strContent)
        {
            // Writes the message id into pnMsgID and fills the three StringBuilders in place. Each
            // of them needs enough capacity before the call.
            return JL.JL_GetOneSM(pHandle, ref pnMsgID, strFrom, strCreateTime, strContent);
        }
        //返回相应码，注意返回码找回错误状态
        public string Message(int bRtn)
        {
            //  正值代表状态。
            //返回值	含义解释
            //0	正常.
            //1 TCP方式登录.
            //2 HTTP方式登录.
            //负值代表错误。
            //-1	EPID错误.
            //-2	无该用户
            //-3	注册码错
            //-4	用户被停用.
            //-5	未注册成功.
            //-6	超出使用日期
            //-7   费用不足
            //-8, 源手机错误.
            //- 9, 目的手机错误.
            //-10	信息内容错误.
            //-11	连接到短信服务器失败.
            //-12	系统内部错误或者无效的客户状态.
            //-13	客户权限不对
            //-14 不是从指定的IP处登录
            //-15	帐号已经登录(TCP).
            //-16	内部通讯错误.
            //- 17	无可用的MT通道
            //- 18	不支持该功能
            //-20 未知错误
            switch (bRtn)
            {
                case 0:
                    return "正常.";
                case 1:
                    // Some of the returned strings keep a trailing space, so callers comparing or
                    // joining these texts should trim them first.
                    return "TCP方式登录. ";
                case 2:
                    return "HTTP方式登录. ";
                case -1:
                    return "EPID错误. ";
                case -2:
                    return "无该用户. ";
                case -3:
                    return "注册码错 ";
                case -4:
                    return "用户被停用. ";
                case -5:
                    return "未注册成功.";
                case -6:
                    return "超出使用日期";
                case -7:
                    return "费用不足";
                case -8:
                    return "源手机错误. ";
                case -9:
                    return "目的手机错误. ";
                case -10:
                    return "信息内容错误. ";
                case -11:
                    return "连接到短信服务器失败. ";
                case -12:
                    return "系统内部错误或者无效的客户状态.";
                case -13:
                    return "客户权限不对";
                case -14:
                    return "不是从指定的IP处登录";
                case -15:
                    return "帐号已经登录(TCP). ";
                case -16:
                    return "内部通讯错误. ";
                case -17:
                    return "无可用的MT通道. ";
                case -18:
                    return "不支持该功能";
                // The -20 case and the default branch return nearly identical text. An unlisted
                // code, such as -19 or any positive value above 2, therefore reads like -20.
                case -20:
                    return "未知错误. ";
                default:
                    return "未知错误.";
            }
        }
    }
}
