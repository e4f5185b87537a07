/*
 * Keeps the installed package version and a launcher version in two JSON files next to the
 * launcher, each shaped like {"version":"3"} with the number stored as a string. Reads fall back
 * to defaults when a file is missing. NeedNewVer compares the recorded package version with
 * TypeDefine.zip_version to decide whether MainWindow downloads again, and UpdateZipVersion
 * records that value after a successful unpack.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace xyss_lanucher_54
{
    public partial class VersionCheck
    {
        //启动器版本文件 和 已安装的游戏压缩包版本文件
        public static readonly string exeFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exe_version.json");
        public static readonly string versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zip_version.json");

        //记录玩家当前版本号
        public static int ZipVersion()
        {
            if (File.Exists(versionFile))
            {
                var curVer = JsonDeserialize<VersionData>(File.ReadAllText(versionFile));
                // Convert.ToInt32 turns a missing version value, deserialized as null, into 0, and
                // it throws FormatException on non-numeric text.
                return Convert.ToInt32(curVer.version);
            }
            // Without the file the current TypeDefine.zip_version is reported.
            return TypeDefine.zip_version;
        }

        public static int ExeVersion()
        {
            if (File.Exists(exeFile))
            {
                var curVer = JsonDeserialize<VersionData>(File.ReadAllText(exeFile));
                return Convert.ToInt32(curVer.version);
            }
            return 1;
        }

        public static void UpdateZipVersion()
        {
            File.WriteAllText(versionFile, JsonSerialize(new VersionData { version = TypeDefine.zip_version.ToString() }));
        }

        public static void UpdateExeVersion(int ver)
        {
            File.WriteAllText(exeFile, JsonSerialize(new VersionData { version = ver.ToString() }));
        }


        //前置判断更新码判断 每次登陆 都会
        public static bool NeedNewVer()
        {
            // A missing file always means a download, even though ZipVersion would report the
            // current version.
            if (!File.Exists(versionFile))
                return true;

            //不同版本压缩包
            var zip_ver = ZipVersion();
            // E.g. recorded 3 with TypeDefine.zip_version 4 gives true; a recorded value equal to
            // or above the constant gives false.
            if (TypeDefine.zip_version > zip_ver)
                return true;

            return false;
        }


        public class VersionData
        {
            public string version;
        }

        // JSON序列化
        private static string JsonSerialize<T>(T value)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(value);
        }

        // JSON返序列化
        private static T JsonDeserialize<T>(string jsonValue)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Raises the serializer's input length limit to the largest int.
            serializer.MaxJsonLength = Int32.MaxValue;
            return serializer.Deserialize<T>(jsonValue);
        }
    }
}
