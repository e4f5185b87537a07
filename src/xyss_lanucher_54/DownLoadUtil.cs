/*
 * Checks whether a URL answers a HEAD request with success. Any exception, including the
 * WebException that GetResponse throws on HTTP error statuses, is logged and turned into false.
 */
using System;
using System.IO;
using System.Net;

namespace xyss_lanucher_54
{
    public class DownLoadUtil
    {
        public static bool HttpFileExist(string url)
        {
            HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
            try
            {
                req.Method = WebRequestMethods.Http.Head;
                using (req.GetResponse())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                LogMgr.Info("check error " + e.Message);
                return false;
            }
            finally
            {
                // Runs on every path, after any response was disposed.
                req.Abort();
            }
        }
    }
}
