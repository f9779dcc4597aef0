/*
 * Exposes two exports of a native library that encrypt and decrypt a string with a string key,
 * returning the native result directly.
 */
using System;
using System.Runtime.InteropServices;

namespace Vallanor.SendSMS
{
    public class Kmdes
    {
        [DllImport("kmdes.dll", EntryPoint = "encrypt")]
        private static extern String encrypt(String strcode, string strkey);

        [DllImport("kmdes.dll", EntryPoint = "decrypt")]
        private static extern String decrypt(String strcode, string strkey);

        public Kmdes()
        {

        }

        /// <summary>
        /// Both arguments are forwarded unchanged, with no null or empty check in this wrapper.
        /// </summary>
        public string km_encrypt(string strcode, string strkey)
        {
            return encrypt(strcode, strkey);

        }

        public string km_decrypt(string strcode, string strkey)
        {
            return decrypt(strcode, strkey);

        }

    }
}
