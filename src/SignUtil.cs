/*
 * Signs strings by hashing their UTF-8 bytes with MD5 and returning the 16-byte digest as
 * 24-character Base64; one method takes the key from the caller and the other uses a fixed one.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace WindowsFormsApplication1
{
    class SignUtil
    {

        static public string mksign(string data, string key) {
            MD5 md5 = MD5.Create();
            byte[] fromData = System.Text.Encoding.UTF8.GetBytes(data+key);
            byte[] toData = md5.ComputeHash(fromData);
            string target = Convert.ToBase64String(toData);
            return target;
        }
        static public string signreportprinter(string name,string time)
        {
            string key = "REPORT_PRINTER_SIGN_KEY";
            MD5 md5 = MD5.Create();
            // The parts are joined with no separator, so name "ab" with time "c" signs the same as
            // "a" with "bc".
            byte[] fromData = System.Text.Encoding.UTF8.GetBytes(name + time + key);
            byte[] toData = md5.ComputeHash(fromData);
            string target = Convert.ToBase64String(toData);
            return target;
        }
    }
}
