using System;
using System.IO;
using System.Web.Script.Serialization;

namespace xyss_lanucher_54
{
    public partial class VersionCheck
    {
        //启动器版本文件 和 已安装的游戏压缩包版本文件
        public static readonly string exeFile = AppDomain.CurrentDomain.BaseDirectory + "exe_version.json";
        public static readonly string versionFile = AppDomain.CurrentDomain.BaseDirectory + "zip_version.json";

        //记录玩家当前版本号
        public static int ZipVersion()
        {
            return TypeDefine.zip_version;
        }

        public static int ExeVersion()
        {
            
            if (File.Exists(exeFile))
            {
                var data = File.ReadAllText(exeFile);
                var curVer = JsonDeserialize<VersionData>(data);
                var ver = Convert.ToInt32(curVer.version);
                return ver;
            }
            return 1;
        }

        public static void UpdateZipVersion()
        {
        }

        public static void UpdateExeVersion(int ver)
        {
        }


        //前置判断更新码判断 每次登陆 都会
        public static bool NeedNewVer()
        {
            if (!File.Exists(versionFile))
                return true;

            //不同版本压缩包
            var zip_ver = ZipVersion();
            if (TypeDefine.zip_version > zip_ver)
                return true;

            return false;
        }


        public class VersionData
        {
            public string version;
        }

        // JSON返序列化
        private static T JsonDeserialize<T>(string jsonValue)
        {
            JavaScriptSerializer Serializer = new JavaScriptSerializer();
            Serializer.MaxJsonLength = Int32.MaxValue;
            return Serializer.Deserialize<T>(jsonValue);
        }
    }
}
